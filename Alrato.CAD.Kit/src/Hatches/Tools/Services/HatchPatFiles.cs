using System.Security.Cryptography;
using System.Text;

using Alrato.CAD.Kit.Hatches.Tools.Calculation;
using Alrato.CAD.Kit.Hatches.Tools.Models;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

/// <summary>
/// Reads and writes explicit .pat files. A loaded file keeps its SHA-256, so a file changed after
/// preview is refused at apply time. Text is strict UTF-8 (with or without BOM) unless the caller
/// passes another encoding; an undecodable byte throws DecoderFallbackException.
/// </summary>
public static class HatchPatFiles
{
    public static HatchPatFile Load(string path) =>
        Load(path, new UTF8Encoding(false, true));

    public static HatchPatFile Load(string path, Encoding encoding)
    {
        if (encoding is null) throw new ArgumentNullException(nameof(encoding));
        var fullPath = ValidatePath(path);
        var bytes = File.ReadAllBytes(fullPath);
        var text = Decode(bytes, encoding);
        return new HatchPatFile(fullPath, Hash(bytes), HatchPatParser.Parse(text));
    }

    /// <summary>A full path ending in .pat; relative paths resolve against the working folder.</summary>
    public static string ValidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("PAT 文件路径不能为空。", nameof(path));
        var fullPath = Path.GetFullPath(path.Trim());
        if (!string.Equals(Path.GetExtension(fullPath), ".pat", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("只支持 .pat 文件：" + fullPath, nameof(path));
        return fullPath;
    }

    public static void VerifyUnchanged(HatchPatFile file)
    {
        if (file is null) throw new ArgumentNullException(nameof(file));
        if (!File.Exists(file.Path) || !string.Equals(Hash(File.ReadAllBytes(file.Path)), file.Sha256, StringComparison.Ordinal))
            throw new InvalidOperationException("PAT 文件在预览后已变化或被删除，请重新选择：" + file.Path);
    }

    /// <summary>The name the pattern is embedded under in the drawing: the pattern's own name.</summary>
    public static string EmbeddedName(HatchPatFile file, HatchPatPattern pattern)
    {
        if (file is null) throw new ArgumentNullException(nameof(file));
        if (pattern is null) throw new ArgumentNullException(nameof(pattern));
        if (!file.Patterns.Contains(pattern)) throw new ArgumentException("图案不属于该 PAT 文件。", nameof(pattern));
        return pattern.Name;
    }

    /// <summary>Writes a new file (never overwrites) in UTF-8 and reads it back.</summary>
    public static HatchPatFile SaveNew(string path, HatchPatPattern pattern, CancellationToken cancellationToken = default)
    {
        if (pattern is null) throw new ArgumentNullException(nameof(pattern));
        var fullPath = ValidatePath(path);
        var text = HatchPatWriter.Write(pattern);
        cancellationToken.ThrowIfCancellationRequested();
        var bytes = new UTF8Encoding(false).GetBytes(text);
        using (var stream = new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            stream.Write(bytes, 0, bytes.Length);
        return Load(fullPath);
    }

    private static string Decode(byte[] bytes, Encoding encoding)
    {
        var preamble = encoding is UTF8Encoding && bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF ? 3 : 0;
        return encoding.GetString(bytes, preamble, bytes.Length - preamble);
    }

    private static string Hash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
    }
}
