/*
 * Defines the JSON model of an extracted drawing and converts it to and from snake-case JSON. The
 * model holds a header, layers, blocks and model-space entities, plus text styles and line types
 * in v2. FromJson checks the document's shape, deserializes strictly and runs
 * CadExtractionValidation. ToJson validates first and writes v1 documents without the v2-only
 * members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DwgPreview.AlbeDor.Adapters
{
    public sealed class ExtractedCadDocument
    {
        /// <summary>
        /// Defaults to v1, so ToJson drops text styles and line types unless Schema is set to v2.
        /// </summary>
        public string Schema { get; set; } = "dwg-preview.extraction.v1";
        public ExtractedHeader Header { get; set; } = new ExtractedHeader();
        public List<ExtractedLayer> Layers { get; set; } = new List<ExtractedLayer>();
        public List<ExtractedBlock> Blocks { get; set; } = new List<ExtractedBlock>();
        public List<ExtractedEntity> ModelSpace { get; set; } = new List<ExtractedEntity>();
        public List<ExtractedTextStyle> TextStyles { get; set; } = new List<ExtractedTextStyle>();
        public List<ExtractedLineType> LineTypes { get; set; } = new List<ExtractedLineType>();
        /// <summary>
        /// Defaults to 1 when the JSON omits it.
        /// </summary>
        public double LineTypeScale { get; set; } = 1;

        public static ExtractedCadDocument FromJson(string json)
        {
            try
            {
                using JsonDocument probe = JsonDocument.Parse(json);
                JsonElement root = probe.RootElement;
                // This shape check gives a specific message when the schema, header object or
                // model_space array is missing or of the wrong kind, before strict deserialization
                // runs.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("schema", out JsonElement schema)
                    || schema.ValueKind != JsonValueKind.String || !CadExtractionValidation.IsSupportedSchema(schema.GetString())
                    || !root.TryGetProperty("header", out JsonElement header) || header.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("model_space", out JsonElement model) || model.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException("CAD 提取文件必须声明受支持的 extraction schema、header 对象及 model_space 数组。");
                ExtractedCadDocument document = JsonSerializer.Deserialize<ExtractedCadDocument>(json, JsonOptions);
                if (document == null) throw new InvalidDataException("无法解析 CAD 数据提取文件内容。");
                CadExtractionValidation.Validate(document);
                return document;
            }
            catch (JsonException exception)
            {
                // Malformed JSON and unknown or mistyped properties all surface as
                // InvalidDataException, with the JSON error kept as the inner exception.
                throw new InvalidDataException("CAD 提取数据结构无效：" + exception.Message, exception);
            }
        }

        public string ToJson()
        {
            CadExtractionValidation.Validate(this);
            if (Schema == "dwg-preview.extraction.v2") return JsonSerializer.Serialize(this, JsonOptions);
            // Other schemas are serialized to a node with text_styles, line_types and
            // line_type_scale removed, since those are v2-only properties.
            JsonObject downlevel = JsonSerializer.SerializeToNode(this, JsonOptions).AsObject();
            downlevel.Remove("text_styles");
            downlevel.Remove("line_types");
            downlevel.Remove("line_type_scale");
            return downlevel.ToJsonString(JsonOptions);
        }

        /// <summary>
        /// Null members are left out when writing, and unknown members are rejected when reading.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
        };
    }

    /// <summary>
    /// SourceSha256, RequestId and HostVersion are the fields CoreConsoleProtocol.ReadVerified
    /// compares with the request and result.
    /// </summary>
    public sealed class ExtractedHeader
    {
        public string SourceFile { get; set; }
        public string DrawingVersion { get; set; }
        public string Measurement { get; set; }
        public double[] ExtentsMin { get; set; }
        public double[] ExtentsMax { get; set; }
        public string SourceSha256 { get; set; }
        public string RequestId { get; set; }
        public string HostVersion { get; set; }
    }

    public sealed class ExtractedTextStyle
    {
        public string Name { get; set; } = "";
        public string Font { get; set; } = "";
        public string BigFont { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Defaults to 1 when the JSON omits it.
        /// </summary>
        public double WidthFactor { get; set; } = 1;
        public double ObliqueAngle { get; set; }
        public bool Vertical { get; set; }
    }

    public sealed class ExtractedLineType
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public List<double> Dashes { get; set; } = new List<double>();
        public bool HasComplexSegments { get; set; }
    }

    public sealed class ExtractedLayer
    {
        /// <summary>
        /// Defaults: layer 0, color index 7, Continuous line type, neither off nor frozen.
        /// </summary>
        public string Name { get; set; } = "0";
        public int ColorIndex { get; set; } = 7;
        public int? TrueColor { get; set; }
        public string LineType { get; set; } = "Continuous";
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
    }

    public sealed class ExtractedBlock
    {
        public string Name { get; set; } = "";
        public string Handle { get; set; }
        /// <summary>
        /// Defaults to three zeros when the JSON omits it.
        /// </summary>
        public double[] Origin { get; set; } = new double[3];
        public List<ExtractedEntity> Entities { get; set; } = new List<ExtractedEntity>();
    }
}
