using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.Common.TextStyleManage.Models;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SoldaTor.CAD.Common.TextStyleManage.Models
{
    /// <summary>One text style of the product's style list, as kept in the JSON config.</summary>
    public class TextStyleInfo
    {
        public string TextStyleTag { get; set; }
        public string StyleMeaning { get; set; }
        public string StyleName { get; set; }
        public string FontName { get; set; }
        public bool IsUseBigFont { get; set; }
        public string BigFontName { get; set; }
        public double FontHeight { get; set; }
        public double FontHeightForPrint { get; set; }
        public double XScale { get; set; } = 1;
        public string FontStyle { get; set; }
        public bool Annotative { get; set; }
        public bool PaperOrientation { get; set; }
        public bool UpsideDown { get; set; }
        public bool Backwards { get; set; }
        public bool IsVertical { get; set; }
        public double ObliquingAngle { get; set; }
    }
}

namespace SoldaTor.CAD.Common.TextStyleManage.Utils
{
    public static class TextStyleConfigUtil
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>The styles in a JSON file; none when the file is missing.</summary>
        public static List<TextStyleInfo> GetStyleInfosFromJsonFile(string path)
        {
            if (!File.Exists(path)) return new List<TextStyleInfo>();
            return JsonSerializer.Deserialize<List<TextStyleInfo>>(File.ReadAllText(path), Options) ?? new List<TextStyleInfo>();
        }

        public static void SetJsonFile(List<TextStyleInfo> styles, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(styles, Options));
        }
    }

    /// <summary>
    /// The user's style list (UserConfigPath) over the official one shipped with the plug-in
    /// (DefaultConfigPath).
    /// </summary>
    public class TextStyleConfigStore
    {
        private readonly string _userPath;
        private readonly string _officialPath;

        public TextStyleConfigStore(string userPath, string officialPath)
        {
            _userPath = userPath;
            _officialPath = officialPath;
        }

        /// <summary>The user's list, or the official one while the user has none.</summary>
        public List<TextStyleInfo> Load() =>
            File.Exists(_userPath) ? TextStyleConfigUtil.GetStyleInfosFromJsonFile(_userPath) : ReadOfficialStyles();

        public List<TextStyleInfo> ReadOfficialStyles() => TextStyleConfigUtil.GetStyleInfosFromJsonFile(_officialPath);

        /// <summary>Names trimmed, styles without a name dropped, one style per name (the last).</summary>
        public List<TextStyleInfo> PrepareForSave(List<TextStyleInfo> styles)
        {
            var byName = new Dictionary<string, TextStyleInfo>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (var style in styles.Where(s => !string.IsNullOrWhiteSpace(s.StyleName)))
            {
                style.StyleName = style.StyleName.Trim();
                if (!byName.ContainsKey(style.StyleName)) order.Add(style.StyleName);
                byName[style.StyleName] = style;
            }
            return order.Select(name => byName[name]).ToList();
        }

        public List<TextStyleInfo> Save(List<TextStyleInfo> styles)
        {
            var prepared = PrepareForSave(styles);
            TextStyleConfigUtil.SetJsonFile(prepared, _userPath);
            return prepared;
        }

        /// <summary>The official styles back as shipped, followed by the user's own styles of other names.</summary>
        public List<TextStyleInfo> RestoreOfficial(List<TextStyleInfo> current)
        {
            var official = ReadOfficialStyles();
            var names = new HashSet<string>(official.Select(s => s.StyleName.Trim()), StringComparer.OrdinalIgnoreCase);
            return official.Concat(current.Where(s => !string.IsNullOrWhiteSpace(s.StyleName) && !names.Contains(s.StyleName.Trim()))).ToList();
        }
    }

    /// <summary>The text styles of the active drawing and the plug-in's style configuration.</summary>
    public static class TextStyleManager
    {
        /// <summary>The user's style list under %AppData%\SoldaTor\Config.</summary>
        public static string UserConfigPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldaTor", "Config", "TextStyleConfig.json");

        /// <summary>The official style list shipped beside the plug-in.</summary>
        public static string DefaultConfigPath { get; } = Path.Combine(
            Path.GetDirectoryName(typeof(TextStyleManager).Assembly.Location) ?? string.Empty, "Config", "TextStyleConfig.json");

        public static TextStyleConfigStore ConfigurationStore { get; } = new TextStyleConfigStore(UserConfigPath, DefaultConfigPath);

        /// <summary>The user's config folder exists before its path is handed out (a new profile has none).</summary>
        static TextStyleManager() => Directory.CreateDirectory(Path.GetDirectoryName(UserConfigPath));

        /// <summary>The configured styles by tag, as last loaded or saved.</summary>
        public static IReadOnlyDictionary<string, TextStyleInfo> TextStyles { get; private set; } = new Dictionary<string, TextStyleInfo>();

        public static void UpdateTextStyleDictionary(List<TextStyleInfo> styles)
        {
            TextStyles = styles
                .Where(s => !string.IsNullOrEmpty(s.TextStyleTag))
                .GroupBy(s => s.TextStyleTag)
                .ToDictionary(g => g.Key, g => g.Last());
        }

        static Database Db => AcApp.DocumentManager.MdiActiveDocument.Database;

        /// <summary>The drawing's text styles by name.</summary>
        public static Dictionary<string, ObjectId> GetExistStyles()
        {
            var styles = new Dictionary<string, ObjectId>();
            using var tr = Db.TransactionManager.StartTransaction();
            var table = (TextStyleTable)tr.GetObject(Db.TextStyleTableId, OpenMode.ForRead);
            foreach (ObjectId id in table)
            {
                var record = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (!string.IsNullOrEmpty(record.Name)) styles[record.Name] = id;
            }
            tr.Commit();
            return styles;
        }

        public static bool CheckStyleExist(string styleName)
        {
            using var tr = Db.TransactionManager.StartTransaction();
            var table = (TextStyleTable)tr.GetObject(Db.TextStyleTableId, OpenMode.ForRead);
            var exists = !string.IsNullOrEmpty(styleName) && table.Has(styleName);
            tr.Commit();
            return exists;
        }

        /// <summary>The settings of a drawing's text style; null for an id that is not one.</summary>
        public static TextStyleInfo GetStyleInfoByObjectId(ObjectId id)
        {
            using var tr = Db.TransactionManager.StartTransaction();
            var record = tr.GetObject(id, OpenMode.ForRead) as TextStyleTableRecord;
            tr.Commit();
            if (record == null) return null;
            return new TextStyleInfo
            {
                StyleName = record.Name,
                FontName = string.IsNullOrEmpty(record.FileName) ? record.Font.TypeFace : record.FileName,
                IsUseBigFont = !string.IsNullOrEmpty(record.BigFontFileName),
                BigFontName = record.BigFontFileName,
                FontHeight = record.TextSize,
                XScale = record.XScale,
                Annotative = record.Annotative == AnnotativeStates.True,
                UpsideDown = (record.FlagBits & 4) != 0,
                Backwards = (record.FlagBits & 2) != 0,
                IsVertical = record.IsVertical,
                ObliquingAngle = record.ObliquingAngle * 180 / Math.PI
            };
        }

        public static bool AddStyleByStyleInfo(TextStyleInfo info)
        {
            if (string.IsNullOrWhiteSpace(info?.StyleName)) return false;
            using var tr = Db.TransactionManager.StartTransaction();
            var table = (TextStyleTable)tr.GetObject(Db.TextStyleTableId, OpenMode.ForWrite);
            if (table.Has(info.StyleName)) return false;
            var record = new TextStyleTableRecord { Name = info.StyleName };
            Apply(record, info);
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            tr.Commit();
            return true;
        }

        public static void UpdateStyleByStyleModel(TextStyleInfo info)
        {
            using var tr = Db.TransactionManager.StartTransaction();
            var table = (TextStyleTable)tr.GetObject(Db.TextStyleTableId, OpenMode.ForRead);
            if (!table.Has(info.StyleName)) return;
            var record = (TextStyleTableRecord)tr.GetObject(table[info.StyleName], OpenMode.ForWrite);
            Apply(record, info);
            tr.Commit();
        }

        static void Apply(TextStyleTableRecord record, TextStyleInfo info)
        {
            record.FileName = info.FontName ?? string.Empty;
            record.BigFontFileName = info.IsUseBigFont ? info.BigFontName ?? string.Empty : string.Empty;
            record.TextSize = info.FontHeight;
            record.XScale = info.XScale <= 0 ? 1 : info.XScale;
            record.ObliquingAngle = info.ObliquingAngle * Math.PI / 180;
            record.IsVertical = info.IsVertical;
            record.FlagBits = (byte)((info.Backwards ? 2 : 0) | (info.UpsideDown ? 4 : 0));
            record.Annotative = info.Annotative ? AnnotativeStates.True : AnnotativeStates.False;
        }
    }

    public static class TextStyleUtil
    {
        /// <summary>The font file of a font name (.shx or .ttf) in the system or AutoCAD font folders; null when none.</summary>
        public static string FindFontFileByFontName(string fontName)
        {
            if (string.IsNullOrWhiteSpace(fontName)) return null;
            var folders = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                Path.Combine(Path.GetDirectoryName(typeof(TextStyleUtil).Assembly.Location) ?? string.Empty, "Fonts")
            };
            var names = Path.HasExtension(fontName) ? new[] { fontName } : new[] { fontName + ".shx", fontName + ".ttf", fontName + ".ttc" };
            foreach (var folder in folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
            {
                foreach (var name in names)
                {
                    var path = Path.Combine(folder, name);
                    if (File.Exists(path)) return path;
                }
            }
            return null;
        }
    }
}
