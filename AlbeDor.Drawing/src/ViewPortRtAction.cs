/*
 * Base for actions bound to a viewport runtime. The viewport comes from the constructor, from
 * SetViewPort, or from the active viewport of a DrawingEditRuntime passed to SetDocEditor.
 * StartAction and EndAction bracket each action: StartAction begins execution under
 * currExcuteName, adds InAction, registers the action as transform or create drawer by interface,
 * marks the command center busy and sets CurrentAction; EndAction undoes these, clears the prompt
 * and cursor, and clears the selection for transform drawers. Cancel and RollBack both finish
 * through EndAction, and the status helpers forward to the viewport.
 */
using System;
using AlbeDor.Runtime;
using AlbeDor.MathLib;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing.Actions;
using ThreeJs4Net;
using System.Drawing;
using static OpenTK.Graphics.OpenGL.GL;

namespace AlbeDor.Drawing
{
    public abstract class ViewPortRtAction : LcAction
    {
        protected ViewportRuntime vportRt;
        /// <summary>
        /// Must be set before StartAction, which passes it to StartExcute.
        /// </summary>
        protected string currExcuteName;

        /// <summary>
        /// The chained constructor first takes the editor's active viewport; that value is then
        /// replaced by vpRt.
        /// </summary>
        public ViewPortRtAction(ViewportRuntime vpRt) : this(vpRt.DocEditor)
        {
            vportRt = vpRt;
        }

        public ViewPortRtAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // The editor must be a DrawingEditRuntime: the as-cast yields null for any other type,
            // and the member access then throws a NullReferenceException.
            vportRt = (this.docEditor as DrawingEditRuntime).ActiveViewportRt;
        }

        /// <summary>
        /// 生成器对象可以空构造
        /// </summary>
        public ViewPortRtAction() :base(null)
        {
        }

        /// <summary>
        /// Null is allowed: the document editor then becomes null as well.
        /// </summary>
        public ViewPortRtAction SetViewPort(ViewportRuntime vportRt)
        {
            this.vportRt = vportRt;
            base.SetDocEditor(vportRt?.DocEditor);
            return this;
        }

        /// <summary>
        /// For a non-null editor, the base editor is taken from the active viewport's DocEditor
        /// rather than directly from the argument.
        /// </summary>
        public override LcAction SetDocEditor(IDocumentEditor docEditor)
        {
            if(docEditor == null)
            {
                base.SetDocEditor(docEditor);
                SetViewPort(null);
                return this;
            }
            var drawing = (docEditor as DrawingEditRuntime);
            SetViewPort(drawing.ActiveViewportRt);
            return this;
        }

        /// <summary>
        /// These read the viewport's current pointer positions each time they are accessed.
        /// </summary>
        protected Vector2 PointerPressedWorldPostion
        {
            get
            {
                return vportRt.PointerPressedWorldPostion;
            }
        }

        protected Vector2 PointerReleasedWorldPosition
        {
            get
            {
                return vportRt.PointerReleasedWorldPosition;
            }
        }

        protected Vector2 PointerMovedWorldPosition
        {
            get
            {
                return vportRt.PointerMovedWorldPosition;
            }
        }

        public virtual void StartAction()
        {
            this.StartExcute(this.currExcuteName);
            this.AddStatus(ViewportStatus.InAction);

            var transDrawer = this as ITransformDrawer;
            if (transDrawer != null)
            {
                vportRt.SetTransformDrawer(transDrawer);
            }
            var createDrawer = this as ICreateDrawer;
            if (createDrawer != null)
            {
                vportRt.SetCreateDrawer(createDrawer);
            }

            vportRt.CommandCenter.InAction = true;
            vportRt.CurrentAction = this;
            docRt.Document.SnapPrePoint = null;
        }

        public override void Cancel()
        {
            this.EndAction();
            base.Cancel();
            docRt.Document.SnapPrePoint = null;
        }

        public override void Abort()
        {
            // Every pending inputer on the viewport is cancelled before the base abort runs.
            vportRt.Inputers.ForEach(o => o.Cancel());
            base.Abort();
        }

        public override void RollBack()
        {
            // Recorded changes are rolled back first, then the action ends normally.
            base.docRecord.RollBackRecordChange();
            this.EndAction();
        }

        public virtual void EndAction()
        {
            docRt.Document.SnapPrePoint = null;
            vportRt.CurrentAction = null;
            vportRt.CursorAddon = CursorAddonType.None;
            vportRt.CommandCenter.InAction = false;
            this.RemoveStatus(ViewportStatus.InAction);
            commandCtrl.Prompt(string.Empty);
            vportRt.CursorType = LcCursorType.None;
            // Transform drawers also drop any selection, its dragging flag and its grips.
            if (this is ITransformDrawer)
            {
                vportRt.SetTransformDrawer(null);
                if(docRt.Action.SelectedElements.Count > 0)
                {
                    docRt.Action.SetSelectsToDragging(false);
                    vportRt.ClearElementGrips();
                    docRt.Action.ClearSelects();
                }
            }

            if(this is ICreateDrawer)
            {
                vportRt.SetCreateDrawer(null);
            }

            EndExcute();
        }
        public bool CheckStatus(ViewportStatus status)
        {
            return vportRt.CheckStatus(status);
        }

        public void RemoveStatus(ViewportStatus status)
        {
            vportRt.RemoveStatus(status);
        }

        public void AddStatus(ViewportStatus status)
        {
            vportRt.SetStatus(status);
        }

        /// <summary>
        /// Unlike AddStatus, this passes isClear as true.
        /// </summary>
        public void SetStatus(ViewportStatus status)
        {
            vportRt.SetStatus(status, isClear: true);
        }
    }
}
