/*
 * Holds the one toolbox palette for the session. It is created on the first Show and torn down
 * when CAD starts quitting or when showing fails. Toggle hides a visible palette and otherwise
 * shows it, creating a new one after a teardown.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Alrato.CAD.Kit.Navigation.Toolbox.Interaction
{
    public static class ToolboxNavigation
    {
        private static ToolboxPalette? _palette;

        public static void Show()
        {
            var created = _palette is null;
            _palette ??= new ToolboxPalette();
            try
            {
                // The quit handler is attached only for a newly created palette, so each instance
                // subscribes once.
                if (created) Application.QuitWillStart += OnQuit;
                _palette.Show();
            }
            catch
            {
                Close();
                throw;
            }
        }

        public static void Toggle()
        {
            var palette = _palette;
            if (palette?.IsVisible == true) palette.Hide();
            else Show();
        }

        private static void OnQuit(object? sender, EventArgs args) => Close();

        private static void Close()
        {
            var palette = _palette;
            if (palette is null) return;
            // The field is cleared first, so a later Show builds a new palette. Each teardown step
            // runs through Cleanup, so the dispose still runs if unsubscribing throws.
            _palette = null;
            ToolboxPalette.Cleanup(() => Application.QuitWillStart -= OnQuit, "navigation.quit");
            ToolboxPalette.Cleanup(palette.Dispose, "navigation.palette");
        }
    }
}
