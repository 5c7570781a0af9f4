using AlbeDor.MathLib;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeDor.Core
{
    /// <summary>
    /// Reads and writes a Plane as {"Normal": {"X","Y","Z"}, "Constant"}, the shape its public
    /// fields are serialized in.
    /// </summary>
    public class PlaneConverter : JsonConverter<Plane>
    {
        public override Plane Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;
            using (var doc = JsonDocument.ParseValue(ref reader))
            {
                var root = doc.RootElement;
                var normal = new Vector3();
                if (TryGetProperty(root, "Normal", out var normalEle) && normalEle.ValueKind == JsonValueKind.Object)
                {
                    normal.X = TryGetProperty(normalEle, "X", out var x) ? x.GetDouble() : 0;
                    normal.Y = TryGetProperty(normalEle, "Y", out var y) ? y.GetDouble() : 0;
                    normal.Z = TryGetProperty(normalEle, "Z", out var z) ? z.GetDouble() : 0;
                }
                double constant = TryGetProperty(root, "Constant", out var c) ? c.GetDouble() : 0;
                return new Plane(normal, constant);
            }
        }

        public override void Write(Utf8JsonWriter writer, Plane value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("Normal");
            writer.WriteStartObject();
            writer.WriteNumber("X", value.Normal?.X ?? 0);
            writer.WriteNumber("Y", value.Normal?.Y ?? 0);
            writer.WriteNumber("Z", value.Normal?.Z ?? 0);
            writer.WriteEndObject();
            writer.WriteNumber("Constant", value.Constant);
            writer.WriteEndObject();
        }

        private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
            value = default;
            return false;
        }
    }
}
