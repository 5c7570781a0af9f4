namespace Alrato.CAD.Kit.Text.Fonts.Models;

/// <summary>
/// Controls safe text style replacement. PrimaryFont and BigFont are explicit targets;
/// an empty target leaves that field unchanged.
/// </summary>
public sealed record FontReplacementOptions(
    FontReplacementMode Mode = FontReplacementMode.MissingOnly,
    string PrimaryFont = "",
    string BigFont = "",
    bool AllowUnknownShxTargets = false)
{
    /// <summary>Validates caller input. It does not touch AutoCAD.</summary>
    public void Validate()
    {
        // This rejects integers cast to the enum that match no defined member.
        if (!Enum.IsDefined(typeof(FontReplacementMode), Mode)) throw new ArgumentOutOfRangeException(nameof(Mode));
        if (PrimaryFont is null || BigFont is null) throw new ArgumentException("目标不能为 null；用空字符串表示不写该字段。");
        // Whitespace-only counts as empty, so at least one field must hold real text.
        if (string.IsNullOrWhiteSpace(PrimaryFont) && string.IsNullOrWhiteSpace(BigFont)) throw new ArgumentException("至少指定一个目标字体字段。");
        ValidateName(PrimaryFont);
        ValidateName(BigFont);
    }

    private static void ValidateName(string name)
    {
        // A blank target means the field is not written, so it passes.
        if (string.IsNullOrWhiteSpace(name)) return;
        // The .shx suffix is checked on the trimmed name, but CR, LF or NUL anywhere in the raw
        // name is rejected.
        if (!name.Trim().EndsWith(".shx", StringComparison.OrdinalIgnoreCase) || name.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new ArgumentException("替换目标必须是本机 SHX 文件名或路径。");
    }
}
