/*
 * Moves or copies the selected elements by the distance the pointer travels between press and
 * release. StartAction sets the DragSelection status, marks the selection as dragging and attaches
 * MouseEvent to the viewport control. While the pointer moves, DragSelects keeps dragOffset at the
 * pointer's distance from the press point, and DrawTemp draws the selection shifted by that
 * offset. On release, or on a second press during the drag, EndAction works out the final offset
 * from the release point. If that offset is not zero it moves the selection, or with Control held
 * it inserts moved clones and selects them; it then removes the status and detaches the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    class DragSelectAction : ViewPortRtAction, ICreateDrawer
    {
        /// <summary>
        /// Set again from every mouse event, so the modifiers of the last event before EndAction
        /// decide between copy and move.
        /// </summary>
        bool isControlPressed;
        /// <summary>
        /// World-space offset from the press point. Pressed at (10,5) and released at (13,1), it
        /// ends as (3,-4).
        /// </summary>
        Vector2 dragOffset = new Vector2(0, 0);
        public DragSelectAction(ViewportRuntime vpRt) : base(vpRt) { }


        /// <summary>
        /// "Up" always ends the action, "Down" ends it only while DragSelection is set, and "Move"
        /// updates the cursor and the offset. Any other name only refreshes isControlPressed.
        /// </summary>
        void MouseEvent(string name, MouseEventRuntime e)
        {
            if (e == null)
            {
                return;
            }

            // Bit test, so this is true when Control is held, with or without other modifiers.
            isControlPressed = (e.KeyModifiers & LcKeyModifiers.Control) == LcKeyModifiers.Control ? true : false;
            if (name == "Up")
            {
                EndAction();
            }
            else if (name == "Down")
            {
                // A second press while the drag state is still set finishes the drag.
                if (CheckStatus(ViewportStatus.DragSelection))
                {
                    EndAction();
                }
            }
            else if (name == "Move")
            {
                if (CheckStatus(ViewportStatus.DragSelection))
                {
                    // Exact comparison: the plus cursor shows only when Control is the sole
                    // modifier.
                    if (e.KeyModifiers == LcKeyModifiers.Control)
                    {
                        vportRt.CursorAddon = CursorAddonType.Plus;
                    }
                    else
                    {
                        vportRt.CursorAddon = CursorAddonType.None;
                    }

                    DragSelects();
                }
            }
        }

        public void Excute()
        {
            StartAction();
        }

        /// <summary>
        /// currExcuteName must be set before base.StartAction, which passes it to StartExcute.
        /// </summary>
        public override void StartAction()
        {
            currExcuteName = "DragSelect";
            base.StartAction();

            vportRt.SetCreateDrawer(this);

            // The status is set before the handler is attached, so the first Move event already
            // passes the DragSelection check.
            AddStatus(ViewportStatus.DragSelection);
            docRt.Action.SetSelectsToDragging(true);

            // Resets the offset so the preview does not draw the previous drag's offset before the
            // first move.
            dragOffset.Set(0, 0);

            // MouseEvent goes in the third slot; EndAction detaches it from the same slot.
            vportRt.Control.AttachEvents(
                    null,
                    null,
                    MouseEvent,
                    null,
                    null,
                    null,
                    null,
                    null);
        }

        public override void EndAction()
        {
            // The guard makes any later call a no-op once the status has been removed.
            if (CheckStatus(ViewportStatus.DragSelection))
            {
                vportRt.SetCreateDrawer(null);

                Vector2 from = PointerPressedWorldPostion;
                var pointTo = PointerReleasedWorldPosition;
                dragOffset.X = pointTo.X - from.X;
                dragOffset.Y = pointTo.Y - from.Y;

                docRt.Action.SetSelectsToDragging(false);
                // A press and release at the same point moves nothing and leaves the grips as they
                // were.
                if (dragOffset.X != 0 || dragOffset.Y != 0)
                {
                    vportRt.CursorAddon = CursorAddonType.None;

                    // The old grips mark the old positions; both drag methods set new grips on the
                    // elements they leave selected.
                    vportRt.ClearElementGrips();
                    if (isControlPressed) // 拖动复制
                    {
                        DragCopySelection(dragOffset.X, dragOffset.Y);
                    }
                    else
                    {
                        DragSelection(dragOffset.X, dragOffset.Y);
                    }
                }
                
                RemoveStatus(ViewportStatus.DragSelection);

                vportRt.Control.DetachEvents(
                        null,
                        null,
                        MouseEvent,
                        null,
                        null,
                        null,
                        null,
                        null);

                // Runs only inside the guard; the base clears the prompt, cursor, CurrentAction
                // and InAction state.
                base.EndAction();
            }
        }

        /// <summary>
        /// Every clone is inserted into the active element set before any clone is moved. The
        /// originals stay where they are, and the selection and grips are moved over to the clones.
        /// </summary>
        private void DragCopySelection(double dragX, double dragY)
        {
            var ele = docRt.Action.SelectedElements;

            var cloned = new List<LcElement>();
            var selSet = vportRt.ActiveElementSet;
            foreach (var item in ele)
            {
                var clone = item.Clone();
                selSet.InsertElement(clone);
                cloned.Add(clone);
            }

            foreach (var clone in cloned)
            {
                selSet.MoveElement(clone, dragX, dragY);
            }

            docRt.Action.SetSelectsToDragging(false);
            docRt.Action.ClearSelects();
            docRt.Action.SelectElements(docEditor, cloned);
            vportRt.SetElementGrips(cloned);
        }

        /// <summary>
        /// Each selected element is moved in place through the active element set, and then grips
        /// are set on the same list.
        /// </summary>
        private void DragSelection(double dragX, double dragY)
        {
            var ele = docRt.Action.SelectedElements;

            foreach (var item in ele)
            {
                var eles = vportRt.ActiveElementSet.Elements;
                var dimEles = new DimElementCollection();

                foreach (var element in eles)
                {
                    if (element is LcDim dim)
                    {
                        foreach (var selEle in dim.elements)
                        {
                            if (selEle == item && !(selEle is LcDim))
                                dimEles.Add(dim);
                        }
                    }
                }

                vportRt.ActiveElementSet.MoveElement(item, dragX, dragY);
            }

            vportRt.SetElementGrips(ele);
        }

        /// <summary>
        /// Gives the live offset for the preview. With the press at (0,0) and the pointer now at
        /// (4,-2), dragOffset becomes (4,-2).
        /// </summary>
        internal void DragSelects()
        {
            if (vportRt.CheckStatus(ViewportStatus.DragSelection))
            {
                Vector2 from = PointerPressedWorldPostion;
                var pointTo = PointerMovedWorldPosition;
                dragOffset.X = pointTo.X - from.X;
                dragOffset.Y = pointTo.Y - from.Y;
            }
        }

        public void DrawAuxLines(LcCanvas2d canvas)
        {
        }

        /// <summary>
        /// Each selected element is drawn through its ElementAction, shifted by dragOffset, without
        /// changing the element itself.
        /// </summary>
        public void DrawTemp(LcCanvas2d canvas)
        {
            var ele = docRt.Action.SelectedElements;
            int count = ele.Count;

            for (int i = 0; i < count; i++)
            {
                // Count is read only once, so the loop stops early if the selection shrinks while
                // drawing. If count is 5 and the selection drops to 3, it stops at i = 3.
                if (i > docRt.Action.SelectedElements.Count - 1)
                {
                    break;
                }

                var lcEle = ele[i];
                var action = lcEle.RtAction as ElementAction;
                action.SetViewport(vportRt);
                action.Draw(canvas, lcEle, dragOffset);
            }
        }
    }
}
