/*
 * Packs meshes into a byte array and reads them back. Each mesh is a header of two ints, vertex
 * count and triangle index count, then three floats per vertex and one int per index, in
 * BinaryWriter's little-endian layout. Meshes follow each other with no separator or total count.
 * Only positions and indices are stored, so ReadMesh rebuilds normals and UVs are lost. The
 * MeshFilter overload can bake each filter's transform into the positions, optionally relative to
 * another transform.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class SimpleMeshSerializer
{
    /// <summary>
    /// Two 4-byte ints: the size of one mesh header.
    /// </summary>
    private static int HeaderSize = 8;

    public static byte[] Serialize(IEnumerable<Mesh> meshes)
    {
        byte[] data;

        using (var ms = new MemoryStream())
        using (var writer = new BinaryWriter(ms))
        {
            foreach (var mesh in meshes)
            {
                WriteMesh(writer, mesh);
            }

            // Rewinds and copies everything written into an array of exact size; an empty mesh
            // list gives an empty array.
            ms.Position = 0;
            data = new byte[ms.Length];
            ms.Read(data, 0, data.Length);
        }

        return data;
    }
    public static byte[] Serialize(IEnumerable<MeshFilter> meshes, Transform secondarySpace = null)
    {
        byte[] data = null;

        using (var ms = new MemoryStream())
        using (var writer = new BinaryWriter(ms))
        {
            foreach (var filter in meshes)
            {
                // Reads sharedMesh, whose vertices can only be read when the mesh is readable.
                Debug.Log("MESHES READABLE? " + filter.sharedMesh.isReadable);
                WriteMesh(writer,
                filter.sharedMesh,
                filter.transform,
                secondarySpace);
            }

            ms.Position = 0;
            data = new byte[ms.Length];
            ms.Read(data, 0, data.Length);
        }

        return data;
    }

    public static IEnumerable<Mesh> Deserialize(byte[] data)
    {
        var meshes = new List<Mesh>();

        using (var ms = new MemoryStream(data))
        using (var reader = new BinaryReader(ms))
        {
            // Reads meshes while a full header remains; fewer than 8 trailing bytes are ignored,
            // and an empty array yields an empty list.
            while (reader.BaseStream.Length - reader.BaseStream.Position >= HeaderSize)
            {
                meshes.Add(ReadMesh(reader));
            }
        }

        return meshes;
    }

    private static void WriteMesh(BinaryWriter writer, Mesh mesh, Transform transform = null, Transform secondarySpace = null)
    {
        WriteMeshHeader(writer, mesh.vertexCount, mesh.triangles.Length);
        WriteVertices(
            writer, 
            mesh.vertices,
            transform,
            secondarySpace
        );
        WriteTriangleIndicies(writer, mesh.triangles);
    }

    private static Mesh ReadMesh(BinaryReader reader)
    {
        int vertexCount = 0;
        int triangleIndexCount = 0;

        ReadMeshHeader(reader, out vertexCount, out triangleIndexCount);

        long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
        // Rejects negative counts or counts that need more bytes than remain. For 100 vertices and
        // 300 indices, 100·12 + 300·4 = 2,400 bytes must follow the header. The long casts stop
        // large counts from overflowing int before the comparison.
        if (vertexCount < 0 || triangleIndexCount < 0 ||
            (long)vertexCount * 12 + (long)triangleIndexCount * 4 > remaining)
        {
            throw new InvalidDataException("Mesh data is truncated or malformed.");
        }

        var vertices = ReadVertices(reader, vertexCount);
        var triangleIndices = ReadTriangleIndicies(reader, triangleIndexCount);

        var mesh = new Mesh
        {
            vertices = vertices,
            triangles = triangleIndices,
        };

        // Normals aren't part of the format, so they are rebuilt from the triangles.
        mesh.RecalculateNormals();

        return mesh;
    }

    private static void WriteMeshHeader(BinaryWriter writer, int vertexCount, int triangleIndexCount)
    {
        /*** Format ***/
        // int - vertex count
        // int - triangle index count

        writer.Write(vertexCount);
        writer.Write(triangleIndexCount);
    }

    private static void ReadMeshHeader(BinaryReader reader, out int vertexCount, out int triangleIndexCount)
    {
        vertexCount = reader.ReadInt32();
        triangleIndexCount = reader.ReadInt32();
    }

    /// <summary>
    /// With a transform, each vertex goes to world space, then into secondarySpace's local space if
    /// one is given; without one, local positions are written unchanged.
    /// </summary>
    private static void WriteVertices(BinaryWriter writer, Vector3[] vertices, Transform transform = null, Transform secondarySpace = null)
    {
        if (transform != null)
        {
            for (int i = 0, c = vertices.Length; i < c; ++i)
            {
                var v = transform.TransformPoint(vertices[i]);

                if (secondarySpace != null)
                {
                    v = secondarySpace.InverseTransformPoint(v);
                }

                writer.Write(v.x);
                writer.Write(v.y);
                writer.Write(v.z);
            }
            return;
        }

        foreach (var v in vertices)
        {
            writer.Write(v.x);
            writer.Write(v.y);
            writer.Write(v.z);
        }
    }

    private static Vector3[] ReadVertices(BinaryReader reader, int vertexCount)
    {
        var vertices = new Vector3[vertexCount];
        for (var i = 0; i < vertices.Length; ++i)
        {
            vertices[i] = new Vector3(
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle());
        }

        return vertices;
    }

    private static void WriteTriangleIndicies(BinaryWriter writer, int[] triangleIndices)
    {
        foreach (var index in triangleIndices)
        {
            // Indices are written unchanged, so they refer to the vertex order written just before
            // them.
            writer.Write(index);
        }
    }

    private static int[] ReadTriangleIndicies(BinaryReader reader, int triangleIndexCount)
    {
        var indicies = new int[triangleIndexCount];
        for (var i = 0; i < indicies.Length; ++i)
        {
            indicies[i] = reader.ReadInt32();
        }

        return indicies;
    }
}
