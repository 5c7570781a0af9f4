// Stand-in for the AutoCAD .NET API (not the real library), namespaces Autodesk.AutoCAD.ApplicationServices and
// Autodesk.AutoCAD.ApplicationServices.Core: the application object with its documents, system variables, events and
// windows. There is no screen: a WPF window handed to it is not shown (WPF does not run here); the stand-in says so
// on the command line and returns as if the window had been closed.
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static Windows.Window MainWindow { get; } = new Windows.Window("Application");

        public static event EventHandler Idle;
        public static event EventHandler QuitWillStart;

        /// <summary>Raised by the host when it waits for the next command (stand-in only).</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        /// <summary>Raised by the host before it ends (stand-in only).</summary>
        public static void RaiseQuitWillStart() => QuitWillStart?.Invoke(null, EventArgs.Empty);

        public static object GetSystemVariable(string name) => SystemVariables.Get(name);

        public static void SetSystemVariable(string name, object value) => SystemVariables.Set(name, value);

        public static void ShowAlertDialog(string message) => CommandLine.Current.WriteLine("[alert] " + message);

        public static bool? ShowModalWindow(System.Windows.Window formToShow) => NotShown(formToShow, "modal");
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow) => NotShown(formToShow, "modal");
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition) => NotShown(formToShow, "modal");
        public static bool? ShowModalWindow(System.Windows.Window owner, System.Windows.Window formToShow) => NotShown(formToShow, "modal");
        public static void ShowModelessWindow(System.Windows.Window formToShow) => NotShown(formToShow, "modeless");
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window formToShow) => NotShown(formToShow, "modeless");
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition) => NotShown(formToShow, "modeless");

        static bool? NotShown(System.Windows.Window window, string kind)
        {
            CommandLine.Current.WriteLine("[stand-in] " + kind + " window " + (window?.GetType().FullName ?? "(none)") +
                " is not shown: WPF does not run here.");
            return false;
        }
    }

    /// <summary>The host's system variables: header values of the current drawing and session values.</summary>
    internal static class SystemVariables
    {
        static readonly Dictionary<string, object> Session = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["ACADPREFIX"] = AppDomain.CurrentDomain.BaseDirectory,
            ["CANNOSCALE"] = "1:1",
            ["COLORTHEME"] = (short)0,
            ["CPROFILE"] = "<<Unnamed Profile>>",
            ["CVPORT"] = (short)2,
            ["HPGAPTOL"] = 0.0,
            ["MENUBAR"] = (short)0,
            ["PICKFIRST"] = (short)1,
        };

        static Database Db => Application.DocumentManager.MdiActiveDocument?.Database ?? HostApplicationServices.WorkingDatabase;

        internal static object Get(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            var db = Db;
            switch (name.ToUpperInvariant())
            {
                case "CMDACTIVE":
                    return (short)(Application.DocumentManager.MdiActiveDocument?.CommandInProgress.Length > 0 ? 1 : 0);
                case "DBMOD":
                    return (short)(Application.DocumentManager.MdiActiveDocument?.Modified == true ? 1 : 0);
                case "TILEMODE":
                    if (db != null) return (short)(db.TileMode ? 1 : 0);
                    break;
                case "CLAYER":
                    if (db != null) return NameOf(db, db.Clayer);
                    break;
                case "DWGNAME":
                    return Application.DocumentManager.MdiActiveDocument?.Name ?? "";
            }
            if (Session.TryGetValue(name, out var value)) return value;
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown system variable " + name + ".");
        }

        internal static void Set(string name, object value)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            var db = Db;
            switch (name.ToUpperInvariant())
            {
                case "CMDACTIVE":
                case "DBMOD":
                case "DWGNAME":
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, name + " is read-only.");
                case "TILEMODE":
                    if (db == null) break;
                    db.TileMode = Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
                    return;
                case "CLAYER":
                    if (db == null) break;
                    var layers = (LayerTable)db.TransactionManager.GetObject(db.LayerTableId, OpenMode.ForRead);
                    var layerName = Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (!layers.Has(layerName)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "No layer " + layerName + ".");
                    db.Clayer = layers[layerName];
                    return;
            }
            if (!Session.TryGetValue(name, out var old)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown system variable " + name + ".");
            // A value keeps the type the variable has (a number set as int stays a short, as the host does).
            Session[name] = old == null || value == null || old.GetType() == value.GetType() ? value
                : Convert.ChangeType(value, old.GetType(), CultureInfo.InvariantCulture);
        }

        static string NameOf(Database db, ObjectId id)
        {
            var record = db.TransactionManager.GetObject(id, OpenMode.ForRead) as SymbolTableRecord;
            return record?.Name ?? "";
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The application object as the document-level assembly names it: the same state as the core one.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static Windows.Window MainWindow => Core.Application.MainWindow;
        public static Windows.StatusBar StatusBar { get; } = new Windows.StatusBar();
        public static Version Version { get; } = new Version(25, 0);

        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => Core.Application.ShowModalWindow(formToShow);
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow) => Core.Application.ShowModalWindow(owner, formToShow);
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition) =>
            Core.Application.ShowModalWindow(owner, formToShow, persistSizeAndPosition);
        public static void ShowModelessWindow(System.Windows.Window formToShow) => Core.Application.ShowModelessWindow(formToShow);
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition) =>
            Core.Application.ShowModelessWindow(owner, formToShow, persistSizeAndPosition);
    }
}
