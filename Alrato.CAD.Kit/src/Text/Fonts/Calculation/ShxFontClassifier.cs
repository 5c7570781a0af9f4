namespace Alrato.CAD.Kit.Text.Fonts.Calculation;

public static class ShxFontClassifier
{
    public static Models.ShxFontKind Classify(byte[] header)
    {
        if (header == null) throw new ArgumentNullException(nameof(header));
        var text = System.Text.Encoding.ASCII.GetString(header);
        if (HasSignature(text, "AutoCAD-86 bigfont ")) return Models.ShxFontKind.BigFont;
        if (HasSignature(text, "AutoCAD-86 unifont ")) return Models.ShxFontKind.TextFont;
        if (HasSignature(text, "AutoCAD-86 shapes ")) return Models.ShxFontKind.Shape;
        return Models.ShxFontKind.Unknown;
    }

    /// <summary>
    /// The signature must be followed directly by a digit. A header that stops at the prefix, or
    /// has other text there, is Unknown.
    /// </summary>
    private static bool HasSignature(string value, string prefix) =>
        value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && value.Length > prefix.Length
        && value[prefix.Length] is >= '0' and <= '9';
}
