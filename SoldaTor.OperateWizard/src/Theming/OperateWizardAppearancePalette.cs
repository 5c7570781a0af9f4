/*
 * Derives the group header and recent-command brushes from a theme palette by mixing the accent
 * into background colors and checking the results for contrast. Create first builds the
 * OperateWizardThemePalette, then passes it to the private constructor, which computes each brush
 * once; every brush is frozen. When a preferred text or marker color lacks enough contrast against
 * its backdrops, ReadableColor substitutes white or black.
 */
namespace SoldaTor.OperateWizard.Theming;

using SoldaTor.OperateWizard.State;
using System.Windows.Media;

/// <summary>浅色、深色主题和预设色方案共用的可读界面配色集合。</summary>
public sealed class OperateWizardAppearancePalette
{
    private OperateWizardAppearancePalette(
        OperateWizardThemePalette theme,
        bool isDarkTheme,
        bool followThemeTitleColor,
        bool useSolidGroupHeaders,
        int clickBackgroundStrength)
    {
        var accent = theme.Accent.Color;
        // At 0 the header backgrounds equal the group backgrounds exactly, because Blend at
        // strength 0 returns the background. At 0.08, 8% accent is mixed in; for example, accent R
        // 200 over R 100 gives 108.
        var headerTint = followThemeTitleColor ? .08 : 0;
        // Solid headers are pure accent in the light theme, and 40% accent over the page
        // background in the dark theme.
        var solidHeaderMix = isDarkTheme ? .40 : 1.0;
        var headerBackground = useSolidGroupHeaders
            ? Blend(accent, theme.Background.Color, solidHeaderMix)
            : Blend(accent, theme.GroupBackground.Color, headerTint);
        // In solid mode the expanded and hover states shift the header toward the primary text
        // color by only 3% and 6%.
        var headerMarkerBackground = useSolidGroupHeaders
            ? Blend(theme.TextPrimary.Color, headerBackground, .03)
            : Blend(accent, theme.GroupExpandedBackground.Color, headerTint);
        var headerHover = useSolidGroupHeaders
            ? Blend(theme.TextPrimary.Color, headerBackground, .06)
            : Blend(accent, theme.GroupHoverBackground.Color, headerTint);
        // Header text and accent are checked against all three states, so one color stays readable
        // whether the header is plain, expanded or hovered.
        var headerBackdrops = new[] { headerBackground, headerMarkerBackground, headerHover };
        HeaderBackground = Brush(headerBackground);
        HeaderExpandedBackground = Brush(headerMarkerBackground);
        HeaderHoverBackground = Brush(headerHover);
        var hoverColorHeader = followThemeTitleColor || useSolidGroupHeaders;
        HeaderForeground = Brush(ReadableText(
            followThemeTitleColor ? theme.ItemHoverForeground.Color : theme.HeaderText.Color, headerBackdrops));
        HeaderAccent = Brush(ReadableText(
            hoverColorHeader ? theme.ItemHoverForeground.Color : theme.TextSecondary.Color, headerBackdrops));
        // The focus marker needs a minimum contrast of 3, not the 4.5 that ReadableText uses for
        // text.
        HeaderFocus = Brush(ReadableColor(accent, 3, headerBackdrops));
        // Clamped to 0–100 and used as a percentage: 150 becomes 100, -5 becomes 0, and the
        // default 14 gives 14% accent.
        var clampedClick = Math.Max(0, Math.Min(100, clickBackgroundStrength));
        var recentBackground = Blend(accent, theme.Background.Color, clampedClick / 100.0);
        // At 0 there is no highlight: a transparent background, unchanged text, the theme's own
        // accent brush as the marker, and icons chosen by theme alone.
        RecentCommandBackground = clampedClick == 0 ? Brushes.Transparent : Brush(recentBackground);
        RecentCommandForeground = Brush(clampedClick == 0
            ? theme.TextPrimary.Color
            : ReadableText(theme.TextPrimary.Color, recentBackground));
        RecentCommandMarker = clampedClick == 0
            ? theme.Accent
            : Brush(ReadableColor(accent, 3, recentBackground));
        // On a tie, light icons are chosen.
        RecentCommandUsesLightIcons = clampedClick == 0
            ? isDarkTheme
            : Contrast(Colors.White, recentBackground) >= Contrast(Colors.Black, recentBackground);
    }

    public SolidColorBrush HeaderBackground { get; }

    public SolidColorBrush HeaderExpandedBackground { get; }

    public SolidColorBrush HeaderHoverBackground { get; }

    public SolidColorBrush HeaderForeground { get; }

    public SolidColorBrush HeaderAccent { get; }

    public SolidColorBrush HeaderFocus { get; }

    public SolidColorBrush RecentCommandBackground { get; }

    public SolidColorBrush RecentCommandForeground { get; }

    public SolidColorBrush RecentCommandMarker { get; }

    /// <summary>
    /// 为最近命令图标选择对比度更高的浅色或深色绘制；关闭点击背景时跟随深色主题。
    /// </summary>
    public bool RecentCommandUsesLightIcons { get; }

    public static OperateWizardAppearancePalette Create(
        bool isDarkTheme, int accentSchemeValue, bool followThemeTitleColor = true,
        bool useSolidGroupHeaders = false, int clickBackgroundStrength = 14)
    {
        return new(
            OperateWizardThemePalette.Create(isDarkTheme, accentSchemeValue), isDarkTheme, followThemeTitleColor,
            useSolidGroupHeaders, clickBackgroundStrength);
    }

    /// <summary>
    /// The strength is clamped by OperateWizardAppearanceSettings and then used as the percentage
    /// of accent mixed over the input border color.
    /// </summary>
    internal static SolidColorBrush CreateScrollBarThumbBrush(Color inputBorder, Color accent, int strength)
    {
        var clamped = OperateWizardAppearanceSettings.ClampScrollBarAccentStrength(strength);
        return Brush(Blend(accent, inputBorder, clamped / 100.0));
    }

    /// <summary>
    /// A frozen brush is immutable and can be shared across threads.
    /// </summary>
    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Mixes each channel linearly and rounds it. Alpha is dropped, so the result is opaque.
    /// Strength 1 gives the foreground and 0 gives the background.
    /// </summary>
    private static Color Blend(Color foreground, Color background, double strength)
    {
        return Color.FromRgb(
            (byte)Math.Round((foreground.R * strength) + (background.R * (1 - strength))),
            (byte)Math.Round((foreground.G * strength) + (background.G * (1 - strength))),
            (byte)Math.Round((foreground.B * strength) + (background.B * (1 - strength))));
    }

    private static Color ReadableText(Color preferred, params Color[] backgrounds)
        => ReadableColor(preferred, 4.5, backgrounds);

    /// <summary>
    /// Keeps the preferred color only if it reaches the minimum against every backdrop. Otherwise
    /// it picks white or black, whichever has the better worst-case contrast, with white winning a
    /// tie.
    /// </summary>
    private static Color ReadableColor(Color preferred, double minimumContrast, params Color[] backgrounds)
    {
        if (backgrounds.All(background => Contrast(preferred, background) >= minimumContrast))
        {
            return preferred;
        }

        return backgrounds.Min(background => Contrast(Colors.White, background))
               >= backgrounds.Min(background => Contrast(Colors.Black, background))
            ? Colors.White
            : Colors.Black;
    }

    /// <summary>
    /// The ratio runs from 1 (equal luminance) to 21 (white against black: 1.05 / 0.05). Argument
    /// order does not matter.
    /// </summary>
    private static double Contrast(Color first, Color second)
    {
        var firstLuminance = Luminance(first);
        var secondLuminance = Luminance(second);
        var lighter = Math.Max(firstLuminance, secondLuminance);
        var darker = Math.Min(firstLuminance, secondLuminance);
        return (lighter + .05) / (darker + .05);
    }

    /// <summary>
    /// Relative luminance computed from linearized sRGB channels; black gives 0 and white gives 1.
    /// </summary>
    private static double Luminance(Color color)
    {
        static double Linear(byte channel)
        {
            var value = channel / 255.0;
            return value <= .04045 ? value / 12.92 : Math.Pow((value + .055) / 1.055, 2.4);
        }

        return (.2126 * Linear(color.R)) + (.7152 * Linear(color.G)) + (.0722 * Linear(color.B));
    }
}
