/*
 * Declares what the runtime asks of the main user interface: window state, the new, open, save and
 * close steps for documents, and the windows that edit a document, from drawing and temporary
 * drawing windows to layout, model-building, model and component editing windows. The
 * DocumentRuntime returned by NewDocument, OpenDocument or OpenDrawingTab is the handle the
 * window-opening methods take.
 */
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public interface IMainUI
    {
        /// <summary>
        /// 程序窗口是否处于激活状态
        /// </summary>
        bool IsActive { get; }
        /// <summary>
        /// 主窗口是否已最小化
        /// </summary>
        bool IsMinimized { get; }
        /// <summary>
        /// 窗口位置
        /// </summary>
        MathLib.Vector2 Location { get; }
        IDocumentEidtorControl DocumentCtrl { get; }

        DocumentRuntime NewDocument();
        Task<DocumentRuntime> OpenDocument(string filePath = null);
        /// <summary>
        /// Both overloads default filePath to null and return a task, so the DocumentRuntime is
        /// only available after awaiting; this one adds the isNeedDrawWin flag.
        /// </summary>
        Task<DocumentRuntime> OpenDocument(bool isNeedDrawWin, string filePath = null);
        bool SaveDocument(string filePath, string version);
        void CloseDocument();

        DocumentRuntime OpenDrawingTab(LcDocument document);
        void ResetTitle(DocumentRuntime documentRuntime, string oldTitle, string newTitle);
        void RefreshDockWindow(LcDocument doc, bool win2d, bool win3d);
        void GetToolButtonGroups();
        /// <summary>
        /// Returns the opened control and defaults to OpenType.ByPermutation, while
        /// OpenTempDrawWindow below defaults to OpenType.ShowDialog and returns an LcDialogResult
        /// instead of a control.
        /// </summary>
        IDrawingEditControl OpenDrawWindow(DocumentRuntime runtime, bool isBlockWin = false,
            OpenType openType = OpenType.ByPermutation);
        LcDialogResult OpenTempDrawWindow(DocumentRuntime runtime, bool isBlockWin = false,
            OpenType openType = OpenType.ShowDialog);
        void OpenModelBuildingWindow(DocumentRuntime runtime, LcBuilding building);
        void OpenLayoutWindow(DocumentRuntime runtime, LcLayoutSpace layout, OpenType openType = OpenType.ByPermutation);
        public void OpenComEditWin(LcComponentDefinition comDef, DocumentRuntime runtime, OpenType openType, bool startEditPlane = false);
        public void OpenModelWin(DocumentRuntime runtime, OpenType openType, string buildingName);
        ITabMenuControl CurrTabMenuControl { get; }
        /// <summary>
        /// Block-edit tabs and reference-edit close buttons each come as an add and remove pair.
        /// </summary>
        void AddBlockEditTab();
        void RemoveBlockEditTab();
        void AddRefEditCloseButtons();
        void RemoveRefEditCloseButtons();
    }
}
