namespace SoldaTor.OperateWizard.State;

/// <summary>
/// OperateWizard 的设置键 <c>operateWizard.appearance</c> 对应的外观设置。
/// <see cref="Normalize"/> 把越界字段钳制到合法区间。
/// </summary>
public sealed class OperateWizardAppearanceSettings
{
    public const string SectionKey = "operateWizard.appearance";

    /// <summary>
    /// 点击涂色强度（<see cref="ClickBackgroundStrength"/>）的默认值。
    /// </summary>
    public const int DefaultClickBackgroundStrength = 14;
    /// <summary>
    /// Marker width is clamped by Normalize to the range 1 to 6.
    /// </summary>
    public const int DefaultClickMarkerWidth = 2;
    public const int MinimumClickMarkerWidth = 1;
    public const int MaximumClickMarkerWidth = 6;

    public bool FollowThemeTitleColor { get; set; } = true;

    /// <summary>
    /// true: 组标题使用高不透明度、低饱和度浅色底，保证不同背景上清楚。
    /// false: 使用足够深的实心品牌色块，强调当前支持的组，同时不遮挡命令图标。
    /// </summary>
    public bool UseSolidGroupHeaders { get; set; } = false;

    /// <summary>
    /// 最近点击组件涂色的强度（百分比，最大 100）。
    /// </summary>
    public int ClickBackgroundStrength { get; set; } = DefaultClickBackgroundStrength;

    /// <summary>
    /// 最近点击命令按钮的边缘标记开关。
    /// </summary>
    public bool ShowClickMarker { get; set; } = true;

    /// <summary>
    /// 点击背景开关；<c>null</c> 视为缺失，<see cref="Normalize"/> 按强度是否大于 0 推导。
    /// </summary>
    public bool? ShowClickBackground { get; set; }

    /// <summary>
    /// 边缘标记宽度（DIP）；<see cref="Normalize"/> 钳制到合法区间。
    /// </summary>
    public int ClickMarkerWidth { get; set; } = DefaultClickMarkerWidth;

    /// <summary>
    /// 预设色方案编号（OperateWizardAccentScheme 的值）；0 为专业蓝。
    /// </summary>
    public int AccentScheme { get; set; }

    /// <summary>
    /// Scroll bar thumb width levels run from 1 (thin) to 5 (wide).
    /// </summary>
    internal static int ClampScrollBarThumbWidthLevel(int level) => Math.Max(1, Math.Min(5, level));

    /// <summary>
    /// The accent share of the scroll bar thumb colour, in percent.
    /// </summary>
    internal static int ClampScrollBarAccentStrength(int strength) => Math.Max(0, Math.Min(100, strength));

    /// <summary>
    /// 把背景开关与标记开关组合为最近命令提示样式；背景开关为空时按关闭处理。
    /// </summary>
    internal RecentCommandHintStyle HintStyle =>
        (ShowClickBackground == true, ShowClickMarker) switch
        {
            (true, true) => RecentCommandHintStyle.BackgroundAndMarker,
            (true, false) => RecentCommandHintStyle.Background,
            (false, true) => RecentCommandHintStyle.Marker,
            (false, false) => RecentCommandHintStyle.None
        };

    /// <summary>
    /// 按所选提示样式写回背景与标记两个开关。
    /// </summary>
    internal void SetHintStyle(RecentCommandHintStyle style)
    {
        // Both flags are set on every call, so None turns background and marker off.
        ShowClickBackground = style is RecentCommandHintStyle.Background
            or RecentCommandHintStyle.BackgroundAndMarker;
        ShowClickMarker = style is RecentCommandHintStyle.Marker
            or RecentCommandHintStyle.BackgroundAndMarker;
    }

    /// <summary>
    /// 补全缺失的背景开关，并把强度与标记宽度钳制到合法区间。
    /// </summary>
    internal void Normalize()
    {
        // A missing background flag is true only when the stored strength is above 0, and this is
        // read before the strength is rewritten below.
        var explicitBackground = ShowClickBackground ?? ClickBackgroundStrength > 0;
        ShowClickBackground = explicitBackground;
        // Zero or negative strength falls back to 14, and values above 100 become 100; for example
        // -5 gives 14 and 250 gives 100.
        ClickBackgroundStrength = ClickBackgroundStrength <= 0
            ? DefaultClickBackgroundStrength
            : Math.Min(100, ClickBackgroundStrength);
        ClickMarkerWidth = Math.Max(
            MinimumClickMarkerWidth,
            Math.Min(MaximumClickMarkerWidth, ClickMarkerWidth));
    }

    internal OperateWizardAppearanceSettings Clone() => new()
    {
        FollowThemeTitleColor = FollowThemeTitleColor,
        UseSolidGroupHeaders = UseSolidGroupHeaders,
        ClickBackgroundStrength = ClickBackgroundStrength,
        ShowClickMarker = ShowClickMarker,
        ShowClickBackground = ShowClickBackground,
        ClickMarkerWidth = ClickMarkerWidth,
        AccentScheme = AccentScheme
    };
}
