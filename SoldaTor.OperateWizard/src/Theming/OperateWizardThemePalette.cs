/*
 * Builds sets of frozen brushes for the wizard's custom-drawn controls, one set per theme and
 * accent scheme. Create resolves the accent scheme number and takes that scheme's light or dark
 * accent palette. The matching builder then fills the remaining slots with fixed colors, and the
 * private constructor wraps every color in a frozen brush. The static Light and Dark sets use the
 * default scheme. OperateWizardAppearancePalette reads these brushes' colors as inputs for its
 * derived header and highlight brushes.
 */
namespace SoldaTor.OperateWizard.Theming;

using System.Windows.Media;

/// <summary>向导自绘界面使用的只读主题颜色集合。</summary>
public sealed class OperateWizardThemePalette
{
    /// <summary>
    /// Parameters map one to one onto the properties. Callers use named arguments so each color
    /// lands in its own slot.
    /// </summary>
    private OperateWizardThemePalette(
        Color background,
        Color surfaceBackground,
        Color border,
        Color inputBorder,
        Color textPrimary,
        Color textSecondary,
        Color headerText,
        Color accent,
        Color groupBackground,
        Color groupExpandedBackground,
        Color groupHoverBackground,
        Color controlHoverBackground,
        Color controlPressedBackground,
        Color itemHoverBackground,
        Color itemHoverForeground,
        Color itemSelectedBackground,
        Color itemSelectedForeground,
        Color dangerHoverBackground,
        Color dangerHoverForeground,
        Color warningIcon)
    {
        Background = CreateBrush(background);
        SurfaceBackground = CreateBrush(surfaceBackground);
        Border = CreateBrush(border);
        InputBorder = CreateBrush(inputBorder);
        TextPrimary = CreateBrush(textPrimary);
        TextSecondary = CreateBrush(textSecondary);
        HeaderText = CreateBrush(headerText);
        Accent = CreateBrush(accent);
        GroupBackground = CreateBrush(groupBackground);
        GroupExpandedBackground = CreateBrush(groupExpandedBackground);
        GroupHoverBackground = CreateBrush(groupHoverBackground);
        ControlHoverBackground = CreateBrush(controlHoverBackground);
        ControlPressedBackground = CreateBrush(controlPressedBackground);
        ItemHoverBackground = CreateBrush(itemHoverBackground);
        ItemHoverForeground = CreateBrush(itemHoverForeground);
        ItemSelectedBackground = CreateBrush(itemSelectedBackground);
        ItemSelectedForeground = CreateBrush(itemSelectedForeground);
        DangerHoverBackground = CreateBrush(dangerHoverBackground);
        DangerHoverForeground = CreateBrush(dangerHoverForeground);
        WarningIcon = CreateBrush(warningIcon);
    }

    /// <summary>
    /// Built once at type initialization from the default scheme's light palette, without going
    /// through Resolve.
    /// </summary>
    public static OperateWizardThemePalette Light { get; } = Create(
        false, OperateWizardAccentSchemes.Default.LightPalette);

    /// <summary>
    /// Same as Light, using the default scheme's dark palette.
    /// </summary>
    public static OperateWizardThemePalette Dark { get; } = Create(
        true, OperateWizardAccentSchemes.Default.DarkPalette);

    /// <summary>
    /// OperateWizardAppearancePalette also uses this color as the base for solid headers and the
    /// recent-command highlight.
    /// </summary>
    public SolidColorBrush Background { get; }

    /// <summary>胶囊按钮和输入面板等非分组界面元素共用的表面背景。</summary>
    public SolidColorBrush SurfaceBackground { get; }

    public SolidColorBrush Border { get; }

    public SolidColorBrush InputBorder { get; }

    public SolidColorBrush TextPrimary { get; }

    public SolidColorBrush TextSecondary { get; }

    public SolidColorBrush HeaderText { get; }

    /// <summary>
    /// OperateWizardAppearancePalette blends this color into header and highlight backgrounds. It
    /// returns this same brush as the recent-command marker when the click strength is 0.
    /// </summary>
    public SolidColorBrush Accent { get; }

    /// <summary>
    /// Backdrop for non-solid group headers. GroupExpandedBackground and GroupHoverBackground play
    /// the same role for expanded and hovered headers.
    /// </summary>
    public SolidColorBrush GroupBackground { get; }

    public SolidColorBrush GroupExpandedBackground { get; }

    public SolidColorBrush GroupHoverBackground { get; }

    public SolidColorBrush ControlHoverBackground { get; }

    public SolidColorBrush ControlPressedBackground { get; }

    public SolidColorBrush ItemHoverBackground { get; }

    /// <summary>
    /// Used as the preferred header text color when the appearance palette follows the theme title
    /// color.
    /// </summary>
    public SolidColorBrush ItemHoverForeground { get; }

    public SolidColorBrush ItemSelectedBackground { get; }

    public SolidColorBrush ItemSelectedForeground { get; }

    public SolidColorBrush DangerHoverBackground { get; }

    public SolidColorBrush DangerHoverForeground { get; }

    public SolidColorBrush WarningIcon { get; }

    /// <summary>向导状态默认使用的预设色方案值。</summary>
    public static int DefaultAccentSchemeValue => OperateWizardAccentSchemes.Default.Value;

    /// <summary>
    /// Resolve's out result is discarded. Callers get the palette of whatever scheme Resolve
    /// returns for the value, with no indication of how it was matched.
    /// </summary>
    public static OperateWizardThemePalette Create(bool isDarkTheme, int accentSchemeValue)
    {
        var scheme = OperateWizardAccentSchemes.Resolve(accentSchemeValue, out _);
        return Create(isDarkTheme, scheme.GetPalette(isDarkTheme));
    }

    /// <summary>
    /// Selects the builder. Both builders take their scheme-dependent colors from the same five
    /// accent palette fields.
    /// </summary>
    private static OperateWizardThemePalette Create(
        bool isDarkTheme, OperateWizardAccentPalette accentPalette)
    {
        return isDarkTheme ? CreateDark(accentPalette) : CreateLight(accentPalette);
    }

    /// <summary>
    /// Only the accent and the item hover and selected slots vary with the accent scheme. Every
    /// other light color is fixed, so changing schemes leaves backgrounds, borders, text, danger
    /// and warning colors alone.
    /// </summary>
    private static OperateWizardThemePalette CreateLight(OperateWizardAccentPalette accentPalette)
    {
        return new OperateWizardThemePalette(
            background: Color.FromRgb(0xF7, 0xF8, 0xFA),
            surfaceBackground: Color.FromRgb(0xFF, 0xFF, 0xFF),
            border: Color.FromRgb(0xD0, 0xD7, 0xDE),
            inputBorder: Color.FromRgb(0x83, 0x8C, 0x98),
            textPrimary: Color.FromRgb(0x24, 0x29, 0x2F),
            textSecondary: Color.FromRgb(0x57, 0x60, 0x6A),
            headerText: Color.FromRgb(0x16, 0x1B, 0x22),
            accent: accentPalette.Accent,
            groupBackground: Color.FromRgb(0xF0, 0xF3, 0xF6),
            groupExpandedBackground: Color.FromRgb(0xE6, 0xEB, 0xF0),
            groupHoverBackground: Color.FromRgb(0xDD, 0xE4, 0xEA),
            controlHoverBackground: Color.FromRgb(0xF1, 0xF3, 0xF5),
            controlPressedBackground: Color.FromRgb(0xE6, 0xE9, 0xED),
            itemHoverBackground: accentPalette.ItemHoverBackground,
            itemHoverForeground: accentPalette.ItemHoverForeground,
            itemSelectedBackground: accentPalette.ItemSelectedBackground,
            itemSelectedForeground: accentPalette.ItemSelectedForeground,
            dangerHoverBackground: Color.FromRgb(0xFF, 0xEB, 0xEE),
            dangerHoverForeground: Color.FromRgb(0xB4, 0x23, 0x18),
            warningIcon: Color.FromRgb(0x8A, 0x5A, 0x00));
    }

    /// <summary>
    /// Dark counterpart, with the same split between fixed and scheme-driven colors.
    /// </summary>
    private static OperateWizardThemePalette CreateDark(OperateWizardAccentPalette accentPalette)
    {
        return new OperateWizardThemePalette(
            background: Color.FromRgb(0x1F, 0x23, 0x28),
            surfaceBackground: Color.FromRgb(0x26, 0x2B, 0x31),
            border: Color.FromRgb(0x44, 0x4C, 0x56),
            inputBorder: Color.FromRgb(0x70, 0x7B, 0x88),
            textPrimary: Color.FromRgb(0xE6, 0xED, 0xF3),
            textSecondary: Color.FromRgb(0xAA, 0xB4, 0xC0),
            headerText: Color.FromRgb(0xF0, 0xF6, 0xFC),
            accent: accentPalette.Accent,
            groupBackground: Color.FromRgb(0x24, 0x29, 0x2F),
            groupExpandedBackground: Color.FromRgb(0x2D, 0x33, 0x3B),
            groupHoverBackground: Color.FromRgb(0x37, 0x3E, 0x47),
            controlHoverBackground: Color.FromRgb(0x34, 0x3A, 0x42),
            controlPressedBackground: Color.FromRgb(0x3D, 0x44, 0x4D),
            itemHoverBackground: accentPalette.ItemHoverBackground,
            itemHoverForeground: accentPalette.ItemHoverForeground,
            itemSelectedBackground: accentPalette.ItemSelectedBackground,
            itemSelectedForeground: accentPalette.ItemSelectedForeground,
            dangerHoverBackground: Color.FromRgb(0x4A, 0x25, 0x28),
            dangerHoverForeground: Color.FromRgb(0xFF, 0x9B, 0x9B),
            warningIcon: Color.FromRgb(0xFF, 0xD9, 0x8A));
    }

    /// <summary>
    /// Freezing makes the brush immutable, which lets the static Light and Dark instances be
    /// shared, including across threads.
    /// </summary>
    private static SolidColorBrush CreateBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
