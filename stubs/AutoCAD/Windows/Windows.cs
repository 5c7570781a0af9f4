// Stand-in for the AutoCAD .NET API (not the real library), namespaces Autodesk.AutoCAD.Windows and
// Autodesk.Windows: the host's windows, palette sets, status bar panes and its colour and lineweight dialogs.
// There is no screen: palettes keep their settings and raise their state events but show nothing (WPF does not
// run here), and a dialog says on the command line that it is not shown and returns Cancel.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>A host window (the application's or a document's); it has no real handle here.</summary>
    public class Window
    {
        internal Window(string text) { Text = text; }

        public IntPtr Handle => IntPtr.Zero;
        public string Text { get; set; }
        public bool Visible { get; set; } = true;

        /// <summary>Nothing to focus: reports success.</summary>
        public bool Focus() => true;
    }

    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 0x1000,
        Right = 0x2000,
        Top = 0x4000,
        Bottom = 0x8000,
    }

    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 0x2,
        ShowAutoHideButton = 0x4,
        ShowCloseButton = 0x8,
        NameEditable = 0x10,
        Snappable = 0x20,
        ShowTabForSingle = 0x40,
        UsePaletteNameAsTitleForSingle = 0x80,
        NoTitleBar = 0x8000,
    }

    public enum StateEventIndex
    {
        Show = 0,
        Hide = 1,
        ThemeChange = 2,
    }

    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public class PaletteSetStateEventArgs : EventArgs
    {
        public PaletteSetStateEventArgs(StateEventIndex newState) { NewState = newState; }
        public StateEventIndex NewState { get; }
    }

    public class Palette
    {
        internal Palette(PaletteSet paletteSet, string name)
        {
            PaletteSet = paletteSet;
            Name = name;
        }

        public PaletteSet PaletteSet { get; }
        public string Name { get; set; }
    }

    /// <summary>A dockable set of palettes. It keeps its settings and raises StateChanged when made visible or
    /// hidden; its WPF content is not shown.</summary>
    public class PaletteSet : Window, IEnumerable
    {
        readonly List<Palette> _palettes = new List<Palette>();
        bool _visible;

        public PaletteSet(string name) : this(name, Guid.NewGuid()) { }

        public PaletteSet(string name, Guid toolId) : base(name)
        {
            Name = name;
            Id = toolId;
        }

        public string Name { get; set; }
        public Guid Id { get; }
        public int Count => _palettes.Count;
        public Palette this[int index] => _palettes[index];
        public DockSides Dock { get; set; }
        public DockSides DockEnabled { get; set; } = DockSides.Left | DockSides.Right | DockSides.Top | DockSides.Bottom;
        public bool KeepFocus { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Size Size { get; set; }
        public PaletteSetStyles Style { get; set; }

        public event PaletteSetStateEventHandler StateChanged;

        public new bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                if (value) CommandLine.Current.WriteLine("[stand-in] palette set \"" + Name + "\" is not shown: WPF does not run here.");
                StateChanged?.Invoke(this, new PaletteSetStateEventArgs(value ? StateEventIndex.Show : StateEventIndex.Hide));
            }
        }

        public Palette AddVisual(string name, System.Windows.Media.Visual control)
        {
            var palette = new Palette(this, name);
            _palettes.Add(palette);
            return palette;
        }

        public Palette AddVisual(string name, System.Windows.Media.Visual control, bool bResizeContentToPaletteSize) => AddVisual(name, control);

        public void Activate(int index)
        {
            if (index < 0 || index >= _palettes.Count) throw new ArgumentOutOfRangeException(nameof(index));
        }

        public IEnumerator GetEnumerator() => _palettes.GetEnumerator();
    }

    /// <summary>The host's colour dialog: not shown here, so it keeps its colour and returns Cancel.</summary>
    public class ColorDialog
    {
        [Flags]
        public enum ColorTabs
        {
            ColorIndex = 1,
            TrueColor = 2,
            ColorBook = 4,
            /// <summary>The colour index tab under the name some callers use.</summary>
            ACITab = ColorIndex,
        }

        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByLayer, 256);
        public bool IncludeByBlockByLayer { get; set; }
        internal ColorTabs Tabs { get; private set; } = ColorTabs.ColorIndex | ColorTabs.TrueColor | ColorTabs.ColorBook;

        public void SetDialogTabs(ColorTabs value) => Tabs = value;

        public System.Windows.Forms.DialogResult ShowDialog()
        {
            CommandLine.Current.WriteLine("[stand-in] colour dialog is not shown: no screen here.");
            return System.Windows.Forms.DialogResult.Cancel;
        }
    }

    /// <summary>The host's lineweight dialog: not shown here, so it keeps its lineweight and returns Cancel.</summary>
    public class LineWeightDialog
    {
        public DatabaseServices.LineWeight LineWeight { get; set; } = DatabaseServices.LineWeight.ByLayer;
        public bool IncludeByBlockByLayer { get; set; }

        public System.Windows.Forms.DialogResult ShowDialog()
        {
            CommandLine.Current.WriteLine("[stand-in] lineweight dialog is not shown: no screen here.");
            return System.Windows.Forms.DialogResult.Cancel;
        }
    }

    [Flags]
    public enum PaneStyles
    {
        Normal = 1,
        PopUp = 2,
        NoBorders = 4,
        PopOut = 8,
        Command = 16,
        Stretch = 32,
    }

    public delegate void StatusBarMouseDownEventHandler(object sender, StatusBarMouseDownEventArgs e);

    public class StatusBarMouseDownEventArgs : EventArgs
    {
        public StatusBarMouseDownEventArgs(System.Windows.Forms.MouseButtons button, int x, int y, bool doubleClick)
        {
            Button = button;
            X = x;
            Y = y;
            DoubleClick = doubleClick;
        }

        public System.Windows.Forms.MouseButtons Button { get; }
        public int X { get; }
        public int Y { get; }
        public bool DoubleClick { get; }
    }

    public class StatusBarItem
    {
        public string Text { get; set; } = "";
        public string ToolTipText { get; set; } = "";
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;

        public event StatusBarMouseDownEventHandler MouseDown;
    }

    public class Pane : StatusBarItem
    {
        public PaneStyles Style { get; set; } = PaneStyles.Normal;
        public int MinimumWidth { get; set; }
    }

    public class PaneCollection : IEnumerable
    {
        readonly List<Pane> _panes = new List<Pane>();

        internal PaneCollection() { }

        public int Count => _panes.Count;
        public Pane this[int index] => _panes[index];
        public int Add(Pane value) { _panes.Add(value); return _panes.Count - 1; }
        public void Insert(int index, Pane value) => _panes.Insert(index, value);
        public void Remove(Pane value) => _panes.Remove(value);
        public void RemoveAt(int index) => _panes.RemoveAt(index);
        public void Clear() => _panes.Clear();
        public bool Contains(Pane value) => _panes.Contains(value);
        public IEnumerator GetEnumerator() => _panes.GetEnumerator();
    }

    public class StatusBar
    {
        internal StatusBar() { }
        public PaneCollection Panes { get; } = new PaneCollection();
        public void Update() { }
    }
}

namespace Autodesk.Windows
{
    public enum RibbonItemSize
    {
        Standard = 0,
        Large = 1,
    }
}
