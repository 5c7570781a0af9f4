using System;
using System.Windows;
using System.Windows.Interop;
using Alrato.UI.Wpf.Theming;

namespace Alrato.UI.Wpf.Toolkit
{
    /// <summary>集合编辑窗口的宿主设置：所有者窗口与主题。</summary>
    internal static class CollectionDialogHost
    {
        /// <summary>
        /// The WPF owner wins; otherwise the native handle owns the window. The window is centred
        /// on its owner, kept out of the taskbar and given the owner's theme.
        /// </summary>
        internal static void Initialize(Window window, Window? owner, IntPtr ownerHandle)
        {
            if (owner != null)
                window.Owner = owner;
            else if (ownerHandle != IntPtr.Zero)
                new WindowInteropHelper(window).Owner = ownerHandle;
            window.WindowStartupLocation = owner != null || ownerHandle != IntPtr.Zero
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;
            window.ShowInTaskbar = false;
            window.Resources.MergedDictionaries.Add(ThemeResources.LoadGeneric());
            ApplyTheme(window, owner);
        }

        /// <summary>
        /// Gives the dialog the theme variant found from the source element
        /// ("Alrato.UI.Theme.Variant"); without one the light theme is used.
        /// </summary>
        internal static void ApplyTheme(Window dialog, FrameworkElement? source)
        {
            var variant = string.Equals(source?.TryFindResource("Alrato.UI.Theme.Variant") as string, "Dark",
                StringComparison.OrdinalIgnoreCase)
                ? ThemeVariant.Dark
                : ThemeVariant.Light;
            new ThemeService().Apply(dialog, variant);
        }
    }
}
