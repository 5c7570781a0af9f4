/*
 * Declares the contracts through which the runtime drives its dialog and tool windows, plus a
 * WindowType enum. Apart from ILayOut and ITabButton, every interface here extends IWindow, either
 * directly or through another interface, so each window also gets visibility and UI-thread
 * invocation. Most expose plain get/set properties, often a CurrentAction string, that carry state
 * between a command and its window. ITableWindow builds on ITextEditWindow, and IDoorWindowTable
 * builds on IDoorWindCodeInsert, so those windows inherit their base's members.
 */
namespace AlbeDor.Runtime.Enum
{
/// <summary>
/// Members take implicit values 0 to 5 in declaration order, so inserting one in the middle shifts
/// every later value wherever it is stored or compared as an int.
/// </summary>
public enum WindowType
{
    Drawing,
    Layout,
    Model3d,
    Block,
    Com2d,
    Com3d
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IAttributeDefinition : IWindow
{
    AlbeDor.Core.Elements.LcAttributeDefinition AttributeDefinition { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
/// <summary>
/// One batch run is described by GetInputPath, GetOutPath and GetMode read together; SetVisible is
/// a separate call that shows or hides the window.
/// </summary>
public interface IBatchImportExport : IWindow
{
    void SetVisible(bool visible);

    /// <summary>
    /// Each name gives the source format, then the target format.
    /// </summary>
    public enum BatchMode
    {
            /// <summary>
            /// Implicit values run 0 to 3 in this order; dwg_dwg and lcad_lcad keep the same format
            /// on both sides.
            /// </summary>
            dwg_lcad,
            lcad_dwg,
            dwg_dwg,
            lcad_lcad
    }

    string GetInputPath();
    string GetOutPath();
    BatchMode GetMode();
   
}
}

namespace AlbeDor.Runtime.Interface
{
    public interface IBlockAttributeDefinition : IWindow
    {
        List<AlbeDor.Core.Elements.LcAttributeDefinition> BlockAttributeDefinitions { get; set; }
    }
}

namespace AlbeDor.Runtime.Interface
{
public interface IBuildingWindow : IWindow
{
    string CurrentAction { get; set; }

    AlbeDor.Core.LcBuilding lcBuilding { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IConnecterWindow : IWindow
{
    AlbeDor.Core.Elements.ConnecterType ConnecterType { get; set; }
    string ConSystemName { get; set; }
    double ConBottom { get; set; }
    double ConRadius { get; set; }
    double ConWidth { get; set; }
    double ConHeight { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IDimElevationWindow : IWindow
{
    string CurrentAction { get; set; }
    /// <summary>
    /// Both keys and values are strings, so any numeric elevation setting must be parsed by whoever
    /// reads it.
    /// </summary>
    Dictionary<string, string> DicElevationConfig { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IDimStyleWindow : IWindow
{
    string CurrentAction { get; set; }
}
}


namespace AlbeDor.Runtime.Interface
{
public interface IDoorWindCodeInsert : IWindow
{
    AlbeDor.Core.LcBuilding Building { get; set; }
    AlbeDor.Core.Elements.DoorWindowCodeCollection InsertDoorWindowCodes { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
/// <summary>
/// IWindow already comes through IDoorWindCodeInsert, so naming it again adds no members;
/// implementers still supply Building and InsertDoorWindowCodes.
/// </summary>
public interface IDoorWindowTable : IDoorWindCodeInsert, IWindow
{
    /// <summary>
    /// A list of string lists, so inner lists may differ in length; nothing here requires equal
    /// lengths.
    /// </summary>
    List<List<string>> LevelLists { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IFindWindow : IWindow
{
    string CurrentAction { get; set; }

    string CurrentFindText { get; set; }

    string CurrentReplaceText { get; set; }

    /// <summary>
    /// The element list is a settable reference, so the window and its caller share one list unless
    /// a copy is assigned.
    /// </summary>
    List<AlbeDor.Core.LcElement> InputerElements { get; set; }

    int FindLocationIndex { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IHatchSetup : IWindow
{
    void SetVisible(bool visible);
    Core.Elements.HatchPattern GetHatch();

    string CurrentAction { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
    public interface ILayOut
    {
        /// <summary>
        /// model defaults to null, so callers may pass only the runtime.
        /// </summary>
        void OpenDrawWindow(DocumentRuntime runtime,string model = null );
    }
}

namespace AlbeDor.Runtime.Interface
{
public interface ILayerManageWindow : IWindow
{
    string CurrentAction { get; set; }
    void ReloadLayers(IDocumentEditor lcDocument);
    /// <summary>
    /// Read-only, so a caller can test it before calling ReloadLayers on a window that may already
    /// be disposed.
    /// </summary>
    bool IsDisposed { get; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface ILevelManagement : IWindow
{
    AlbeDor.Core.LcBuilding lcBuilding { get; set; }
    string CurrentAction { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface ILineTypeManageWindow : IWindow
{
    string CurrentAction { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IMTextEditWindow : IWindow
{
    string CurrentAction { get; set; }

    AlbeDor.Core.Text.LcTextStyle CurrentTextStyle { get; set; }

    string FontName { get; set; }

    bool Annotation { get; set; }

    double Height { get; set; }

    bool Bold { get; set; }

    bool Italic { get; set; }

    bool StrikeThrough { get; set; }

    bool UnderLined { get; set; }

    bool OverLined { get; set; }

    bool Vertical { get; set; }

    bool StackTop { get; set; }

    bool StackBottom { get; set; }

    double TrackingFactor { get; set; }

    double WidthFactor { get; set; }

    double ObliqueAngule { get; set; }

    /// <summary>
    /// Set once text editing has finished, so the caller can commit the text.
    /// </summary>
    bool IsEndEdit { get; set; }

    /// <summary>
    /// Takes integer coordinates, unlike the double-valued text settings above.
    /// </summary>
    void SetStartPosition(int x, int y);

    void SelectChanged();
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IMatchprop : IWindow
{
    AlbeDor.Core.MatchpropSet matchpropSet { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IPrinterProgress : IWindow
{
    void Start();
    /// <summary>
    /// i is the item now being handled and task the total count.
    /// </summary>
    void Report(int i, int task);
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IPrinterSetup : IWindow
{
    void SetVisible(bool visible);
    System.Drawing.Pen GetStyledPen(System.Drawing.Pen p);
    /// <summary>
    /// The print area uses float coordinates through System.Drawing's RectangleF.
    /// </summary>
    void SetPrintWindow(System.Drawing.RectangleF w);
    /// <summary>
    /// index selects a saved settings slot; FetchSettingsNum gives how many exist.
    /// </summary>
    int FetchSettings(int index);
    /// <summary>
    /// Valid indexes for FetchSettings follow from this count; nothing here checks the range.
    /// </summary>
    int FetchSettingsNum();
    string CurrentAction { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IQuickSelectWindow : IWindow
{
    string CurrentAction { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface ISnapSettingFrom : IWindow
{
    string CurrentSnapSetting { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
/// <summary>
/// Tells the startup window what to open after launch; OpenFilePath goes with the file modes.
/// </summary>
public enum StartModeEnum
{
     RunOnly,
     RunAndOpenFile,
     RunAndOpenFileByJson,
     RunAndOpenEmptyFile,
     RunAndOpenProject,
     RunAndOpenProjectAndFile,
     /// <summary>Start from a template: a new drawing.</summary>
     OpenTemplate
}

public interface IStartupWindow : IWindow
{
    StartModeEnum StartMode { get; set; }
    string OpenFilePath { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IStyleWindow : IWindow
{
    string CurrentAction { get; set; }

}
}

namespace AlbeDor.Runtime.Interface
{
public interface ITabButton
{
    void ResetButton(TabButton button);
}
}

namespace AlbeDor.Runtime.Interface
{
/// <summary>
/// Inherits TextString and SetLocation from ITextEditWindow, so a table window can be used wherever
/// a text edit window is expected.
/// </summary>
public interface ITableWindow : ITextEditWindow
{
    /// <summary>
    /// Row and column counts are plain ints; nothing here keeps them positive.
    /// </summary>
    int RowNum { get; set; }
    int ColNum { get; set; }
    /// <summary>
    /// Row height and column width are doubles, separate from the integer counts above.
    /// </summary>
    double RowHeight { get; set; }
    double ColWidth { get; set; }
}
}

namespace AlbeDor.Runtime.Interface
{
public interface ITextEditWindow : IWindow
{
    string TextString { get; set; }
    void SetLocation(int x, int y);
}
}

namespace AlbeDor.Runtime.Interface
{
public interface IXrefConfig : IWindow
{
    string CurrentAction { get; set; }
    /// <summary>
    /// When true, the reference insertion point is picked on screen.
    /// </summary>
    bool NeedSelectOnScreen { get; set; } 
    /// <summary>
    /// NeedSelectOnScreen and XrefFileInfo together describe one reference; Append and ShowConfig
    /// are separate calls that act on the window.
    /// </summary>
    XrefFileInfo XrefFileInfo { get; set; }

    void Append();

    void ShowConfig();
}
}

namespace AlbeDor.Runtime.Interface
{
/// <summary>Windows the drawing commands open by name and only show, close or show as dialogs.</summary>
public interface IAxisAddLabelWindow : IWindow { }
public interface IAxisDelLabelWindow : IWindow { }
public interface IComponentProperty : IWindow { }
public interface IFrameManagement : IWindow { }
public interface IMaterialConfiguration : IWindow { }
public interface IMaterialForm : IWindow { }
public interface IMaterialInfo2d : IWindow { }
public interface IPreferencesWindow : IWindow { }
public interface ISettingMaterialLayer : IWindow { }
}
