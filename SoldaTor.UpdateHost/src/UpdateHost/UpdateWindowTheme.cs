/*
 * Fills a WPF resource dictionary with ten "Update.*" brushes. When Windows high contrast is on,
 * it uses system brushes; otherwise it uses a fixed light or dark RGB palette. UseDarkTheme reads
 * the per-user Windows apps theme setting and returns a flag that Apply can take as its dark
 * argument.
 */
using System;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace SoldaTor.UpdateHost
{
    // Light/dark palette for the update host.
    internal static class UpdateWindowTheme
    {
        public static void Apply(ResourceDictionary resources, bool dark)
        {
            // High contrast overrides the dark flag, and the custom palette is skipped entirely.
            if (SystemParameters.HighContrast)
            {
                resources["Update.Surface"] = SystemColors.WindowBrush;
                resources["Update.Panel"] = SystemColors.WindowBrush;
                resources["Update.Border"] = SystemColors.WindowTextBrush;
                resources["Update.Text"] = SystemColors.WindowTextBrush;
                resources["Update.SecondaryText"] = SystemColors.WindowTextBrush;
                resources["Update.Accent"] = SystemColors.HighlightBrush;
                resources["Update.OnAccent"] = SystemColors.HighlightTextBrush;
                resources["Update.Success"] = SystemColors.WindowTextBrush;
                resources["Update.Warning"] = SystemColors.WindowTextBrush;
                resources["Update.Error"] = SystemColors.WindowTextBrush;
                return;
            }

            Set("Surface", 0xFFFFFF, 0x1E2229);
            Set("Panel", 0xF3F6FA, 0x272D36);
            Set("Border", 0xDBE2E9, 0x505965);
            Set("Text", 0x17242F, 0xE8EDF4);
            Set("SecondaryText", 0x526575, 0xADB9C8);
            Set("Accent", 0x006BBD, 0x60CDFF);
            Set("OnAccent", 0xFFFFFF, 0x0A2232);
            Set("Success", 0x176547, 0x8ADEB5);
            Set("Warning", 0x8A4A08, 0xFFCE93);
            Set("Error", 0x9F302B, 0xFFADA5);

            void Set(string key, int lightRgb, int darkRgb)
            {
                // The packed 0xRRGGBB value is split by shifting, and each byte cast keeps only
                // the low eight bits: 0x006BBD gives R 0x00, G 0x6B, B 0xBD, with opaque alpha.
                int rgb = dark ? darkRgb : lightRgb;
                var brush = new SolidColorBrush(Color.FromRgb(
                    (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
                // A frozen brush is immutable and can be used from any thread.
                brush.Freeze();
                resources["Update." + key] = brush;
            }
        }

        public static bool UseDarkTheme()
        {
            try
            {
                object? value = Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1);
                // A missing key yields null and a missing value yields the default 1, so only a
                // stored 0 selects dark.
                return value is int lightTheme && lightTheme == 0;
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or SecurityException)
            {
                // Failing to read the registry falls back to the light palette.
                return false;
            }
        }
    }
}
