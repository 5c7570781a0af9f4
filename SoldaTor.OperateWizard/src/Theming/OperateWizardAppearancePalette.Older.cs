/*
 * Derives the sidebar header colors and the recent-command colors from a base theme palette.
 * Header backgrounds come in two modes: the accent tinted lightly into the theme's group
 * backgrounds, or a solid accent-based color shifted toward the primary text color. Text keeps its
 * preferred theme color when that color reaches a WCAG contrast ratio of 4.5 against every
 * background it can sit on; otherwise it switches to white or black. Brushes built here are frozen
 * in the constructor and exposed read-only.
 */
using System;
using System.Linq;
using System.Windows.Media;

namespace SoldaTor.OperateWizard.Theming
{
    /// <summary>控件类型：分组侧栏样式派生 作用：将基础主题转换为侧栏头部的稳定配色。</summary>
    public sealed class OperateWizardAppearancePalette
    {
        private OperateWizardAppearancePalette(
            OperateWizardThemePalette theme, bool isDarkTheme, bool followThemeTitleColor, bool useSolidGroupHeaders, int clickBackgroundStrength)
        {
            var accentColor = theme.Accent.Color;
            // Tinted mode uses 8% accent over the group background. Solid mode uses the accent
            // itself on a light theme and 40% accent over the window background on a dark one.
            var normalBackground = useSolidGroupHeaders
                ? (isDarkTheme ? Blend(accentColor, theme.Background.Color, .4) : accentColor)
                : Blend(accentColor, theme.GroupBackground.Color, .08);
            // Solid headers get their expanded and hover shades by moving 3% and 6% toward the
            // primary text color. Tinted headers reuse the 8% accent mix over the matching theme
            // state background.
            var expandedBackground = useSolidGroupHeaders
                ? Blend(theme.TextPrimary.Color, normalBackground, .03)
                : Blend(accentColor, theme.GroupExpandedBackground.Color, .08);
            var hoverBackground = useSolidGroupHeaders
                ? Blend(theme.TextPrimary.Color, normalBackground, .06)
                : Blend(accentColor, theme.GroupHoverBackground.Color, .08);
            // The foregrounds must stay readable in every header state, so all three backgrounds
            // are checked together.
            var headerBackgrounds = new[] { normalBackground, expandedBackground, hoverBackground };
            HeaderBackground = Brush(normalBackground);
            HeaderExpandedBackground = Brush(expandedBackground);
            HeaderHoverBackground = Brush(hoverBackground);
            // When followThemeTitleColor is set, the preferred color is the scheme's item-hover
            // foreground; otherwise it is the theme's header text.
            HeaderForeground = Brush(ReadableText(
                followThemeTitleColor ? theme.ItemHoverForeground.Color : theme.HeaderText.Color, headerBackgrounds));
            HeaderAccent = Brush(ReadableText(theme.ItemHoverForeground.Color, headerBackgrounds));
            // Clamped to 0..100, e.g. 150 becomes 100 and -3 becomes 0.
            var strength = Math.Max(0, Math.Min(100, clickBackgroundStrength));
            // The default strength of 14 gives 14% accent over the window background.
            var recentCommandBackground = Blend(accentColor, theme.Background.Color, strength / 100d);
            RecentCommandBackground = strength == 0 ? Brushes.Transparent : Brush(recentCommandBackground);
            RecentCommandForeground = Brush(strength == 0 ? theme.TextPrimary.Color
                : ReadableText(theme.TextPrimary.Color, recentCommandBackground));
            RecentCommandMarker = Brush(accentColor);
            // 0% 表示透明背景，按亮暗主题选择图标；背景强度生效后按实际对比选择图标方案。
            RecentCommandUsesLightIcons = strength == 0
                ? isDarkTheme
                : Contrast(Colors.White, recentCommandBackground) >= Contrast(Colors.Black, recentCommandBackground);
        }

        public System.Windows.Media.SolidColorBrush HeaderBackground { get; }
        public System.Windows.Media.SolidColorBrush HeaderExpandedBackground { get; }
        public System.Windows.Media.SolidColorBrush HeaderHoverBackground { get; }
        public System.Windows.Media.SolidColorBrush HeaderForeground { get; }
        public System.Windows.Media.SolidColorBrush HeaderAccent { get; }

        /// <summary>作用：派生最近使用命令区在亮暗主题和强调色下始终清晰的文字与标识颜色。</summary>
        public System.Windows.Media.SolidColorBrush RecentCommandBackground { get; }
        public System.Windows.Media.SolidColorBrush RecentCommandForeground { get; }
        public System.Windows.Media.SolidColorBrush RecentCommandMarker { get; }
        public bool RecentCommandUsesLightIcons { get; }

        /// <summary>作用：基于当前壳层主题和强调色方案创建右侧栏头部配色。</summary>
        public static OperateWizardAppearancePalette Create(
            bool isDarkTheme, int accentSchemeValue, bool followThemeTitleColor = true, bool useSolidGroupHeaders = false, int clickBackgroundStrength = 14)
        {
            var theme = OperateWizardThemePalette.Create(isDarkTheme, accentSchemeValue);
            return new OperateWizardAppearancePalette(
                theme, isDarkTheme, followThemeTitleColor, useSolidGroupHeaders, clickBackgroundStrength);
        }

        /// <summary>
        /// Frozen brushes cannot change and can be shared across threads.
        /// </summary>
        private static SolidColorBrush Brush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Per-channel mix weighted by strength, then rounded. For example, with strength .4, a
        /// foreground red of 200 over a background red of 0 gives 80, and a blue of 0 over 100
        /// gives 60.
        /// </summary>
        private static Color Blend(Color foreground, Color background, double strength) => Color.FromRgb(
            (byte)Math.Round(foreground.R * strength + background.R * (1 - strength)),
            (byte)Math.Round(foreground.G * strength + background.G * (1 - strength)),
            (byte)Math.Round(foreground.B * strength + background.B * (1 - strength)));

        /// <summary>作用：优先保留用户选择的标题色；用户色彩不足 WCAG AA 时兼容回退。</summary>
        private static Color ReadableText(Color preferred, params Color[] backgrounds)
        {
            // 4.5 is the WCAG AA ratio for normal text.
            if (backgrounds.All(background => Contrast(preferred, background) >= 4.5)) return preferred;
            // 按全部可能背景中的最小对比度选择黑/白。
            var white = backgrounds.Min(background => Contrast(Colors.White, background));
            var black = backgrounds.Min(background => Contrast(Colors.Black, background));
            return white >= black ? Colors.White : Colors.Black;
        }

        /// <summary>作用：使用 WCAG 2.x 相对亮度公式计算两个颜色的对比度。</summary>
        private static double Contrast(Color first, Color second)
        {
            // The ratio runs from 1 (equal luminance) to 21 (black on white).
            var firstLuminance = Luminance(first);
            var secondLuminance = Luminance(second);
            return (Math.Max(firstLuminance, secondLuminance) + .05)
                / (Math.Min(firstLuminance, secondLuminance) + .05);
        }

        private static double Luminance(Color color)
        {
            // Converts an sRGB channel to linear light.
            double Linear(byte channel)
            {
                var normalized = channel / 255d;
                return normalized <= .04045 ? normalized / 12.92 : Math.Pow((normalized + .055) / 1.055, 2.4);
            }

            // Weights of the three linear channels in relative luminance.
            return .2126 * Linear(color.R) + .7152 * Linear(color.G) + .0722 * Linear(color.B);
        }
    }
}
