/*
 * Binds a DocumentRuntime to a drawing control and one active viewport runtime, which can be a
 * ViewportRuntime, a LayoutRuntime or a PViewportRuntime. Each setup path first calls Config to
 * store the document and control and to create a CommandCenter, then picks the viewport runtime
 * and passes AttachEvents a callback that removes this editor from the document. Selection,
 * commands, cancelling, drawing and rendering are handed to the active viewport runtime. Work that
 * must run on the control's thread goes through the control's Invoke or BeginInvoke.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;

namespace AlbeDor.Drawing
{
    public class DrawingEditRuntime : IDocumentEditor
    {
        public readonly ThreeJs4Net.Scene DrawSpace;
     
        protected IDrawingEditControl Control { get; set; }
        public IDocumentEidtorControl EidtorControl { get; private set; }

        /// <summary>
        /// Compared by reference, so only the single editor that DocumentManager currently holds as
        /// active reports true.
        /// </summary>
        public bool IsActive { get => DocumentManager.ActiveDocEditor == this; }
        public ViewportRuntime ActiveViewportRt { get; set; }
        public DocumentRuntime DocRt { get; private set; }
        public AlbeDor.Runtime.CommandCenter CommandCenter { get; set; }
        public void SendCommand(string cmdString)
        {
            this.Control.SendCommand(cmdString);
        }
        public InputSystem InputSystem { get; set; }
        public CrossLevelEditRuntime CrossLevelEditRuntime { get; private set; }
        /// <summary>
        /// 窗口标题
        /// </summary>
        public string Name { get; protected set; } = "绘图";
        public AlbeDor.Runtime.EditorType EditorType { get; set; } = AlbeDor.Runtime.EditorType.Drawing;

        /// <summary>
        /// 控制点击右上角叉保存弹窗
        /// </summary>
        public bool ShowSaveMessage { get; set; } = true;


        public DrawingEditRuntime(DocumentRuntime docRt, IDrawingEditControl control, ICommandControl commandControl)
        {
            // Config must run first, because the lines below read Control, DocRt and the
            // CommandCenter that it creates.
            Config(docRt, control, commandControl);
            this.InputSystem = new InputSystem(this);
            this.ActiveViewportRt = new ViewportRuntime(this, control.ViewPort, control);
            // Enter in the command bar runs the typed command.
            this.CommandCenter.Initilize();

            // Only the second of the eight callback slots is given; it takes this editor out of
            // DocRt's editor list.
            Control.AttachEvents(null, () =>
            {
                this.DocRt.RemoveDocumentEditor(this);
            }, null, null, null, null, null, null);

            DocumentManager.UnActiveEditorChanged += DocumentManager_UnActiveEditorChanged;
            this.CrossLevelEditRuntime = new CrossLevelEditRuntime(this);
        }

        private void DocumentManager_UnActiveEditorChanged(IDocumentEditor obj)
        {

        }



        /// <summary>
        /// Unlike the first constructor, this one creates no InputSystem and does not call
        /// CommandCenter.Initilize.
        /// </summary>
        public DrawingEditRuntime(DocumentRuntime docRt, IDrawingEditControl control, ICommandControl commandControl, LcLayoutSpace layOutSpace)
        {
            Config(docRt, control, commandControl);
            this.ActiveViewportRt = new LayoutRuntime(this, control.ViewPort, control, layOutSpace);

            Control.AttachEvents(null, () =>
            {
                this.DocRt.RemoveDocumentEditor(this);
            }, null, null, null, null, null, null);

            // The Contains check makes this a one-time registration. A paper viewport whose
            // Viewport is already in the document changes nothing, so neither the document list
            // nor the element set gets a duplicate.
            void InsertPViewport(LcPViewport pViewport)
            {
                if (!DocRt.Document.Viewports.Contains(pViewport.Viewport))
                {
                    // Before it is registered, the viewport is pointed at model space and
                    // initialized against the document.
                    pViewport.ViewportSpace = DocRt.Document.ModelSpace;
                    pViewport.Viewport.Initilize(this.DocRt.Document);
                    DocRt.Document.Viewports.Add(pViewport.Viewport);
                    this.ActiveViewportRt.ActiveElementSet.InsertElement(pViewport);
                }
            }
            // Indexing the first entry requires the layout to hold at least one paper viewport,
            // and only that first one is inserted.
            LcPViewport pViewport = layOutSpace.PViewports[0];
            InsertPViewport(pViewport);
            this.CrossLevelEditRuntime = new CrossLevelEditRuntime(this);
        }

        /// <summary>
        /// 布局空间
        /// </summary>
        public void SetLayoutSpace(DocumentRuntime docRt, IDrawingEditControl control, ICommandControl commandControl, LayoutRuntime layoutRuntime)
        {
            Config(docRt, control, commandControl);

            // The layout's viewport becomes the document's active viewport, and the given
            // LayoutRuntime is reused rather than a new one being created.
            this.DocRt.Document.SetActiveViewport(layoutRuntime.Viewport);
            this.ActiveViewportRt = layoutRuntime;
            Control.AttachEvents(null, () =>
            {
                this.DocRt.RemoveDocumentEditor(this);
            }, null, null, null, null, null, null);
        }

        /// <summary>
        /// 视口
        /// </summary>
        public void SetPViewport(DocumentRuntime docRt, IDrawingEditControl control,
            ICommandControl commandControl, LcPViewport pViewport, ThreeJs4Net.WebGLRenderer renderer,
            LayoutRuntime layoutRuntime)
        {
            Config(docRt, control, commandControl);
            
            DocRt.Document.SetActiveViewport(pViewport.Viewport);
            this.ActiveViewportRt = new PViewportRuntime(this, pViewport.Viewport, 
                control, pViewport, renderer, layoutRuntime);

            Control.AttachEvents(null, () =>
            {
                this.DocRt.RemoveDocumentEditor(this);
            }, null, null, null, null, null, null);

            // OnInit runs last, after the new runtime is stored and the callbacks are attached.
            this.ActiveViewportRt.OnInit();
        }
        private void Config(DocumentRuntime docRt, IDrawingEditControl control, ICommandControl commandControl)
        {
            this.DocRt = docRt;
            this.Control = control;
            this.EidtorControl = control;
            // Each call builds a fresh CommandCenter, so SetLayoutSpace or SetPViewport on an
            // existing editor replaces the previous one.
            this.CommandCenter = new AlbeDor.Runtime.CommandCenter(this, commandControl);
        }
        public virtual void CancelAll()
        {
            // The null-conditional call skips the viewport when none is set, but the command state
            // below is still reset: no action in progress, input cleared and the prompt blanked.
            ActiveViewportRt?.CancelAll();
            this.CommandCenter.InAction = false;
            this.CommandCenter.ClearInput();
            this.CommandCenter.Commander.Prompt(string.Empty);
        }

        public void SelectAll()
        {
            ActiveViewportRt.SelectAll();
        }
        public void CommandExecute(LcCommand cmd)
        {
            ActiveViewportRt.CommandExecute(cmd);
        }

        public virtual void OnActive()
        {
            EidtorControl.SetActive(true);
            // Activation also makes this editor's command center the active one, whereas
            // OnInactive only clears the control's active flag.
            this.CommandCenter.SetActive();
        }

        public virtual void OnInactive()
        {
            EidtorControl.SetActive(false);
        }
        public double GetWcsToScrScale()
        {
            // The scale comes from the active viewport's 2D canvas, so it changes with that
            // viewport's zoom.
            return this.ActiveViewportRt.Canvas2d.WcsToScrScale;
        }
        public void Invoke(Action action)
        {
            this.Control.Invoke(action);
        }

        public IAsyncResult BeginInvoke(Action action)
        {
            return this.Control.BeginInvoke(action);
        }

        public async void RefreshControl()
        {
            this.Control.ReDraw();

        }
        protected void DrawViewPort()
        {
            ActiveViewportRt.DrawViewport();
        }
        public void ShowPosition(double x, double y)
        {
            string xStr = x.ToString("f4");
            string yStr = y.ToString("f4");
            // The values are shown with four decimals and a fixed zero z, joined by full-width
            // commas. For example, x = 12.5 and y = -3 display as "12.5000，-3.0000，0.0000".
            Control.ShowPosition(xStr + "，" + yStr + "，0.0000");
        }

        /// <summary>
        /// 如果有未保存的修改，弹窗提示
        /// </summary>
        public void OnCloseBefore(out bool isCancle)
        {
            isCancle = false;//是否退出程序了
            // This is true when no entry in DocEditors differs from this editor, which includes an
            // empty list. Only then does closing prompt for a save.
            bool isLastEditor = !this.DocRt.DocEditors.Any(ec => ec != this); //说明app虽然没有关闭，但文档就关闭了。
                                                                              //还有编辑文档的窗口时，关闭不用保存。避免重复弹窗。
            if (this.Control.Title.EndsWith("*") && ShowSaveMessage && isLastEditor) //最后一个绘图窗口了，保存弹窗
            {                                          //弹窗处理
                LcDialogResult dlgResult = ShowMessage(Path.GetFileName(DocRt.Document.FilePath)); //保存
                // Yes saves with the argument false, and No closes without saving. Any other
                // result, such as Cancel, sets isCancle so the caller keeps the editor open.
                if (dlgResult == LcDialogResult.Yes)
                {
                    DocRt.Save(false);
                }
                else if (dlgResult != LcDialogResult.No)//取消退出程序
                {
                    isCancle = true;
                }
            }

        }
        private LcDialogResult ShowMessage(string name)
        {
            return AppRuntime.UISystem.ShowMessageBox("是否保存到" + name + "?", name, LcMessageBoxButtons.YesNoCancel, LcMessageBoxIcon.Question);
        }


        public void InvokeRender(Action<ThreeJs4Net.WebGLRenderer> renderAction)
        {
            // The renderer is read inside the lambda, so it belongs to whichever viewport runtime
            // is active when the action runs on the control's thread, not when InvokeRender is
            // called.
            this.Control.Invoke(() => { renderAction(this.ActiveViewportRt.renderer); });
        }
    }
}
