namespace Alrato.CAD.Kit.Text.Fonts.Calculation;

public static class ShxFontClassifier
{
    public static Models.ShxFontKind Classify(byte[] header)
    {
        if (header == null) throw new ArgumentNullException(nameof(header));
        var text = System.Text.Encoding.ASCII.GetString(header);
        if (HasSignature(text, "AutoCAD-86 bigfont ")) return Models.ShxFontKind.BigFont;
        if (HasSignature(text, "AutoCAD-86 unifont ")) return Models.ShxFontKind.TextFont;
        if (HasSignature(text, "AutoCAD-86 shapes ")) return HasFontShape(header) ? Models.ShxFontKind.TextFont : Models.ShxFontKind.Shape;
        return Models.ShxFontKind.Unknown;
    }

    /// <summary>
    /// The signature must be followed directly by a digit. A header that stops at the prefix, or
    /// has other text there, is Unknown.
    /// </summary>
    private static bool HasSignature(string value, string prefix) =>
        value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && value.Length > prefix.Length
        && value[prefix.Length] is >= '0' and <= '9';

    /// <summary>
    /// A shapes file whose index starts with shape 0, the font header, is a text font; without it,
    /// a symbol file. The index follows the 0x1A that ends the signature and the first, last and
    /// count words, and lists the lowest shape number first.
    /// </summary>
    private static bool HasFontShape(byte[] header)
    {
        var index = Array.IndexOf(header, (byte)0x1A) + 7;
        return index > 6 && index + 1 < header.Length && header[index] == 0 && header[index + 1] == 0;
    }
}
