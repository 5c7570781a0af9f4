/*
 * Defines the JSON shape of per-group toolbar user state: a versioned document whose entries are
 * keyed by category and group id and hold open state, placement and width. Two converters read the
 * anchor and width-mode enums leniently. They accept names in any letter case or defined numbers,
 * and fall back to a default instead of throwing on anything else. Both write enum names as
 * strings.
 */
using Alrato.Core.FsSettings;
using Serilog;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace SoldaTor.OperateWizard.State
{
    /// <summary>控件类型：分组工具条用户状态文档 作用：保存按组标识隔离的工具栏偏好。</summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public sealed class GroupToolbarUserState
    {
        public const int CurrentSchemaVersion = 2;

        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        [JsonPropertyName("toolbars")]
        public List<GroupToolbarUserStateEntry> Toolbars { get; set; } = new List<GroupToolbarUserStateEntry>();
    }

    /// <summary>控件类型：分组工具条用户状态条目 作用：以分类与分组原始标识为键保存可打开状态与位置。</summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public sealed class GroupToolbarUserStateEntry
    {
        /// <summary>
        /// Together with GroupId, forms the entry's key.
        /// </summary>
        [JsonPropertyName("categoryId")]
        public string CategoryId { get; set; } = string.Empty;

        [JsonPropertyName("groupId")]
        public string GroupId { get; set; } = string.Empty;

        [JsonPropertyName("isOpen")]
        public bool IsOpen { get; set; }

        [JsonPropertyName("hasPlacement")]
        public bool HasPlacement { get; set; }

        [JsonPropertyName("anchor")]
        [JsonConverter(typeof(GroupToolbarPlacementAnchorJsonConverter))]
        public GroupToolbarPlacementAnchor Anchor { get; set; }

        [JsonPropertyName("offsetXDip")]
        public double OffsetXDip { get; set; }

        [JsonPropertyName("offsetYDip")]
        public double OffsetYDip { get; set; }

        /// <summary>
        /// Null is a state of its own, separate from any number, and serializes as JSON null.
        /// </summary>
        [JsonPropertyName("widthDip")]
        public double? WidthDip { get; set; }

        [JsonPropertyName("widthMode")]
        [JsonConverter(typeof(GroupToolbarWidthModeJsonConverter))]
        public GroupToolbarWidthMode WidthMode { get; set; }
    }
    public sealed class GroupToolbarPlacementAnchorJsonConverter : JsonConverter<GroupToolbarPlacementAnchor>
    {
        public override GroupToolbarPlacementAnchor Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                // TryParse also accepts digit strings and comma lists, e.g. "99", which can yield
                // undefined values. IsDefined rejects those.
                if (Enum.TryParse<GroupToolbarPlacementAnchor>(reader.GetString(), true, out var anchor)
                    && Enum.IsDefined(typeof(GroupToolbarPlacementAnchor), anchor))
                    return anchor;
            }
            else if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var numeric)
                && Enum.IsDefined(typeof(GroupToolbarPlacementAnchor), numeric))
                return (GroupToolbarPlacementAnchor)numeric;
            // An object or array spans many tokens. Parsing and discarding it leaves the reader on
            // the value's last token, which a converter must do before returning, or
            // deserialization fails. Single-token values such as null or true need no skipping.
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray) using (JsonDocument.ParseValue(ref reader)) { }
            // Fallback for null, booleans, unknown names and undefined numbers.
            return GroupToolbarPlacementAnchor.None;
        }

        /// <summary>
        /// An undefined value's ToString is its digits, so it is written as a numeric string and
        /// reads back as None.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, GroupToolbarPlacementAnchor value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }

    public sealed class GroupToolbarWidthModeJsonConverter : JsonConverter<GroupToolbarWidthMode>
    {
        public override GroupToolbarWidthMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                // Same parsing rules as the anchor converter.
                if (Enum.TryParse<GroupToolbarWidthMode>(reader.GetString(), true, out var mode) && Enum.IsDefined(typeof(GroupToolbarWidthMode), mode))
                    return mode;
            }
            else if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var numeric) && Enum.IsDefined(typeof(GroupToolbarWidthMode), numeric))
                return (GroupToolbarWidthMode)numeric;
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray) using (JsonDocument.ParseValue(ref reader)) { }
            // Fallback for any value that is not a defined mode.
            return GroupToolbarWidthMode.Auto;
        }

        public override void Write(Utf8JsonWriter writer, GroupToolbarWidthMode value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}
