/*
 * Supplies the shell's base color tokens as frozen brushes. Each palette combines a fixed set of
 * light or dark neutral colors with five colors taken from an accent scheme: the accent plus the
 * item hover and selected backgrounds and foregrounds. Only those five change between schemes.
 * Create resolves a scheme number and picks that scheme's light or dark palette. The Light and
 * Dark properties are built once from the default scheme when the type initializes.
 */
using System.Windows.Media;

namespace SoldaTor.OperateWizard.Theming
{
    /// <summary>控件类型：主题颜色集合 作用：为壳层窗口、分组标题、指示线、指向箭头和工具项提供统一色彩令牌。</summary>
    public sealed class OperateWizardThemePalette
    {
        /// <summary>
        /// Every parameter is a Color and is passed by position, so CreateLight and CreateDark must
        /// pass them in exactly this order. A swap still compiles and silently miscolors.
        /// </summary>
        private OperateWizardThemePalette(Color background, Color surfaceBackground, Color border, Color textPrimary,
            Color textSecondary, Color headerText, Color accent, Color groupBackground, Color groupExpandedBackground,
            Color groupHoverBackground, Color controlHoverBackground, Color controlPressedBackground,
            Color itemHoverBackground, Color itemHoverForeground, Color itemSelectedBackground, Color itemSelectedForeground,
            Color dangerHoverBackground, Color dangerHoverForeground)
        {
            // Each token is wrapped in its own frozen brush.
            Background = CreateBrush(background);
            SurfaceBackground = CreateBrush(surfaceBackground);
            Border = CreateBrush(border);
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
        }

        /// <summary>作用：提供亮暗主题语义色。</summary>
        public System.Windows.Media.SolidColorBrush Background { get; }
        public System.Windows.Media.SolidColorBrush SurfaceBackground { get; }
        public System.Windows.Media.SolidColorBrush Border { get; }
        public System.Windows.Media.SolidColorBrush TextPrimary { get; }
        public System.Windows.Media.SolidColorBrush TextSecondary { get; }
        public System.Windows.Media.SolidColorBrush HeaderText { get; }
        /// <summary>
        /// Also the base for the header and recent-command colors derived in
        /// OperateWizardAppearancePalette.
        /// </summary>
        public System.Windows.Media.SolidColorBrush Accent { get; }
        public System.Windows.Media.SolidColorBrush GroupBackground { get; }
        public System.Windows.Media.SolidColorBrush GroupExpandedBackground { get; }
        public System.Windows.Media.SolidColorBrush GroupHoverBackground { get; }
        public System.Windows.Media.SolidColorBrush ControlHoverBackground { get; }
        public System.Windows.Media.SolidColorBrush ControlPressedBackground { get; }
        public System.Windows.Media.SolidColorBrush ItemHoverBackground { get; }
        /// <summary>
        /// The preferred header title color there when the title color follows the theme.
        /// </summary>
        public System.Windows.Media.SolidColorBrush ItemHoverForeground { get; }
        public System.Windows.Media.SolidColorBrush ItemSelectedBackground { get; }
        public System.Windows.Media.SolidColorBrush ItemSelectedForeground { get; }
        public System.Windows.Media.SolidColorBrush DangerHoverBackground { get; }
        public System.Windows.Media.SolidColorBrush DangerHoverForeground { get; }

        /// <summary>作用：提供默认强调色编号供设置解析和恢复默认复用。</summary>
        public static int DefaultAccentSchemeValue => OperateWizardAccentSchemes.Default.Value;

        /// <summary>作用：按亮暗模式和强调色编号解析配色。</summary>
        public static OperateWizardThemePalette Create(bool isDarkTheme, int accentSchemeValue)
        {
            // Resolve's out value is not used here; whatever scheme it returns is used as is.
            var scheme = OperateWizardAccentSchemes.Resolve(accentSchemeValue, out _);
            // The scheme supplies separate accent colors for light and dark mode.
            return Create(isDarkTheme, scheme.GetPalette(isDarkTheme));
        }

        /// <summary>
        /// The mode picks the neutral set. Create and the Light and Dark properties pass the accent
        /// palette for that same mode.
        /// </summary>
        private static OperateWizardThemePalette Create(bool isDarkTheme, OperateWizardAccentPalette accentPalette) =>
            isDarkTheme ? CreateDark(accentPalette) : CreateLight(accentPalette);

        /// <summary>
        /// Light neutrals; only the accent and item-state arguments come from the scheme.
        /// </summary>
        private static OperateWizardThemePalette CreateLight(OperateWizardAccentPalette accentPalette)
        {
            return new OperateWizardThemePalette(
                Color.FromRgb(247, 248, 250),
                Color.FromRgb(255, 255, 255),
                Color.FromRgb(208, 215, 222),
                Color.FromRgb(36, 41, 47),
                Color.FromRgb(87, 96, 106),
                Color.FromRgb(22, 27, 34),
                accentPalette.Accent,
                Color.FromRgb(240, 243, 246),
                Color.FromRgb(230, 235, 240),
                Color.FromRgb(221, 228, 234),
                Color.FromRgb(241, 243, 245),
                Color.FromRgb(230, 233, 237),
                accentPalette.ItemHoverBackground,
                accentPalette.ItemHoverForeground,
                accentPalette.ItemSelectedBackground,
                accentPalette.ItemSelectedForeground,
                Color.FromRgb(255, 235, 238),
                Color.FromRgb(180, 35, 24));
        }

        /// <summary>
        /// Dark neutrals, passed in the same argument order as CreateLight.
        /// </summary>
        private static OperateWizardThemePalette CreateDark(OperateWizardAccentPalette accentPalette)
        {
            return new OperateWizardThemePalette(
                Color.FromRgb(31, 35, 40),
                Color.FromRgb(38, 43, 49),
                Color.FromRgb(68, 76, 86),
                Color.FromRgb(230, 237, 243),
                Color.FromRgb(170, 180, 192),
                Color.FromRgb(240, 246, 252),
                accentPalette.Accent,
                Color.FromRgb(36, 41, 47),
                Color.FromRgb(45, 51, 59),
                Color.FromRgb(55, 62, 71),
                Color.FromRgb(52, 58, 66),
                Color.FromRgb(61, 68, 77),
                accentPalette.ItemHoverBackground,
                accentPalette.ItemHoverForeground,
                accentPalette.ItemSelectedBackground,
                accentPalette.ItemSelectedForeground,
                Color.FromRgb(74, 37, 40),
                Color.FromRgb(255, 155, 155));
        }

        /// <summary>
        /// Frozen so a brush can be shared and is never changed after creation.
        /// </summary>
        private static SolidColorBrush CreateBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>作用：使用默认强调色的亮色配色。</summary>
        public static OperateWizardThemePalette Light { get; } = Create(false, OperateWizardAccentSchemes.Default.LightPalette);

        /// <summary>作用：使用默认强调色的暗色配色。</summary>
        public static OperateWizardThemePalette Dark { get; } = Create(true, OperateWizardAccentSchemes.Default.DarkPalette);
    }
}
