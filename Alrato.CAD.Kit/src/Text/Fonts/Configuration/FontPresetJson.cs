/*
 * Converts font presets to and from JSON whose root holds a Presets array of Name, ShxFont and
 * BigFont entries. Read decodes strict UTF-8, strips a BOM, deserializes into the private
 * data-contract types and normalizes through FontPresetRules. Write normalizes first and then
 * emits indented JSON.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Alrato.CAD.Kit.Text.Fonts.Models;

namespace Alrato.CAD.Kit.Text.Fonts.Configuration;

/// <summary>
/// 字体预设 JSON 文档格式。
/// </summary>
public static class FontPresetJson
{
    [DataContract]
    private sealed class PresetDocument
    {
        /// <summary>
        /// IsRequired makes deserialization fail when the Presets key is missing; an explicit null
        /// passes here and is caught in Read.
        /// </summary>
        [DataMember(Name = "Presets", IsRequired = true)]
        public List<PresetData> Presets { get; set; } = [];
    }

    [DataContract]
    private sealed class PresetData
    {
        [DataMember(Name = "Name", IsRequired = true, Order = 0)]
        public string Name { get; set; } = "";

        /// <summary>
        /// Order fixes the written sequence as Name, ShxFont, BigFont; a font key missing from the
        /// input reads back as null.
        /// </summary>
        [DataMember(Name = "ShxFont", Order = 1)]
        public string? ShxFont { get; set; }

        [DataMember(Name = "BigFont", Order = 2)]
        public string? BigFont { get; set; }
    }

    /// <summary>
    /// 读取并规范化 JSON。
    /// </summary>
    public static IReadOnlyList<FontPreset> Read(Stream stream)
    {
        if (stream is null) throw new ArgumentNullException(nameof(stream));
        string text;
        // The throwing decoder rejects invalid UTF-8, and leaveOpen keeps the caller's stream open
        // after the reader is disposed.
        using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), false, 1024, true))
        {
            text = reader.ReadToEnd();
            // BOM detection is off, so a leading U+FEFF survives decoding and is dropped here
            // before parsing.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        }
        using var jsonStream = new MemoryStream(Encoding.UTF8.GetBytes(text));
        var serializer = new DataContractJsonSerializer(typeof(PresetDocument));
        // A null root, a null Presets list or any null entry raises InvalidDataException.
        if (serializer.ReadObject(jsonStream) is not PresetDocument document || document.Presets is null ||
            document.Presets.Any(item => item is null))
            throw new InvalidDataException("预设配置及 Presets 清单不能为 null。");
        return FontPresetRules.Normalize(document.Presets.Select(item =>
            new FontPreset(item.Name ?? "", item.ShxFont ?? "", item.BigFont ?? "")));
    }

    /// <summary>
    /// 用确定的字段顺序写出 JSON。
    /// </summary>
    public static void Write(Stream stream, IEnumerable<FontPreset> presets)
    {
        var normalized = FontPresetRules.Normalize(presets);
        var document = new PresetDocument
        {
            Presets = normalized
                .Select(item => new PresetData { Name = item.Name, ShxFont = item.ShxFont, BigFont = item.BigFont })
                .ToList()
        };
        // Indents with two spaces; ownsStream is false, so the caller's stream stays open after
        // the writer is disposed.
        using var writer = JsonReaderWriterFactory.CreateJsonWriter(
            stream, Encoding.UTF8, false, true, "  ");
        new DataContractJsonSerializer(typeof(PresetDocument)).WriteObject(writer, document);
        writer.Flush();
    }
}
