/*
 * Writes a mesh to a Wavefront OBJ text file: a group line with the mesh name, then vertex
 * positions, normals, UVs and one face line per triangle.
 */
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public class MeshExporter
{
    /// <summary>
    /// Any existing file at filePath is overwritten. Faces use the same 1-based index for position,
    /// UV and normal, so triangle indices 0, 1, 2 become f 1/1/1 2/2/2 3/3/3.
    /// </summary>
    public static void SaveMeshAsObj(string filePath, Mesh mesh)
    {
        StringBuilder sb = new StringBuilder();

        // Add object name
        sb.Append("g ").Append(mesh.name).Append("\n");

        // Add vertices
        foreach (Vector3 vertex in mesh.vertices)
        {
            // InvariantCulture keeps a dot as the decimal separator regardless of the device
            // locale.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}\n", vertex.x, vertex.y, vertex.z));
        }
        sb.Append("\n");

        // Add normals
        foreach (Vector3 normal in mesh.normals)
        {
            sb.Append(string.Format(CultureInfo.InvariantCulture, "vn {0} {1} {2}\n", normal.x, normal.y, normal.z));
        }
        sb.Append("\n");

        // Add UVs
        foreach (Vector2 uv in mesh.uv)
        {
            sb.Append(string.Format(CultureInfo.InvariantCulture, "vt {0} {1}\n", uv.x, uv.y));
        }
        sb.Append("\n");

        // Add triangles
        for (int i = 0; i < mesh.triangles.Length; i += 3)
        {
            // .obj index starts at 1, not 0
            sb.Append(string.Format("f {0}/{0}/{0} {1}/{1}/{1} {2}/{2}/{2}\n",
                                    mesh.triangles[i] + 1,
                                    mesh.triangles[i + 1] + 1,
                                    mesh.triangles[i + 2] + 1));
        }

        // Write to file
        File.WriteAllText(filePath, sb.ToString());
        Debug.Log("Mesh saved as .obj file: " + filePath);
    }
}
