/*
 * Converts the nullable Image.MimeType enum to and from JSON with System.Text.Json. Read turns a
 * JSON null into null and a string into one of four enum members, and Write does the reverse,
 * writing a JSON null for null. Enum member names cannot contain '/', so each member is paired
 * with its MIME string by hand, for example image_png with "image/png". Both directions throw
 * JsonException for anything outside those four pairs.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GltfSchema
{
    internal sealed class ImageMimeTypeJsonConverter : JsonConverter<Image.MimeType?>
    {
        public override Image.MimeType? Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;

            string value = reader.GetString();
            // Matching is exact and case-sensitive, so "image/PNG", or a type with parameters
            // appended, falls to the default case and throws.
            switch (value)
            {
                case "image/jpeg":
                    return Image.MimeType.image_jpeg;
                case "image/png":
                    return Image.MimeType.image_png;
                case "image/ktx2":
                    return Image.MimeType.image_ktx2;
                case "image/webp":
                    return Image.MimeType.image_webp;
                default:
                    throw new JsonException($"Unsupported glTF image mimeType '{value}'.");
            }
        }

        public override void Write(
            Utf8JsonWriter writer,
            Image.MimeType? value,
            JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            string mimeType;
            switch (value.Value)
            {
                case Image.MimeType.image_jpeg:
                    mimeType = "image/jpeg";
                    break;
                case Image.MimeType.image_png:
                    mimeType = "image/png";
                    break;
                case Image.MimeType.image_ktx2:
                    mimeType = "image/ktx2";
                    break;
                case Image.MimeType.image_webp:
                    mimeType = "image/webp";
                    break;
                // Reached only by a value outside the four named members, such as an integer cast
                // to the enum.
                default:
                    throw new JsonException($"Unsupported glTF image mimeType '{value}'.");
            }

            writer.WriteStringValue(mimeType);
        }
    }
}
