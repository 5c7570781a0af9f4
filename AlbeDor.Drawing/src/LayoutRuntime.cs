/*
 * Runs a layout space inside a viewport and lets a double click enter one of its paper viewports.
 * The double click finds the first LcPViewport whose bounding box holds the clicked world point.
 * It then suspends this runtime's mouse handling, cursor, origin marker and camera helper, and
 * hands editing to a new PViewportControl for that viewport. OpenLayoutRuntime restores what
 * CloseLayoutRuntime turned off and clears DeactiveElementSet.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.RenderUtils;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// 图纸布局运行时
    /// </summary>
    public class LayoutRuntime : ViewportRuntime
    {
        public LcLayoutSpace LayoutSpace;
        
        DrawingEditRuntime drawEditor;
        public LayoutRuntime(IDocumentEditor docEditor, LcViewport viewport, IDrawingEditControl control, LcLayoutSpace layout) : base(docEditor, viewport, control) 
        {
            this.LayoutSpace = layout;
            // Holds docEditor only when it is a DrawingEditRuntime, otherwise null;
            // OnMouseDoubleDown passes it to the viewport control and calls SetPViewport on it.
            drawEditor = docEditor as DrawingEditRuntime;
            this.ActiveElementSet = layout;
        }

        internal override void OnMouseEvent(string type, MouseEventRuntime e)
        {
            base.OnMouseEvent(type, e);
            // Base handling runs first; a Down event with two clicks is then treated as a double
            // click.
            if(type == "Down" &&  e.Clicks ==2)
            {
                OnMouseDoubleDown(e);
            }
        }
        public void OnMouseDoubleDown(MouseEventRuntime e)
        {
            LcPViewport shape = null;
            // Element bounding boxes are tested against the world-space point, so the screen
            // location is converted first.
            var wcsPoint = ConvertScrToWcs(e.Location);
            // Elements are scanned in list order and the loop stops at the first hit, so with
            // overlapping viewports the earliest one wins.
            for (int i = 0; i < LayoutSpace.Elements.Count; i++)
            {
                var pViewport = LayoutSpace.Elements[i] as LcPViewport;
                if (pViewport != null && pViewport.GetBoundingBox().ContainsPoint(wcsPoint))
                {
                    shape = pViewport;
                    break;
                }
            }
            if (shape != null)
            {
                // The layout stops receiving mouse events before the viewport runtime is created,
                // so clicks go only to the viewport while it is active.
                CloseLayoutRuntime();

                //创建图纸视口运行时
                var viewportControl = new PViewportControl(docRt);
                viewportControl.SetPViewport(drawEditor, shape, Control, this);
                drawEditor.SetPViewport(docRt, viewportControl, drawEditor.CommandCenter.Commander, shape, renderer, this);
                // Records the layout's element set as deactivated; OpenLayoutRuntime sets it back
                // to null.
                this.DeactiveElementSet = this.ActiveElementSet;
            }
        }
        /// <summary>
        /// 关闭布局对应的运行时
        /// </summary>
        public void CloseLayoutRuntime()
        {
            // Only the mouse handler slot is filled, so only OnMouseEvent is detached; the
            // matching AttachEvents call in OpenLayoutRuntime uses the same slot.
            Control.DetachEvents(null, null, OnMouseEvent, null, null, null, null, null);
            cursor.visible = false;
            originXY.visible = false;
            cameraHelper.Enable = false;
        }
        public void OpenLayoutRuntime()
        {
            Control.AttachEvents(null, null, OnMouseEvent, null, null, null, null, null);
            cursor.visible = true;
            originXY.visible = true;
            cameraHelper.Enable = true;
            this.DeactiveElementSet = null;
        }
    }
}
