/*
 * Saves a note preference as attributes on a single NotePreferences element and loads it back.
 * Read returns null when the file is missing. It throws on a wrong root or version, a missing
 * attribute, an undefined kind or options that fail validation. Write validates first, writes a
 * uniquely named temporary file beside the target and swaps it in. Numbers and booleans go through
 * XmlConvert, so their text does not depend on culture.
 */
using Alrato.CAD.Kit.Review.Annotations.Models;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Alrato.CAD.Kit.Review.Annotations.Calculation;

public static class NotePreferenceStore {
    public static NotePreference? Read(string path) {
        if (!File.Exists(path)) return null;
        // Prohibits DTDs and sets no resolver, so entity declarations cause an error instead of
        // being expanded or fetched.
        using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        var root = XElement.Load(reader);
        if (root.Name != "NotePreferences" || Req("version") != "1") throw new InvalidDataException("批注默认设置版本不支持。");
        // Enum.TryParse also accepts numeric text such as "99", so IsDefined rejects values that
        // name no member.
        if (!Enum.TryParse(Req("kind"), out NoteKind kind) || !Enum.IsDefined(typeof(NoteKind), kind)) throw new InvalidDataException("批注默认类型无效。");
        var options = new NoteOptions(
            Req("layer"), Req("style"), XmlConvert.ToDouble(Req("height")), XmlConvert.ToDouble(Req("size")),
            XmlConvert.ToDouble(Req("arc")), XmlConvert.ToInt32(Req("color")), XmlConvert.ToBoolean(Req("cloud"))) with {
            Rotation = root.Attribute("rotation") is { } rotation ? XmlConvert.ToDouble(rotation.Value) : 0
        };
        NoteGeometry.ValidateOptions(options);
        return new NotePreference(kind, options, root.Attribute("template")?.Value);
        // Each required attribute that is absent raises InvalidDataException naming it.
        string Req(string name) => root.Attribute(name)?.Value is { } value ? value : throw new InvalidDataException("默认设置缺少 " + name);
    }

    public static void Write(string path, NotePreference preference) {
        if (!Enum.IsDefined(typeof(NoteKind), preference.Kind)) throw new ArgumentException("批注默认类型无效。");
        NoteGeometry.ValidateOptions(preference.Options);
        string full = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(full)!;
        Directory.CreateDirectory(directory);
        // Keeping the temporary file in the target directory lets Replace or Move work within one
        // volume.
        string temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var item = preference.Options;
        try {
            var root = new XElement("NotePreferences",
                new XAttribute("version", "1"), new XAttribute("kind", preference.Kind), new XAttribute("layer", item.Layer),
                new XAttribute("style", item.TextStyle), new XAttribute("height", XmlConvert.ToString(item.Height)),
                new XAttribute("size", XmlConvert.ToString(item.SymbolSize)), new XAttribute("arc", XmlConvert.ToString(item.ArcLength)),
                new XAttribute("color", item.Color), new XAttribute("cloud", XmlConvert.ToString(item.CloudBorder)));
            root.Add(new XAttribute("rotation", XmlConvert.ToString(item.Rotation)));
            // A null or empty template is not written, and Read then yields null for it.
            if (!string.IsNullOrEmpty(preference.Template)) root.Add(new XAttribute("template", preference.Template!));
            root.Save(temporary);
            // Replace swaps over an existing file, and Move covers the first save. If either
            // fails, the finally block removes the leftover temporary file.
            if (File.Exists(full)) File.Replace(temporary, full, null); else File.Move(temporary, full);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
