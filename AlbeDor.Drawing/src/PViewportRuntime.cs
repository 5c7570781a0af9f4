/*
 * Runs a model-space view inside a paper-space viewport of a layout, on top of the shared viewport
 * runtime. Mouse events go to the base handling first; a double-click down outside the viewport's
 * area hands editing back to the layout and, unless IsClockVP is set, undoes the scale applied by
 * PViewportControl. On init the camera starts at the viewport's stored center and a size change
 * reports the control box, and on each render the camera helper is handed between this view and
 * the layout according to IsClockVP.
 */
using AlbeDor.Core.Elements;
using AlbeDor.Core;
using AlbeDor.Runtime;
using ThreeJs4Net;
using AlbeDor.MathLib;

namespace AlbeDor.Drawing
{
    public class PViewportRuntime : ViewportRuntime
    {
        public LcPViewport lcPViewport;
        private WebGLRenderer renderer;
        public LayoutRuntime LayoutRuntime;
        private DrawingEditRuntime drawEditor;

        public double LayoutScale { get => LayoutRuntime.Canvas2d.WcsToScrScale; }

        public PViewportRuntime(IDocumentEditor docEditor, LcViewport viewport, IDrawingEditControl control, LcPViewport pViewport,
            WebGLRenderer renderer, LayoutRuntime layoutRuntime) : base(docEditor, viewport, control)
        {
            this.lcPViewport = pViewport;
            this.renderer = renderer;
            this.LayoutRuntime = layoutRuntime;
            this.drawEditor = docEditor as DrawingEditRuntime;
        }

        internal override void OnMouseEvent(string type, MouseEventRuntime e)
        {
            base.OnMouseEvent(type, e);
            // A Down event with two clicks counts as a double-click.
            if (type == "Down" && e.Clicks == 2)
            {
                OnMouseDoubleDown(e);
            }
        }

        public void OnMouseDoubleDown(MouseEventRuntime e)
        {
            var box = lcPViewport.GetBoundingBox();
            double w = box.Width * LayoutScale, h = box.Height * LayoutScale;
            // A rectangle of the viewport's pixel size, centered on the bounding box center.
            Box2 b = new Box2(new Vector2(-w / 2, -h / 2), new Vector2(w / 2, h / 2));
            b.Translate(box.Center);

            // Only a double-click outside that rectangle leaves the viewport.
            if (!b.ContainsPoint(e.Location))
            {
                // Unhooks every handler of this runtime, then switches the editor back to layout
                // space and opens the layout runtime.
                Control.DetachEvents(OnInit, OnDestory, OnMouseEvent, OnKeyDown, OnKeyUp, null, OnSizeChanged, OnRender);
                drawEditor.SetLayoutSpace(docRt, LayoutRuntime.Control, drawEditor.CommandCenter.Commander, LayoutRuntime);
                LayoutRuntime.OpenLayoutRuntime();

                (Control as PViewportControl).SetLayout();

                // Dividing undoes the MulityScale done in SetPViewport, and ResetMatrix then
                // resets the viewport's matrix.
                if (!lcPViewport.IsClockVP)
                {
                    (Control as PViewportControl).DivideScale();
                    lcPViewport.ResetMatrix();
                }
            }
        }

        internal override void OnInit()
        {
            Init(renderer, lcPViewport.InitCameraCenter);

            Vector4 controlBox = (Control as PViewportControl).ControlBox;
            double x = controlBox.X, y = controlBox.Y, width = controlBox.Width, height = controlBox.Height;
            // Bounds are centered on the box, so a box at (100, 100) sized 200 by 100 gives center
            // (200, 150).
            OnSizeChanged(new AlbeDor.Runtime.Bounds(new Vector2(x + width / 2, y + height / 2), width, height));
        }

        internal override void OnRender()
        {
            // With IsClockVP the layout's camera helper is enabled and this view's disabled;
            // otherwise the reverse. Each switch happens only while the layout's helper is in the
            // other state.
            if (lcPViewport.IsClockVP)
            {
                if (!LayoutRuntime.cameraHelper.Enable)
                {
                    cameraHelper.Enable = false;

                    LayoutRuntime.cameraHelper.Enable = true;
                }
            }
            else if (!lcPViewport.IsClockVP && LayoutRuntime.cameraHelper.Enable)
            {
                cameraHelper.Enable = true;

                LayoutRuntime.cameraHelper.Enable = false;
            }

            base.OnRender();
        }
    }
}
