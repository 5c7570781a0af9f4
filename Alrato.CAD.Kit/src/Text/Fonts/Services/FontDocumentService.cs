/*
 * Resolves font names against the CAD host's file search and the installed system font families,
 * and gathers evidence about a target SHX font. FontResolver tries the host lookup with two hints,
 * in an order set by the shape flag, and records every attempt. It returns the first resolved
 * result, or otherwise a verdict combined from all attempts. System family names are enumerated
 * once per resolver, and a failure is cached too. FontFileEvidence.Read needs a resolved .shx
 * path, classifies up to 64 header bytes and can hash the whole file. FontReplacementPreview
 * bundles a plan, style snapshots, diagnostics, per-style CAD state and target evidence for one
 * database.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Drawing.Text;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Autodesk.AutoCAD.ApplicationServices;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Text.Fonts.Calculation;
using Alrato.CAD.Kit.Text.Fonts.Models;
using File = System.IO.File;

namespace Alrato.CAD.Kit.Text.Fonts.Services;

/// <summary>
/// Pairs the classified candidate with a SHA-256 hex string, which is empty when hashing was
/// skipped.
/// </summary>
internal sealed record FontFileEvidence(FontCandidate Candidate, string Hash)
{
    internal const int HeaderLength = 64;

    internal static FontFileEvidence Read(string name, FontResolver resolver, bool computeHash = true)
    {
        var resolution = resolver.ResolveFile(name);
        // Throws unless the host resolved the name and the resolved path ends in .shx, compared
        // case-insensitively; the message carries the resolver's reason.
        if (resolution.Status != FontResolutionStatus.Resolved ||
            !string.Equals(Path.GetExtension(resolution.ResolvedPath), ".shx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("目标未被宿主解析为同名 SHX：" + name + "；" + resolution.Reason);
        using var stream = new FileStream(resolution.ResolvedPath!, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Buffer size is the smaller of 64 and the file length, so a 40-byte file gives a 40-byte
        // header; capping at 64 first keeps the int cast in range.
        var header = new byte[Math.Min(HeaderLength, (int)Math.Min(stream.Length, HeaderLength))];
        var total = 0;
        // Stream.Read may return fewer bytes than asked, so keep reading until the buffer is full
        // or the stream ends.
        while (total < header.Length)
        {
            var read = stream.Read(header, total, header.Length - total);
            if (read == 0) break;
            total += read;
        }
        // Ending early means the file got shorter after its length was taken.
        if (total != header.Length)
            throw new IOException("读取目标字体时长度改变：" + resolution.ResolvedPath);
        var hash = "";
        if (computeHash)
        {
            // Rewind so the hash covers the whole file, including the header bytes already
            // consumed; BitConverter gives uppercase hex pairs joined by hyphens.
            stream.Position = 0;
            using var sha256 = SHA256.Create();
            hash = BitConverter.ToString(sha256.ComputeHash(stream));
        }
        return new FontFileEvidence(new FontCandidate(name, resolution, ShxFontClassifier.Classify(header)), hash);
    }
}

public sealed class FontReplacementPreview
{
    public FontReplacementPlan Plan { get; }
    public IReadOnlyList<FontStyleSnapshot> Styles { get; }
    public IReadOnlyList<FontDiagnostic> Diagnostics { get; }
    internal ADB.Database Database { get; }
    internal IReadOnlyDictionary<string, FontStyleCadState> States { get; }
    internal FontFileEvidence PrimaryTarget { get; }
    internal FontFileEvidence? BigFontTarget { get; }
    internal bool Applied { get; set; }
    internal FontReplacementPreview(ADB.Database database, FontReplacementPlan plan,
        IDictionary<string, FontStyleCadState> states, IEnumerable<FontStyleSnapshot> styles,
        IEnumerable<FontDiagnostic> diagnostics, FontFileEvidence primary, FontFileEvidence? big)
    {
        Database = database;
        Plan = plan;
        // ReadOnlyDictionary wraps the caller's dictionary without copying, while styles and
        // diagnostics below are copied into arrays.
        States = new ReadOnlyDictionary<string, FontStyleCadState>(states);
        Styles = Array.AsReadOnly(styles.ToArray());
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
        PrimaryTarget = primary;
        BigFontTarget = big;
    }
}

internal sealed class FontResolver
{
    private readonly ADB.Database _database;
    /// <summary>
    /// Both stay null until the first ResolveFamily call; one of them is then set, so enumeration
    /// runs at most once per resolver.
    /// </summary>
    private string[]? _families;
    private string? _familyFailure;

    internal FontResolver(ADB.Database database) => _database = database;

    internal FontResolution ResolveFile(string? name, bool shape = false, bool optional = false)
    {
        // A blank name counts as NotDeclared for optional fonts such as BigFont, and as Missing
        // otherwise.
        if (string.IsNullOrWhiteSpace(name))
            return new FontResolution(name, optional ? FontResolutionStatus.NotDeclared : FontResolutionStatus.Missing,
                "", optional ? "未配置 BigFont" : "主字体声明为空");
        var host = ADB.HostApplicationServices.Current;
        if (host is null)
            return new FontResolution(name, FontResolutionStatus.Failed, "", "CAD 寻址服务未就绪");
        // Shape lookups try the compiled shape hint first; font lookups try the font hint first.
        var hints = shape
            ? new[] { ADB.FindFileHint.CompiledShapeFile, ADB.FindFileHint.FontFile }
            : new[] { ADB.FindFileHint.FontFile, ADB.FindFileHint.CompiledShapeFile };
        var attempts = new List<FontResolution>();
        foreach (var hint in hints)
        {
            try
            {
                // A null result from the host becomes an empty path, which File.Exists reports as
                // absent.
                var path = host.FindFile(name.Trim(), _database, hint) ?? "";
                var exists = System.IO.File.Exists(path);
                // The file is held open while the path is judged; an open failure lands in the IO
                // handler below and is recorded as Failed.
                using var identity = exists
                    ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)
                    : null;
                var result = FontResolutionRules.FromPath(name, path, exists);
                attempts.Add(result with { Reason = hint + ": " + result.Reason });
                if (result.Status == FontResolutionStatus.Resolved)
                {
                    Trace(name + " => " + path);
                    return result;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Only FileNotFound maps to Missing; other host errors are Failed and trace the
                // full exception.
                var status = ex.ErrorStatus == Autodesk.AutoCAD.Runtime.ErrorStatus.FileNotFound
                    ? FontResolutionStatus.Missing : FontResolutionStatus.Failed;
                attempts.Add(new FontResolution(name, status, "", hint + ": " + ex.ErrorStatus));
                Trace(name + " " + hint + ": " + (status == FontResolutionStatus.Missing
                    ? ex.ErrorStatus.ToString() : ex.ToString()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                attempts.Add(new FontResolution(name, FontResolutionStatus.Failed, "", hint + ": " + ex.Message));
                Trace(name + ": " + ex);
            }
        }
        // Reached only when no hint resolved; the attempts are merged into one result.
        return FontResolutionRules.CombineFileAttempts(name, attempts);
    }

    internal FontResolution ResolveFamily(string? typeFace)
    {
        if (_families is null && _familyFailure is null)
        {
            try
            {
                using var collection = new InstalledFontCollection();
                var families = collection.Families;
                // Each FontFamily is disposed even if reading the names throws.
                try { _families = families.Select(item => item.Name).ToArray(); }
                finally { foreach (var family in families) family.Dispose(); }
            }
            catch (Exception ex)
            {
                _familyFailure = ex.Message;
                Trace("system fonts: " + ex);
            }
        }
        // A cached failure is returned on every later call without retrying.
        if (_familyFailure is not null)
            return new FontResolution(typeFace, FontResolutionStatus.Failed, "", "系统字体族枚举失败：" + _familyFailure);
        var found = FontResolutionRules.ContainsFamily(_families, typeFace);
        // Resolved means only that the family name is present, not its styles or character
        // coverage.
        return new FontResolution(typeFace, found ? FontResolutionStatus.Resolved : FontResolutionStatus.Missing,
            "", found ? "系统字体族存在；未验证样式和字符覆盖" : "系统字体族枚举成功，但未找到声明族名");
    }

    /// <summary>
    /// In builds without DEBUG, calls are removed along with the evaluation of their string
    /// arguments.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void Trace(string message) =>
        System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Text.Fonts.Resolve] " + message);
}
