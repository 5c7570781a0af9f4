namespace SoldaTor.OperateWizard.Theming;

using System.Windows.Media;

/// <summary>The colours one accent scheme gives a theme: the accent and the item hover and selected colours.</summary>
public sealed class OperateWizardAccentPalette
{
    public OperateWizardAccentPalette(
        Color accent,
        Color itemHoverBackground,
        Color itemHoverForeground,
        Color itemSelectedBackground,
        Color itemSelectedForeground)
    {
        Accent = accent;
        ItemHoverBackground = itemHoverBackground;
        ItemHoverForeground = itemHoverForeground;
        ItemSelectedBackground = itemSelectedBackground;
        ItemSelectedForeground = itemSelectedForeground;
    }

    public Color Accent { get; }

    public Color ItemHoverBackground { get; }

    public Color ItemHoverForeground { get; }

    public Color ItemSelectedBackground { get; }

    public Color ItemSelectedForeground { get; }
}

/// <summary>One preset accent scheme as offered in the appearance settings; Value is the stored number.</summary>
public sealed class OperateWizardAccentSchemeOption
{
    internal OperateWizardAccentSchemeOption(
        OperateWizardAccentScheme scheme,
        string displayName,
        OperateWizardAccentPalette lightPalette,
        OperateWizardAccentPalette darkPalette)
    {
        Scheme = scheme;
        DisplayName = displayName;
        LightPalette = lightPalette;
        DarkPalette = darkPalette;
    }

    internal OperateWizardAccentScheme Scheme { get; }

    public int Value => (int)Scheme;

    public string DisplayName { get; }

    public OperateWizardAccentPalette LightPalette { get; }

    public OperateWizardAccentPalette DarkPalette { get; }

    public OperateWizardAccentPalette GetPalette(bool isDarkTheme) => isDarkTheme ? DarkPalette : LightPalette;

    public override string ToString() => DisplayName;
}

/// <summary>The preset accent schemes, in enum order.</summary>
public static class OperateWizardAccentSchemes
{
    public static IReadOnlyList<OperateWizardAccentSchemeOption> All { get; } = new[]
    {
        Create(OperateWizardAccentScheme.ProfessionalBlue, "专业蓝", 0x0969DA, 0x58A6FF),
        Create(OperateWizardAccentScheme.Teal, "青绿", 0x0F766E, 0x2DD4BF),
        Create(OperateWizardAccentScheme.Iris, "鸢尾紫", 0x6D4AFF, 0xA594FF),
        Create(OperateWizardAccentScheme.PeachBlossom, "桃花粉", 0xC2416B, 0xF78DA7),
        Create(OperateWizardAccentScheme.SteelGray, "钢灰", 0x4B5563, 0x9CA3AF),
    };

    public static OperateWizardAccentSchemeOption Default => All[(int)OperateWizardAccentScheme.ProfessionalBlue];

    /// <summary>
    /// An undefined value gives the default scheme with recognized false, so callers can repair
    /// what they stored.
    /// </summary>
    public static OperateWizardAccentSchemeOption Resolve(int value, out bool recognized)
    {
        recognized = value >= 0 && value < All.Count;
        return recognized ? All[value] : Default;
    }

    /// <summary>
    /// The light palette hovers and selects on pale tints of the accent with the accent as text;
    /// the dark palette uses deep tints with the light accent as text.
    /// </summary>
    private static OperateWizardAccentSchemeOption Create(
        OperateWizardAccentScheme scheme, string displayName, int lightAccent, int darkAccent)
    {
        var light = FromRgb(lightAccent);
        var dark = FromRgb(darkAccent);
        return new OperateWizardAccentSchemeOption(
            scheme,
            displayName,
            new OperateWizardAccentPalette(light, Mix(light, Colors.White, .10), light, Mix(light, Colors.White, .18), Mix(light, Colors.Black, .20)),
            new OperateWizardAccentPalette(dark, Mix(dark, Color.FromRgb(0x1F, 0x23, 0x28), .16), dark, Mix(dark, Color.FromRgb(0x1F, 0x23, 0x28), .26), Colors.White));
    }

    private static Color FromRgb(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    private static Color Mix(Color foreground, Color background, double strength) => Color.FromRgb(
        (byte)Math.Round(foreground.R * strength + background.R * (1 - strength)),
        (byte)Math.Round(foreground.G * strength + background.G * (1 - strength)),
        (byte)Math.Round(foreground.B * strength + background.B * (1 - strength)));
}
