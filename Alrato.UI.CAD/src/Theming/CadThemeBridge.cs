using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;

using Alrato.UI.Wpf.Theming;

namespace Alrato.UI.CAD.Theming;

public static class CadThemeBridge
{
    private const string ColorThemeVariable = "COLORTHEME";
    private const int DarkThemeValue = 0;
    private const int LightThemeValue = 1;

    /// <summary>
    /// Per-channel midpoint for the system-colour fallback: a background is treated as light when
    /// the sum of its three colour channels is at least three times this value. It governs only
    /// the system-colour fallback path, never the primary COLORTHEME variable read.
    /// </summary>
    private const int MidChannelValue = 128;

    /// <summary>Reads COLORTHEME, falling back to a bounded system-colour heuristic.</summary>
    public static ThemeVariant ReadCurrentVariant()
    {
        try
        {
            var raw = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(ColorThemeVariable);
            if (raw is not null)
            {
                // A non-numeric value throws here and reaches the catch below. Numbers other than
                // 0 and 1 also fall through to the system-colour check.
                var value = Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                if (value == DarkThemeValue) return ThemeVariant.Dark;
                if (value == LightThemeValue) return ThemeVariant.Light;
            }

            Debug.WriteLine("[Alrato.UI.CAD] COLORTHEME unavailable, using system window color.");
        }
        catch (System.Exception ex)
        {
            Debug.WriteLine($"[Alrato.UI.CAD] COLORTHEME read failed, using system window color: {ex.Message}");
        }

        var c = SystemColors.WindowColor;
        // The channel sum is compared with 384. For example, a white window (765) gives Light and
        // a (30,30,30) window (90) gives Dark.
        return c.R + c.G + c.B < MidChannelValue * 3 ? ThemeVariant.Dark : ThemeVariant.Light;
    }
}
