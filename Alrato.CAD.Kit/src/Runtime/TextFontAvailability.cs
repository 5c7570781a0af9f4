using System;
using System.Diagnostics;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Runtime;

/// <summary>
/// Verifies that the font files requested by a text style resolve before AutoCAD
/// is asked for text bounds. Unresolved fonts are never replaced by a substitute
/// during a measurement operation.
/// </summary>
static class TextFontAvailability {
    internal static void Ensure(ObjectId styleId, Transaction transaction, Database database) {
        var style = (TextStyleTableRecord)transaction.GetObject(styleId, OpenMode.ForRead);
        // Both the main font file and the big font file are checked; blank entries are skipped.
        foreach (var requested in new[] { style.FileName, style.BigFontFileName })
            if (!string.IsNullOrWhiteSpace(requested)) {
                var extension = Path.GetExtension(requested);
                // The extension test ignores case, so "a.TTF" gets the TrueType hint.
                var hint = extension.Equals(".ttf", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".otf", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".ttc", StringComparison.OrdinalIgnoreCase) ? FindFileHint.TrueTypeFontFile : FindFileHint.FontFile;
                Debug.WriteLine($"font resolving requested={requested}; hint={hint}; typeface={style.Font.TypeFace}");
                string resolved;
                // Resolution order: an existing path as given, then a bare TrueType file name
                // found in the system Fonts folder, then the CAD support-path search.
                var fontPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), Path.GetFileName(requested));
                try {
                    // HostApplicationServices.FindFile resolves through the AutoCAD support paths.
                    // The drawing database context is intentional: local/project support paths
                    // may be part of that drawing.
                    resolved = File.Exists(requested) ? Path.GetFullPath(requested) :
                        hint == FindFileHint.TrueTypeFontFile && Path.GetFileName(requested) == requested && File.Exists(fontPath) ? fontPath :
                        HostApplicationServices.Current.FindFile(requested, database, hint);
                } catch (Exception exception) {
                    throw new InvalidOperationException($"无法解析字体 {requested}（{hint}）；不能使用不确定的替代字体测量文字。", exception);
                }
                // A blank or missing result stops the operation rather than letting text be
                // measured with a substitute font.
                if (string.IsNullOrWhiteSpace(resolved) || !File.Exists(resolved))
                    throw new InvalidOperationException("字体 " + requested + " 未可靠解析，不能使用替代字体的边界测量文字。");
                Debug.WriteLine("font requested=" + requested + "; resolved=" + resolved);
            }
    }
}
