/*
 * Collects the UI contracts of the runtime: windows built on IWindow, controls for 3D model
 * editing, view cubes, viewports, popups, tabs, tables and property panels, and IUISystem, which
 * creates and shows windows, dialogs, toasts, file dialogs and clipboard data. Several dialog
 * interfaces pair a setup call such as InitDoc or LoadParams with events such as OnIni, OK or
 * Confirm that carry results back. Modal results are reported through LcDialogResult, and the
 * enums and delegates at the end are the shared value types of these signatures.
 */
using AlbeDor.Core.Elements;
using AlbeDor.Core;
using AlbeDor.MathLib;
using ThreeJs4Net;
using EventHandler = System.EventHandler;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// Exposes one selected MaterialInfo next to the full list; IUISystem.ShowMaterial3dConfigForm
    /// takes an int type that defaults to 0, the same type SetShowType takes.
    /// </summary>
    public interface IMaterial3dConfigForm : IWindow
    {
        MaterialInfo SelMat { get; }
        void LoadJson();
        List<MaterialInfo> AllMaterialInfos {  get; }
        void SetShowType(int typpe);
    }

    public interface IMetroStationAssocia
    {
        /// <summary>
        /// name and hostName default to null, so only the component instance is required.
        /// </summary>
        void AddLcComponent(IComponentInstance comIns,string name=null, string hostName = null);
    }

    /// <summary>
    /// Adds to the 3D editor control an event for hidden elements and one for filtered elements,
    /// each carrying an element list, a parameterless event for showing all elements, and access to
    /// its IModelCubeControl.
    /// </summary>
    public interface IModel3DEditControl : IDocument3dEditorControl
    {
        event Action<List<LcElement>> OnElementHideChanged;
        event Action<List<LcElement>> OnElementFilterChanged;
        event Action OnShowAllElesChanged;
        IModelCubeControl ModelCubeControl { get; }
    }

    /// <summary>
    /// Is itself an IGLControl yet also holds a Host control, and keeps the WebGLRenderer that Init
    /// receives as SharedRender.
    /// </summary>
    public interface IModelCubeControl : IGLControl
    {
        IGLControl Host { get; set; }
        int? AnchorRight { get; set; }
        void Home();
        Vector2 ViewPortOffset { get; set; }
        WebGLRenderer SharedRender { get; set; }
        void Init(WebGLRenderer sharedRender);
        void Destory();
        void HandleSizeChanged(Bounds bounds);
        bool HandleMouseEvent(string eventName, MouseEventRuntime mouseEvent);
        void Render();
    }

    /// <summary>
    /// Answers yes or no per element for each editing operation; CanChangeProperty also takes the
    /// property name, so the answer can differ from one property to another.
    /// </summary>
    public interface IOperationValidator
    {
        bool CanSelect(LcElement element);
        bool CanDelete(LcElement element);
        bool CanMove(LcElement element);
        bool CanRotate(LcElement element);
        bool CanChangeProperty(LcElement element, string propName);
    }

    public interface IParamListForm : IWindow
    {
        ParameterSetDefinition SettedParamSetDef { get; set; }
    }

    public interface IParamWindow : IWindow
    {
        object SettedObject { get; set; }
    }

    /// <summary>
    /// A get and set pair for one ParameterDefinition.
    /// </summary>
    public interface IParamsData
    {
        ParameterDefinition GetParamDef();
        void SetParamDef(ParameterDefinition def);
    }

    public interface IPipeBending : IWindow
    {
        /// <summary>
        /// OK returns the chosen TurnClass; IUISystem.ShowPipeBendingWin returns this window, with
        /// pipeRadius defaulting to 0.
        /// </summary>
        event Action<TurnClass> OK;
        event Action OnIni;
        void InitDoc(bool isObstacleBend, bool onlyOneWayBend);
    }

    public interface IPlaneProjectDetailView : IWindow
    {
            /// <summary>
            /// The first four OK arguments, three doubles and an int, have the same types and order
            /// as bot, cut, top and scale in InitDoc, followed by two strings and a double.
            /// </summary>
            event Action<double, double, double, int, string, string, double> OK;
        event Action OnIni;
        void InitDoc(LcDocument lcDocument, bool global, double bot, double cut, double top, int scale);
    }

    public interface IPopupControl
    {
        void SetInfo(string info);
    }

    /// <summary>
    /// Show and SetPosition take screen coordinates as ints; IViewportControl.GetPopupObject hands
    /// these objects out by a type string.
    /// </summary>
    public interface IPopupObject
    {
        IPopupControl Control { get; }
        void Show(int scrLeft, int scrTop);
        void Hide();
        void SetPosition(int scrLeft, int scrTop);
    }
    public interface IPropertyControl
    {
        DocumentRuntime DocRt { get; set; }
        void SetCurrentDocRt(DocumentRuntime docRt);
        /// <summary>
        /// Receives the selection grouped by ElementType, with observers per element, per element
        /// type and merged across all, plus a nullable callback that takes the affected element
        /// list.
        /// </summary>
        void SelectsChanged(Dictionary<ElementType, List<LcElement>> grpEles, List<PropertyObserver> eleObservers, Dictionary<ElementType, List<PropertyObserver>> eleTypeObservers, List<PropertyObserver> mergeAll, Action<List<LcElement>>? propertyChangedAction);
    }

    public interface IPropertyObserver
    {
        List<PropertyObserver> GetPropertyObservers(ElementType eleType);
    }

    public interface IRefEditSelector : IWindow
    {
        /// <summary>
        /// Source, Target and RefLinks are LcContainerRef values, and RefMatrixes is an array of
        /// Matrix3.
        /// </summary>
        LcContainerRef Source { get; set; }
        LcContainerRef[] RefLinks { get; set; }
        LcContainerRef Target { get; set; }
        Matrix3[] RefMatrixes { get; set; }
    }

    public interface ISectionViewControl : IWindow
    {
        LcViewDef ViewDef { get;}
        LcDocument Document { get;}
        bool IsShowHandrail {  get;  set; }
        /// <summary>
        /// ViewDef and Document are read-only, so Set is how both get their values; indexNumber
        /// defaults to "-1" and viewType to the section-view label.
        /// </summary>
        void Set(LcDocument doc,LcViewDef viewDef, string indexNumber = "-1", string viewType = "剖面图");
    }

    public interface ISectionWindow : IWindow
    {
        string CurrentAction { get; set; }

        string SectionName { get; set; }

        string SectionId { get; set; }
    }

    /// <summary>
    /// All three members are read-only.
    /// </summary>
    public interface ISelectCategory : IWindow
    {
        LcCategory Category { get;}
        string SubCategory { get;}
        string Name { get;}
    }

    public interface ISetMaterial3d : IWindow
    {
        public string MaterialUuid { get; set; }
    }

    public interface ISetSolidMaterialForm : IWindow
    {
        /// <summary>
        /// Takes the objects and a DocumentRuntime; the before and after events both pass the
        /// objects, a string and an object value.
        /// </summary>
        void SetSolidMaterialObjs(IEnumerable<ISolidMaterialObj> comIns, DocumentRuntime docRt);

        event Action<IEnumerable<ISolidMaterialObj> ,string, object> MaterialChangBefore;
        event Action<IEnumerable<ISolidMaterialObj>, string, object> MaterialChangAfter;

    }
    public interface ISetTexture : IWindow
    {
        public bool IsSolid { get; }
        public string Map { get; }
        /// <summary>
        /// Repeat and Offset are tuples of two doubles while Center is a Vector2.
        /// </summary>
        public (double,double) Repeat { get;  }
        public Vector2 Center { get; }
        public (double,double) Offset {get;}
        public double Rotation { get; }
        public void CloseWin();
        public bool IsLockSolid {  get; }

        /// <summary>
        /// SelectTexture passes a System.Drawing.Bitmap, and LockSolid and Cancel carry no
        /// arguments.
        /// </summary>
        event Action<System.Drawing.Bitmap> SelectTexture;
        void RefreshText(MaterialInfo material);
        void SetSelectedTexure(bool isSolid,MaterialInfo material);
        event Action LockSolid;
        event Action Cancel;
    }

    public interface ISiteFrameWindow : IFrameDefWindow
    {
        List<SiteDrawingType> SiteDrawingTypes { get; set; }
        List<SitePhase> SitePhases { get; set; }
    }

    public interface ISolutionControl
    {
        /// <summary>
        /// 重置右侧面板可见
        /// </summary>
        void SetVisibleStateOfDockRight();

        bool CanShow();
    }

    /// <summary>
    /// ShowControl returns the dialog result and Def exposes an LcComponentDefinition, the same
    /// type that IStructEditControl.AddCustomDesign passes.
    /// </summary>
    public interface IStructCustomDesign : IWindow
    {
        LcDialogResult ShowControl();
        LcComponentDefinition Def { get; }
    }

    public interface IStructEditControl : IWindow
    {
        event Action OnInit;
        event Action OnConfirm;
        event Action<LcComponentDefinition> AddCustomDesign;
        /// <summary>
        /// Takes a name and the DocumentRuntime; OnInit and OnConfirm carry no arguments.
        /// </summary>
        void LoadParams(string name,DocumentRuntime docRt);
        public bool HasNotDockPanel { get; }
    }

    public interface ITabManager
    {
        /// <summary>
        /// AddTab returns a TabItemRuntime for a TabItem, while GetTabItem looks a TabItem up by
        /// name.
        /// </summary>
        TabItemRuntime AddTab(TabItem tabItem);
        TabItem GetTabItem(string name);
        void RemoveTab(TabItem item);
    }

    public interface ITabMenuControl
    {
        TabMenuManager TabMgr { get; set; }
        /// <summary>
        /// CreateTab returns a TabItemRuntime, and SetTabSelected and RemoveTab take the TabItem
        /// itself.
        /// </summary>
        TabItemRuntime CreateTab(TabItem item);
        event EventHandler ItemClick;

        void SetTabSelected(TabItem item);

        void RemoveTab(TabItem item);
    }

    public interface ITabPanel
    {
        event EventHandler ItemClick;
        /// <summary>
        /// RemoveButtonGroup takes an ITableLayout rather than the TabButtonGroup passed to
        /// CreateButtonGroup.
        /// </summary>
        TabButtonGroupRuntime CreateButtonGroup(TabButtonGroup btnGroup);
        void RemoveButtonGroup(ITableLayout tableLayout);
    }

    public interface ITableLayout
    {
        int Width { get; set; }
        int Height { get; set; }
        int ColumnCount { get; set; }
        /// <summary>
        /// Buttons, sizes and controls are typed object, so callers pass whatever the UI layer
        /// uses; positions and spans are ints.
        /// </summary>
        void SetColumn(object button, int colum);
        void SetColumnSpan(object button, int columnSpan);
        void AddColumnDefinition(object width);
        void SetRow(object button, int row);
        void SetRowSpan(object button, int rowSpan);
        void AddRowDefinition(object height);
        void AddControl(object ctrl);
    }

   public interface ITypeParamsWin : IWindow
    {
        event Action OnIni;

        event Action<ParameterSetDefinition> Confirm;

        event Action Appaly;

        /// <summary>
        /// Takes the document runtime, a component definition and a parameter set; Confirm returns
        /// a ParameterSetDefinition, and RelatedIdChange passes a nullable int id between two
        /// strings.
        /// </summary>
        void InitDoc(DocumentRuntime docRt, LcComponentDefinition definition, ParameterSetDefinition definitions);

        event Action<string, object, string> ValueChange;
        event Action<string, int?, string> RelatedIdChange;
    }

    public interface IUISystem
    {
        #region 实现

        string Name { get; }

        IWindow MainWindow { get; set; }

        #endregion
        /// <summary>
        /// allowMultiple defaults to false, so one path is expected by default, though an array is
        /// always the return type; the default filter lists .ldwg and .dwg patterns.
        /// </summary>
        Task<string[]> OpenFileDialog(bool allowMultiple = false, string filter = "图形|*.ldwg|图形|*.dwg");
        Task<Tuple<string,int>> SaveFileDialogAsync(string initialFileName = null, string initialFilter = null, string initialDirectory = null);
        /// <summary>
        /// Same parameters as SaveFileDialogAsync, returning the string and int pair directly
        /// instead of in a task.
        /// </summary>
        Tuple<string, int> SaveFileDialog(string initialFileName = null, string initialFilter = null, string initialDirectory = null);
        #region 剪贴板
        /// <summary>
        /// Returns an untyped object, matching the dataObject parameter of SetClipboardData and
        /// SetToClipboard; reading back is async by format name.
        /// </summary>
        object NewClipboardDataObject();
        void SetClipboardData(object dataObject, string format, object value);
        void SetToClipboard(object dataObject);
        Task<object> GetClipboardData(string fromat);
        #endregion

        #region 弹窗
        IWindow CreateWindow(string winName, params object[] args);
        /// <summary>
        /// The generic form is constrained to IWindow; RegistWindow takes a window name with a Type
        /// and returns a bool.
        /// </summary>
        T CreateWindow<T>(params object[] args) where T : IWindow;
        void ActiveWindow(IWindow window);
        void ShowWindow(IWindow window, IWindow owner = null);
        void CloseWindow(IWindow window);
        /// <summary>
        /// Docks the window in an LcDockState, with portion given as a double.
        /// </summary>
        void ShowDock(IWindow window, LcDockState dockState, double portion);
        /// <summary>
        /// Unlike ShowWindow, which returns nothing, ShowDialog returns an LcDialogResult; both
        /// take an optional owner that defaults to null.
        /// </summary>
        LcDialogResult ShowDialog(IWindow window, IWindow owner = null);
        /// <summary>
        /// buttons defaults to OK and icon to None, so a message alone gives a single OK button.
        /// </summary>
        LcDialogResult ShowMessageBox(string message, string title = null, LcMessageBoxButtons buttons = LcMessageBoxButtons.OK,
            LcMessageBoxIcon icon = LcMessageBoxIcon.None);
        void ShowException(Exception ex);
        void ShowExceptionAsync(Exception ex);
        /// <summary>
        /// Each toast takes a title, a text and how many milliseconds to show.
        /// </summary>
        void ShowSucessToast(string title, string info, int displayMilliseconds);
        void ShowInfoToast(string title, string waring, int displayMilliseconds);
        void ShowWarningToast(string title, string waring, int displayMilliseconds);
        void ShowErrorToast(string title, string errmsg, int displayMilliseconds);
        void WriteRuntimeLog(string text);
        /// <summary>
        /// Returns the dialog result and passes the entered text back through the out parameter
        /// inputStr.
        /// </summary>
        LcDialogResult ShowInputWin(string title, string tip, string inputInit, out string inputStr);
        void SetDialogResult(IWindow win, LcDialogResult dialogResult);
        void Dispose(IWindow win);
        bool RegistWindow(string winName, Type winType);
        #endregion
        /// <summary>
        /// 构件选择窗口
        /// </summary>
        IComponentSelectWindow CreateComSelectWindow();

        /// <summary>
        /// text defaults to a loading message.
        /// </summary>
        ILoadingWindow CreateLoadingWindow(string text = "正在加载...");

        IComponentConflictBox CreateComConflictBox();
        IComSelectManager ComSelectManagerWindow();
        IComSelectWindow SelectComWindow();
        IMaterial3dConfigForm ShowMaterial3dConfigForm(int type = 0);

        IExistsStyleWindow ExistsStyleWindow();

        IDoorWinStyleEditManager DoorWinStyleEditWindow();
        IStructEditControl StructEditControl();
        string AppStartupPath { get; }
        void AddInitTabItems(TabItem[] tabItems);

        IComMouseRightSelControl CreateMouseRightSelControl(System.ComponentModel.IContainer components);

        IAxisMoveWindow CreateAxisMoveWindow();


        IInputTextBox CreateInputTextBox();
        double[] ScreenScale { get; }
        IInsertComToDoc InsertComToDoc();

        IAddEditParams ShowAddEditParamsForm();

        IAddDocParam ShowAddDocParamsForm();
       ITypeParamsWin ShowTypeParamsWin();
        IComSymbolEditWin ShowComSymbolEdiWin();

        IAddClanParam ShowAddClanParamWin();

        IPlaneProjectDetailView ShowPlaneProjectDetailView();

        IClanTypeWin ShowClanTypeWin();

        IGlobalParamsWin ShowGlobalParamsWin();

        IAssociateFamilyParams ShowAssociateGlobalParamsWin();

        IPipeBending ShowPipeBendingWin(double pipeRadius = 0);


      IComUIManager ShowComUI();
	
        IInsertElecEquptWin InsertElecEquptWin();

        /// <summary>
        /// Hands back an Action through removeHandle besides adding the buttons.
        /// </summary>
        void AddModelToolButtons(IDocumentEidtorControl editControl, TabButtonGroup buttons,out Action removeHandle);
        /// <summary>
        /// Takes the editor type, the open type and a previous editor control, and returns the
        /// newly opened control.
        /// </summary>
        public IDocumentEidtorControl OpenEditorControl(DocumentRuntime docRt, EditorType editorType, OpenType openType,
     IDocumentEidtorControl previous);
        /// <summary>
        /// 左右平铺窗口
        /// </summary>
        /// <param name="editorControls"></param>
        void ShowEditorControlSideBySide(params IDocumentEidtorControl[] editorControls);
        void CloseEditorControl(IDocumentEidtorControl control);
    }

    public interface IViewDefManagerControl : IWindow
    {
        LcViewDef ViewDef { get; set; }
        List<LcViewDef> SelectedViewDefs { get; }
        LcBuilding Building { get; set; }
        bool MultipleSelection { get; set; }
        /// <summary>
        /// LayoutType chooses horizontal, vertical or four-grid placement, with HorizontalSpacing
        /// and VerticalSpacing as doubles.
        /// </summary>
        ViewInsertLayoutType LayoutType { get; set; }
        double HorizontalSpacing { get; set; }
        double VerticalSpacing { get; set; }
        void Load(LcDocument doc);
        /// <summary>
        /// The second overload adds a viewType string.
        /// </summary>
        void Load(LcDocument doc, string viewType);
    }

    public interface IViewRefDrawingTabMenu
    {
        List<TabButtonGroup> GetViewEditTabButtons(LcViewRef viewRef, Vector2 point, LcElement eleInView);
    }

    public interface IViewportControl : IGLControl
    {
        string Guid { get; }
        long ViewportId { get; }
        LcViewport ViewPort { get; }
        bool HoverEnabled { get;  set; }
        void ShowHoverTip(object content);
        void PopupContextMenu(Action closedAction);
        void ShowInfo(string type, object info);
        IPopupObject GetPopupObject(string type);
        Vector2 PointToScreen(Vector2 point);
        void SetTextEdit(bool isEdit);
        /// <summary>
        /// Takes menu labels and a screen position; onClick receives an int.
        /// </summary>
        void ShowGripMenus(ListEx<string> menus ,Vector2 scrpos, Action<int> onClick);
    }

    public interface IWindow
    {
        /// <summary>
        /// 程序窗口是否处于激活状态
        /// </summary>
        bool IsActive { get; }

        Type WinType { get; }

        /// <summary>
        /// 窗口是否可见
        /// </summary>
        bool Visible { get; set; }

        void Invoke(Action method);

        /// <summary>
        /// Invoke and BeginInvoke take the same Action, and BeginInvoke returns an IAsyncResult.
        /// </summary>
        IAsyncResult BeginInvoke(Action method);
    }

    public enum InsertElecEquptType { Bot,Top,Side,None}

    public enum LcCursorType
    {
        None,
        SelectElement,
        InputPoint,
        InputElement,
        InputText
    }

    /// <summary>
    /// Numbers run 0 to 7 and then jump to 10 and 11, the same values as the Windows Forms
    /// DialogResult.
    /// </summary>
    public enum LcDialogResult
    {
        None,
        OK,
        Cancel,
        Abort,
        Retry,
        Ignore,
        Yes,
        No,
        TryAgain = 10,
        Continue = 11
    }

    /// <summary>
    /// Members are numbered 0 through 11 in declaration order.
    /// </summary>
    public enum LcDockState
    {
        Unknown,
        Float,
        DockTopAutoHide,
        DockLeftAutoHide,
        DockBottomAutoHide,
        DockRightAutoHide,
        Document,
        DockTop,
        DockLeft,
        DockBottom,
        DockRight,
        Hidden
    }

    /// <summary>
    /// Members are numbered 0 through 6, in the same order as the Windows Forms MessageBoxButtons.
    /// </summary>
    public enum LcMessageBoxButtons
    {
        OK,
        OKCancel,
        AbortRetryIgnore,
        YesNoCancel,
        YesNo,
        RetryCancel,
        CancelTryContinue
    }

    /// <summary>
    /// Several names share a value: Hand, Stop and Error are all 16, Exclamation and Warning 48,
    /// Asterisk and Information 64, so Stop == Error is true.
    /// </summary>
    public enum LcMessageBoxIcon
    {
        None = 0,
        Hand = 16,
        Stop = 16,
        Error = 16,
        Question = 32,
        Exclamation = 48,
        Warning = 48,
        Asterisk = 64,
        Information = 64
    }

    /// <summary>
    /// Has no access modifier, so it is internal to this assembly.
    /// </summary>
    delegate void MenuItemClickHandle(MenuItemRuntime item);

    public enum MergeCondition
    {
        Material,
        Category,
        MajorCode
    }

    public enum MeshFilterRtn
    {
        Continue,
        Abort
    }

    /// <summary>
    /// ByPermutation is the default for OpenDrawWindow and OpenLayoutWindow, and ShowDialog the
    /// default for OpenTempDrawWindow.
    /// </summary>
    public enum OpenType
    {
        ByPermutation,
        ByApposition,
        ByFloat,
        ShowDialog
    }

    public enum OptionItemMode
    {
        Is,
        Isnt
    }

    public enum OptionItmeProp
    {
        Category,
        MajorCode,
        UseType
    }

    public enum PipeOpreationType
    {
        Replace,
        Connect,
        Insert
    }

    /// <summary>
    /// Each named value is a separate bit, so LeftPressed | RightPressed gives 0x03, which has no
    /// named member and no Flags attribute.
    /// </summary>
    public enum PointerButtons
    {
        None = 0x00, // 无按键被按下
        LeftPressed = 0x01, // 鼠标左键被按下
        RightPressed = 0x02, // 鼠标右键被按下
        MiddlePressed = 0x04  // 鼠标中键被按下

    }

    /// <summary>
    /// Like PreNeedCover, it returns a CoverRuleResult for a triangle and its adjacent triangle,
    /// and also takes the cover polygon and an isCoplanar flag.
    /// </summary>
    public delegate CoverRuleResult PostNeedCover(CoverContext context, Polygon tri, Polygon adjTri, Polygon coverPoly, bool isCoplanar);

    public delegate void PostProcessDelegate(ProjectionResult result);

    public delegate CoverRuleResult PreNeedCover(CoverContext context, Polygon tri, Polygon adjTri);

    public delegate void PropertyUIChangedEvent(List<LcElement> elements);

    public enum SelectParamOnScreen
    {
        None,
        Insertion,
        Scale,
        Rotation
    }

    /// <summary>
    /// Carries the IDocumentEditor that raised the change as sender.
    /// </summary>
    public delegate void SelectsChangedEvent(IDocumentEditor sender, SelectedEventArgs e);

    public enum ShortcutsTypeEnum
    {
        /// <summary>
        /// 一键制图
        /// </summary>
        OneClick,
        /// <summary>
        /// AutoCAD
        /// </summary>
        ACAD,
        /// <summary>
        /// 建筑
        /// </summary>
        Building,
        /// <summary>
        /// 结构专业
        /// </summary>
        Structure,
        /// <summary>
        /// 机电
        /// </summary>
        Electromechanical,
        /// <summary>
        /// 暖通
        /// </summary>
        HVAC
    }

    public delegate void SingleUnionEndDelegate(SingleUnionContext unionContext);

    /// <summary>
    /// The type of IViewDefManagerControl.LayoutType.
    /// </summary>
    public enum ViewInsertLayoutType
    {
        Horizontal,
        Vertical,
        FourGrid
    }
}
