using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SoldaTor.CAD.Kit.Utils
{
    /// <summary>
    /// The kit's windows inside AutoCAD: the kit theme, AutoCAD's main window as owner, one open
    /// window per type, and closing with the drawing they were opened for.
    /// </summary>
    public static class AcadSubWindowUtils
    {
        private static readonly List<Window> OpenWindows = new List<Window>();

        /// <summary>Merges the kit theme (CadThemeConfig.ThemeResourceUri) into the element's resources, once.</summary>
        public static void SetTheme(FrameworkElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            var source = new Uri(CadThemeConfig.ThemeResourceUri, UriKind.Absolute);
            if (element.Resources.MergedDictionaries.Any(d => d.Source == source))
                return;
            element.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = source });
        }

        /// <summary>Makes AutoCAD's main window the owner and tracks the window until it closes.</summary>
        public static TWindow OwnByAcad<TWindow>(TWindow window) where TWindow : Window
        {
            if (window == null) throw new ArgumentNullException(nameof(window));
            new WindowInteropHelper(window).Owner = AcApp.MainWindow.Handle;
            lock (OpenWindows)
            {
                if (!OpenWindows.Contains(window))
                    OpenWindows.Add(window);
            }
            window.Closed += (_, _) =>
            {
                lock (OpenWindows)
                {
                    OpenWindows.Remove(window);
                }
            };
            return window;
        }

        public static bool IsSingletonWindowOpen<TWindow>() where TWindow : Window => GetSingletonWindow<TWindow>() != null;

        public static TWindow GetSingletonWindow<TWindow>() where TWindow : Window
        {
            lock (OpenWindows)
            {
                return OpenWindows.OfType<TWindow>().FirstOrDefault();
            }
        }

        /// <summary>Closes the window when the drawing active now is closed.</summary>
        public static void WithDocumentLifecycle(Window window)
        {
            var document = AcApp.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            DocumentCollectionEventHandler onClose = null;
            onClose = (_, e) =>
            {
                if (e.Document != document) return;
                AcApp.DocumentManager.DocumentToBeDestroyed -= onClose;
                window.Close();
            };
            AcApp.DocumentManager.DocumentToBeDestroyed += onClose;
            window.Closed += (_, _) => AcApp.DocumentManager.DocumentToBeDestroyed -= onClose;
        }
    }
}
