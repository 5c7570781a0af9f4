/*
 * Holds process-wide theme settings as static properties that start at the kit's own defaults and
 * change only through Initialize, which overwrites all five in one call.
 */
using System;

namespace SoldaTor.CAD.Kit.Utils
{
	public static class CadThemeConfig
	{
		public const string KitDefaultThemeResourceUri = "pack://application:,,,/SoldaTor.CAD.Kit;component/Themes/Generic.xaml";

		public static string ThemeResourceUri { get; private set; } = "pack://application:,,,/SoldaTor.CAD.Kit;component/Themes/Generic.xaml";

		public static bool AllowDarkTheme { get; private set; } = false;

		public static string LightThemeName { get; private set; } = "Windows11Light";

		public static string DarkThemeName { get; private set; } = "Windows11Dark";

		public static Func<bool> CurrentThemeIsDark { get; private set; } = () => false;

		/// <summary>
		/// True only after Initialize receives a non-blank URI that differs, by exact ordinal
		/// comparison, from the kit default.
		/// </summary>
		public static bool HasProductExtension => !string.Equals(ThemeResourceUri, KitDefaultThemeResourceUri, StringComparison.Ordinal);

		public static void Initialize(
			string themeResourceUri,
			Func<bool> currentThemeIsDark,
			bool allowDarkTheme = false,
			string lightThemeName = "Windows11Light",
			string darkThemeName = "Windows11Dark")
		{
			// A null, empty or whitespace URI falls back to the kit default, so
			// HasProductExtension stays false.
			ThemeResourceUri = string.IsNullOrWhiteSpace(themeResourceUri)
				? KitDefaultThemeResourceUri
				: themeResourceUri;
			CurrentThemeIsDark = currentThemeIsDark;
			AllowDarkTheme = allowDarkTheme;
			LightThemeName = lightThemeName;
			DarkThemeName = darkThemeName;
		}
	}
}
