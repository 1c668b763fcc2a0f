// Stand-in for AR Foundation and ARSubsystems, a plain device: the camera's CPU image is the binary PPM (P6)
// named by AR_CAMERA_IMAGE, none without it; the OBJ files (v and triangle f lines) of the folder AR_MESHES
// are reported as added meshes on the mesh manager's first frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
            if (image.rgb == null && File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                var header = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 64)).Split((char[])null, 5, StringSplitOptions.RemoveEmptyEntries);
                if (header[0] != "P6")
                    throw new InvalidDataException("AR_CAMERA_IMAGE is not a binary PPM (P6)");
                int width = int.Parse(header[1]), height = int.Parse(header[2]);
                // The pixels end the file.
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

        /// <summary>RGB to RGBA32, the input rectangle scaled to the output size (nearest pixel), mirrored on X if asked.</summary>
        public void Convert(ConversionParams p, NativeArray<byte> destinationBuffer)
        {
            int w = p.outputDimensions.x, h = p.outputDimensions.y;
            bool mirror = (p.transformation & Transformation.MirrorX) != 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = p.inputRect.x + (mirror ? w - 1 - x : x) * p.inputRect.width / w;
                    int s = ((p.inputRect.y + y * p.inputRect.height / h) * width + sx) * 3, d = (y * w + x) * 4;
                    Array.Copy(rgb, s, destinationBuffer.array, d, 3);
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
        public event Action<ARCameraFrameEventArgs> frameReceived;
    }

    public struct ARCameraFrameEventArgs
    {
        public List<Texture2D> textures { get; set; }
        public List<int> propertyNameIds { get; set; }
        public Matrix4x4? displayMatrix { get; set; }
        public Matrix4x4? projectionMatrix { get; set; }
        public List<string> enabledMaterialKeywords { get; set; }
        public List<string> disabledMaterialKeywords { get; set; }
    }

    public struct ARMeshesChangedEventArgs
    {
        public List<MeshFilter> added { get; set; }
        public List<MeshFilter> updated { get; set; }
    }

    public class ARMeshManager : MonoBehaviour
    {
        public event Action<ARMeshesChangedEventArgs> meshesChanged;
        private bool scanned;

        void Update()
        {
            var folder = Environment.GetEnvironmentVariable("AR_MESHES");
            if (scanned || !Directory.Exists(folder))
                return;
            scanned = true;
            var added = Directory.GetFiles(folder, "*.obj").OrderBy(f => f).Select(Load).ToList();
            meshesChanged?.Invoke(new ARMeshesChangedEventArgs { added = added, updated = new List<MeshFilter>() });
        }

        private MeshFilter Load(string file)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var p in File.ReadLines(file).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                if (p.Length >= 4 && p[0] == "v")
                    vertices.Add(new Vector3(float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture)));
                else if (p.Length == 4 && p[0] == "f")
                    triangles.AddRange(p.Skip(1).Select(v => int.Parse(v.Split('/')[0]) - 1));
            }
            var filter = new GameObject(Path.GetFileNameWithoutExtension(file)).AddComponent<MeshFilter>();
            filter.transform.parent = transform;
            filter.mesh = new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            return filter;
        }
    }
}
