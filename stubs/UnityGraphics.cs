// Stand-in for Unity's graphics (UnityEngine): no GPU and no shaders; textures are RGBA32 byte buffers.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }

public class Texture : Object
{
    internal byte[] data;
    public int width { get; }
    public int height { get; }

    protected Texture(int width, int height) => (this.width, this.height, data) = (width, height, new byte[width * height * 4]);
}

public class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }
    public void LoadRawTextureData(NativeArray<byte> data) => Array.Copy(data.array, this.data, this.data.Length);
    public byte[] GetRawTextureData() => (byte[])data.Clone();
    /// <summary>
    /// Empty here; Unity's Apply uploads the changes to the GPU.
    /// </summary>
    public void Apply() { }

    public void ReadPixels(Rect source, int destX, int destY)
    {
        var active = RenderTexture.active;
        for (int y = 0; y < (int)source.height; y++)
            Array.Copy(active.data, ((y + (int)source.y) * active.width + (int)source.x) * 4,
                data, ((y + destY) * width + destX) * 4, (int)source.width * 4);
    }
}

public class RenderTexture : Texture
{
    public static RenderTexture active { get; set; }
    public bool enableRandomWrite { get; set; }
    public RenderTexture(int width, int height, int depth) : base(width, height) { }
}

public static class Shader
{
    private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
    public static int PropertyToID(string name) => ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1;
}

public class Material : Object
{
    // Property values by ID, and the enabled keywords by name.
    private readonly Dictionary<object, object> properties = new Dictionary<object, object>();

    public Material() { }
    public Material(Material source) { properties = new Dictionary<object, object>(source.properties); }

    public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
    public void SetTexture(int nameID, Texture value) => properties[nameID] = value;
    public Texture GetTexture(string name) => properties.TryGetValue(Shader.PropertyToID(name), out var t) ? (Texture)t : null;
    public void SetMatrix(int nameID, Matrix4x4 value) => properties[nameID] = value;
    public bool IsKeywordEnabled(string keyword) => properties.ContainsKey(keyword);
    public void EnableKeyword(string keyword) => properties[keyword] = true;
    public void DisableKeyword(string keyword) => properties.Remove(keyword);
}

public static class Graphics
{
    /// <summary>Copies mat's _MainTex, of the same size, into dest.</summary>
    public static void Blit(Texture source, RenderTexture dest, Material mat) => Array.Copy(mat.GetTexture("_MainTex").data, dest.data, dest.data.Length);
}

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    public float aspect { get; set; } = 16f / 9f;
    public Matrix4x4 projectionMatrix { get; set; }
    public RenderTexture targetTexture { get; set; }

    /// <summary>A viewport point (0–1, 0–1) at distance z in front of the camera.</summary>
    public Vector3 ViewportToWorldPoint(Vector3 p)
    {
        var halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * p.z;
        return transform.position + transform.rotation *
            new Vector3((2 * p.x - 1) * halfHeight * aspect, (2 * p.y - 1) * halfHeight, p.z);
    }
}

public class Renderer : Component
{
    public Material material { get; set; }
}

public class MeshRenderer : Renderer { }

public class MeshFilter : Component
{
    public Mesh mesh { get; set; }
    /// <summary>
    /// One mesh for both here; Unity's mesh getter first copies a shared mesh.
    /// </summary>
    public Mesh sharedMesh { get => mesh; set => mesh = value; }
}

public sealed class Mesh : Object
{
    public Vector3[] vertices { get; set; } = new Vector3[0];
    public int[] triangles { get; set; } = new int[0];
    public Vector3[] normals { get; set; } = new Vector3[0];
    public Vector2[] uv { get; set; } = new Vector2[0];
    public int vertexCount => vertices.Length;
    /// <summary>
    /// Always true here; Unity gives false for a mesh without read access.
    /// </summary>
    public bool isReadable => true;

    // Each vertex gets the normalized sum of its triangles' normals, weighted by area.
    public void RecalculateNormals()
    {
        var sums = new Vector3[vertices.Length];
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            var n = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            sums[a] += n;
            sums[b] += n;
            sums[c] += n;
        }
        normals = sums.Select(n => n.normalized).ToArray();
    }
}

public class RectTransform : Transform
{
    public Rect rect { get; set; }
}

public static class RectTransformUtility
{
    /// <summary>Only for a screen-space overlay canvas (cam null), whose units are screen pixels.</summary>
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
        localPoint = rect.InverseTransformPoint(screenPoint);
        return true;
    }
}
