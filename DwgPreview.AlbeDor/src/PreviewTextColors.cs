/*
 * Chooses the RGB value text is drawn in against the preview background. It keeps explicit and
 * non-clashing colors, and swaps ink that matches the background for the theme or a computed
 * foreground.
 */
#nullable enable

namespace DwgPreview.AlbeDor;

internal static class PreviewTextColors
{
    internal static uint DisplayRgb(uint rgb, PreviewOptions options,
        CadDisplayColor source = default, bool ink = true)
    {
        // The alpha byte is masked off so comparisons use RGB only.
        rgb &= 0xFFFFFF;
        var background = PreviewOptions.ColorValue(options.Background);
        var pending = PreviewColorRules.Foreground(background);
        // A by-background color becomes the foreground computed for the current background, so it
        // stays visible.
        if (source.Kind == CadColorKind.ByBackground
            && (rgb == (source.Argb & 0xFFFFFF) || rgb == pending)) return pending;
        // Explicit source colors are not subject to white-on-white CAD readability fallback.
        if (source.Kind == CadColorKind.Explicit && rgb == (source.Argb & 0xFFFFFF)) return rgb;
        // Non-ink requests and colors that differ from the background are returned unchanged.
        if (!ink || rgb != background) return rgb;
        var theme = PreviewOptions.ColorValue(options.Foreground);
        // Theme foreground is used unless it equals the background, in which case the computed
        // foreground is returned instead.
        return theme == background ? pending : theme;
    }
}
