// Stand-in for Jot's JsonFileStore (the Jot package is not served): one JSON file per tracked id in
// the folder it is given.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jot.Storage
{
    public sealed class JsonFileStore
    {
        internal static readonly JsonSerializerOptions SerializerOptions = new()
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private readonly object _sync = new();

        public JsonFileStore(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                throw new ArgumentException("A folder is required.", nameof(folderPath));
            FolderPath = folderPath;
        }

        public string FolderPath { get; }

        internal JsonObject GetData(string id)
        {
            var path = GetFilePath(id);
            lock (_sync)
            {
                if (!File.Exists(path))
                    return new JsonObject();
                return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
            }
        }

        internal void SetData(string id, JsonObject data)
        {
            var path = GetFilePath(id);
            lock (_sync)
            {
                Directory.CreateDirectory(FolderPath);
                File.WriteAllText(path, data.ToJsonString(SerializerOptions));
            }
        }

        private string GetFilePath(string id)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                id = id.Replace(c, '_');
            return Path.Combine(FolderPath, id + ".json");
        }
    }
}
