using System.IO;
using UnityEngine;

/// <summary>
/// Reads and writes UserData as JSON in the file dataFileName under dataDirPath.
/// </summary>
public class FileDataHandler
{
    private readonly string fullPath;

    public FileDataHandler(string dataDirPath, string dataFileName)
    {
        fullPath = Path.Combine(dataDirPath, dataFileName);
    }

    /// <summary>
    /// Returns null when there is no file yet.
    /// </summary>
    public UserData Load()
    {
        if (!File.Exists(fullPath))
        {
            return null;
        }
        return JsonUtility.FromJson<UserData>(File.ReadAllText(fullPath));
    }

    public void Save(UserData data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
        File.WriteAllText(fullPath, JsonUtility.ToJson(data));
    }
}
