// Stand-in for AR Foundation, a plain device: the camera image is the PPM (P6) at AR_CAMERA_IMAGE; each OBJ
// file in AR_MESHES is reported as an added mesh when the mesh manager finds it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Unity.Collections;
using UnityEngine.XR.ARSubsystems;

namespace UnityEngine.XR.ARSubsystems
{
    public class XRCameraSubsystem
    {
        private XRCpuImage image;

        public bool TryAcquireLatestCpuImage(out XRCpuImage cpuImage)
        {
            var path = Environment.GetEnvironmentVariable("AR_CAMERA_IMAGE");
            // The file is read once and the image kept, so later calls return the same picture; AR
            // Foundation hands out the latest camera frame on each call.
            if (image.rgb == null && File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                // P6, width, height and maxval, with # comments; the pixels end the file.
                var header = Regex.Replace(Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 256)), "#.*", "").Split((char[])null, 5, StringSplitOptions.RemoveEmptyEntries);
                int width = int.Parse(header[1]), height = int.Parse(header[2]);
                image = new XRCpuImage { width = width, height = height, rgb = bytes[^(width * height * 3)..] };
            }
            cpuImage = image;
            return image.rgb != null;
        }

        public void Stop() { }
    }

    public struct XRCpuImage : IDisposable
    {
        internal byte[] rgb;
        public int width { get; internal set; }
        public int height { get; internal set; }

        [Flags]
        public enum Transformation { None = 0, MirrorX = 1 }

        public struct ConversionParams
        {
            public RectInt inputRect;
            public Vector2Int outputDimensions;
            public TextureFormat outputFormat;
            public Transformation transformation;
        }

        public int GetConvertedDataSize(ConversionParams conversionParams) =>
            conversionParams.outputDimensions.x * conversionParams.outputDimensions.y * 4;

        /// <summary>The whole image from RGB to RGBA32, mirrored on X if asked.</summary>
        public void Convert(ConversionParams p, NativeArray<byte> destinationBuffer)
        {
            // inputRect, outputDimensions and outputFormat are ignored here, where AR Foundation
            // crops and scales to them.
            bool mirror = (p.transformation & Transformation.MirrorX) != 0;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int d = (y * width + x) * 4;
                    Array.Copy(rgb, (y * width + (mirror ? width - 1 - x : x)) * 3, destinationBuffer.array, d, 3);
                    destinationBuffer.array[d + 3] = 255;
                }
        }

        public void Dispose() { }
    }
}

namespace UnityEngine.XR.ARFoundation
{
    public class ARCameraManager : MonoBehaviour
    {
        public XRCameraSubsystem subsystem { get; } = new XRCameraSubsystem();
        public Material cameraMaterial { get; set; }
        /// <summary>
        /// Never raised in this stub; AR Foundation raises it for each camera frame.
        /// </summary>
        public event Action<ARCameraFrameEventArgs> frameReceived;
    }

    public struct ARCameraFrameEventArgs
    {
        public List<Texture2D> textures;
        public List<int> propertyNameIds;
        public Matrix4x4? displayMatrix, projectionMatrix;
        public List<string> enabledMaterialKeywords, disabledMaterialKeywords;
    }

    public struct ARMeshesChangedEventArgs
    {
        public List<MeshFilter> added { get; set; }
        public List<MeshFilter> updated { get; set; }
    }

    public class ARMeshManager : MonoBehaviour
    {
        public event Action<ARMeshesChangedEventArgs> meshesChanged;
        private readonly HashSet<string> found = new HashSet<string>();

        void Update()
        {
            var folder = Environment.GetEnvironmentVariable("AR_MESHES");
            if (!Directory.Exists(folder))
                return;
            var added = Directory.GetFiles(folder, "*.obj").Where(found.Add).OrderBy(f => f).Select(Load).ToList();
            // Only new files are reported, as added; AR Foundation also reports updated and
            // removed meshes.
            if (added.Count > 0)
                meshesChanged?.Invoke(new ARMeshesChangedEventArgs { added = added, updated = new List<MeshFilter>() });
        }

        private MeshFilter Load(string file)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var p in File.ReadLines(file).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
                if (p.Length >= 4 && p[0] == "v")
                    vertices.Add(new Vector3(F(1), F(2), F(3)));
                else if (p.Length == 4 && p[0] == "f")
                    triangles.AddRange(p.Skip(1).Select(v => int.Parse(v.Split('/')[0]) - 1));
            }
            var filter = new GameObject(Path.GetFileNameWithoutExtension(file)).AddComponent<MeshFilter>();
            filter.mesh = new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            return filter;
        }
    }
}
