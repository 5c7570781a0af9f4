/*
 * Runs one interactive grip drag on the viewport. Excute selects the grips, attaches the key and
 * mouse handlers through StartAction, and lets each grip's current handle begin the drag. It then
 * awaits a background wait on stopEvent. While it waits, DrawTemp moves the grips to the pointer
 * and DrawDraggingGrip draws the preview. A mouse press, Stop, End or Cancel releases the wait.
 * Unless cancelled, the handles then commit the move, and EndAction detaches the handlers.
 */
using AlbeDor.MathLib;
using ThreeJs4Net;
using System;
using System.Threading;
using System.Threading.Tasks;
using AlbeDor.Runtime;
using Path = System.IO.Path;
using System.IO;

namespace AlbeDor.Drawing
{
    public class DragGripAction : ViewPortRtAction, ICreateDrawer
    {
        #region status
        /// <summary>
        /// Set by Cancel; it makes Excute skip DraggingGripEnd, so the handles never commit the
        /// move.
        /// </summary>
        private bool IsCancel = false;
        /// <summary>
        /// Set by the Tab handler; Excute repeats its loop while this is true, once the current
        /// wait has ended.
        /// </summary>
        private bool IsRestart = false;

        #endregion
        protected ListEx<ControlGrip> CurrentGrips { get; set; }
        public string Name { get; protected set; }

        /// <summary>
        /// Set by End; it turns DraggingGrip and DrawDraggingGrip into no-ops. Excute clears it at
        /// the start of each pass, so a restarted pass moves and draws again.
        /// </summary>
        private bool IsStop = false;

        /// <summary>
        /// Auto-reset signal that Excute waits on; a mouse press, Stop and End set it, and Cancel
        /// sets it through End.
        /// </summary>
        public AutoResetEvent stopEvent = new AutoResetEvent(false);
        public DragGripAction() : base()
        {

        }

        public override void StartAction()
        {
            currExcuteName = "DragGrip";
            AddStatus(ViewportStatus.DragGrip);

            base.StartAction();
            ((vportRt.DocEditor as DrawingEditRuntime).EidtorControl as IDrawingEditControl).AttachProcessKeyDown(KeyDown);

            vportRt.Control.AttachEvents(mouseEvent: MouseEvent);
        }



        public override void EndAction()
        {
            // The status guard makes teardown run once: after RemoveStatus, a second EndAction
            // call does nothing.
            if (CheckStatus(ViewportStatus.DragGrip))
            {
                vportRt.SetCreateDrawer(null);
                RemoveStatus(ViewportStatus.DragGrip);
                vportRt.SelectedGrips = null;

                ((vportRt.DocEditor as DrawingEditRuntime).EidtorControl as IDrawingEditControl).DetachProcessKeyDown(KeyDown);
                vportRt.Control.DetachEvents(mouseEvent: MouseEvent);

                base.EndAction();
            }
        }

        bool KeyDown(KeyEventRuntime keyEventRuntime)
        {
            if (keyEventRuntime.Key == LcKey.Tab)
            {
                if (this.CurrentGrips?.Count == 1)
                {
                    var currGrip = this.CurrentGrips[0];
                    if (currGrip.Handles?.Count > 1)
                    {
                        // Cycles through the handles of the only grip: with 3 handles, index 2
                        // wraps to 0. The new handle is used when the loop in Excute runs its next
                        // pass.
                        currGrip.HandleIdx = (currGrip.HandleIdx + 1) % currGrip.Handles.Count;
                        IsRestart = true;
                        this.Abort();
                    }
                }
            }
            return false;
        }

        private void MouseEvent(string type, MouseEventRuntime runtime)
        {
            if (type == "Down")
            {
                stopEvent.Set();
            }
            else if (type == "HoverStart")
            {
                OnMouseHoverStart(runtime);
            }
        }

        private void OnMouseHoverStart(MouseEventRuntime runtime)
        {
            vportRt?.SnapRt?.MouseHover(vportRt?.PointerMovedWorldPosition);
        }

        /// <summary>
        /// Each pass of the loop is one drag. The wait runs on a thread-pool thread, so the caller
        /// is not blocked while stopEvent is unset.
        /// </summary>
        public async void Excute(ListEx<ControlGrip> grips)
        {
            do
            {
                this.CurrentGrips = grips;

                SetSelectGrip(grips);
                IsCancel = false;
                IsRestart = false;
                IsStop = false;

                StartAction();
                DraggingGripStart();

                // Drops any signal left from before this pass, so the wait lasts until a new
                // press, Stop, End or Cancel.
                stopEvent.Reset();
                await Task.Run(() =>
                {
                    stopEvent.WaitOne();
                    return true;
                });

                if (!IsCancel)
                {
                    DraggingGripEnd();
                }
                EndAction();
            } while (IsRestart);
        }

        private void SetSelectGrip(ListEx<ControlGrip> grips)
        {
            vportRt.SelectedGrips = grips;
            // The first grip's position becomes the viewport's selected grip point, so grips must
            // hold at least one entry.
            vportRt.SelectGripPoint = grips[0].Position;

            foreach (var grip in grips)
            {
                grip.IsSelected = true;
                grip.LightGrip.SetColor(Constants.SelectedColor);
            }
            vportRt.GripsIsDirty = true;
            AddStatus(ViewportStatus.DragGrip);
        }

        protected void DraggingGripStart()
        {
            // Snapping needs a runtime here; DraggingGripEnd sets it back to null after the move
            // is committed.
            if (vportRt.SnapRt == null)
            {
                vportRt.SnapRt = new SnapRuntime(vportRt);
            }
            foreach (var grip in CurrentGrips)
            {
                // The handle is bound to this viewport before StartDragGrip, because the handle
                // takes its editor from the viewport it holds.
                grip.CurrHandle.SetViewPortRuntime(this.vportRt);
                grip.CurrHandle.StartDragGrip(grip);
            }
        }

        protected void DraggingGrip(LcCanvas2d canvas)
        {
            if (IsStop)
            {
                return;
            }

            foreach (var grip in CurrentGrips)
            {
                grip.CurrHandle.SetDragGrip(grip, vportRt.PointerMovedWorldPosition.Clone());
            }
        }

        public void DrawDraggingGrip(LcCanvas2d canvas)
        {
            if (IsStop)
            {
                return;
            }
            foreach (var grip in CurrentGrips)
            {
                grip.CurrHandle.DrawDragGrip(canvas, grip);
            }
        }

        private void DraggingGripEnd()
        {
            foreach (var grip in CurrentGrips)
            {
                grip.CurrHandle.EndDragGrip(grip);
            }
            vportRt.SnapRt = null;
        }

        public void Stop()
        {
            stopEvent.Set();
        }
        public void End()
        {
            IsStop = true;
            this.Stop();
        }
        public override void Cancel()
        {
            IsCancel = true;
            base.Cancel();
            this.End();
            // Runs after End, so the wait is already released; then ResetDragEle is called on
            // every grip's element action.
            foreach (var grip in CurrentGrips)
            {
                (grip.Element.RtAction as ElementAction).ResetDragEle();
            }
        }

        public void DrawAuxLines(LcCanvas2d canvas)
        {
        }

        /// <summary>
        /// Is the ICreateDrawer temporary-draw entry; it only moves the grips to the pointer, and
        /// DrawDraggingGrip draws the preview.
        /// </summary>
        public void DrawTemp(LcCanvas2d canvas)
        {
            this.DraggingGrip(canvas);
        }
    }
}
