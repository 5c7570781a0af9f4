/*
 * Serializes Vector2 as a two-number JSON array [X, Y] and reads it back from that form.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public class Vector2dConverter : JsonConverter<Vector2>
    {
        public override Vector2 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Assumes the reader starts on StartArray. The three Read calls move to X, then Y,
            // then EndArray, leaving the reader on the array's last token as a converter must.
            reader.Read();
            double x = reader.GetDouble();
            reader.Read();
            double y = reader.GetDouble();
            reader.Read();
            return new Vector2(x, y);

        }

        public override void Write(Utf8JsonWriter writer, Vector2 value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(value.X);
            writer.WriteNumberValue(value.Y);
            writer.WriteEndArray();
        }
    }
}
