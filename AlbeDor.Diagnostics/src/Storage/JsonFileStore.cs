using System.Text.Json;

namespace AlbeDor.Diagnostics.Storage;

/// <summary>
/// Writes one object as indented JSON, creating the folder first. Enums are written as numbers.
/// </summary>
public static class JsonFileStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions { WriteIndented = true };

    private static readonly object SyncRoot = new();

    public static void Save<T>(string path, T value)
    {
        string json = JsonSerializer.Serialize(value, SerializerOptions);
        lock (SyncRoot)
        {
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(path, json);
        }
    }
}
