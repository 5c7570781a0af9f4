/*
 * Presents one paper-space viewport of a layout as a drawing control of its own. It wraps the
 * layout's control and limits work to a pixel rectangle, ControlBox. SetPViewport must run first:
 * it stores the wrapped control and runtimes, hooks this class's mouse, size and render handlers
 * onto that control, computes ControlBox and multiplies the viewport scale by the layout scale.
 * The hooked handlers then relay to subscribers added through AttachEvents, shifting mouse
 * positions to be relative to the box and clipping rendering to it, after which the viewport
 * border is drawn over the layout. SetLayout unhooks those handlers again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing
{
    public class PViewportControl : IDrawingEditControl
    {
        /// <summary>
        /// The layout's control being wrapped; nearly every member dereferences it, so calls made
        /// before SetPViewport fail.
        /// </summary>
        public IDrawingEditControl Control;

        public LcPViewport lcPViewport;

        /// <summary>
        /// A fresh identifier generated for each instance at construction.
        /// </summary>
        public string Guid { get; } = System.Guid.NewGuid().ToString();
        private DocumentRuntime docRt;

        public LayoutRuntime LayoutRuntime;

        public DrawingEditRuntime DrawingEditRt { get; private set; }
        /// <summary>
        /// Lower-left X and Y in bottom-up pixels, then width in Z and height in W, as built by
        /// CalControlBox.
        /// </summary>
        internal Vector4 ControlBox;

        public void SendCommand(string cmdString)
        {

        }

        /// <summary>
        /// Read from LayoutRuntime on each access, so this is the layout's own renderer; OnRender
        /// therefore restores its viewport and scissor after drawing the viewport contents.
        /// </summary>
        private WebGLRenderer renderer => LayoutRuntime.renderer;

        public PViewportControl(DocumentRuntime docRt)
        {
            this.docRt = docRt;
        }
        public void MakeCurrent()
        {
        }

        /// <summary>
        /// World-to-screen scale of the layout canvas, used to size the box in pixels.
        /// </summary>
        public double LayoutScale { get => LayoutRuntime.Canvas2d.WcsToScrScale; }
        public void SetPViewport(DrawingEditRuntime drawingEditRt, LcPViewport ve, IDrawingEditControl Control, LayoutRuntime layRt)
        {
            this.Control = Control;
            this.lcPViewport = ve;
            this.DrawingEditRt = drawingEditRt;
            this.LayoutRuntime = layRt;

            // Only the mouse, size-change and render handlers are hooked, and SetLayout detaches
            // the same three.
            Control.AttachEvents(null, null, OnMouseEvent, null, null, null, OnSizeChanged, OnRender);

            // The box is computed before the scale change, from the viewport's bounding box.
            ControlBox = CalControlBox();
            // Must be balanced by DivideScale when leaving the viewport; calling it twice without
            // dividing compounds the layout factor.
            MulityScale();
        }

        /// <summary>
        /// Converts the viewport's world bounding box to a pixel rectangle and, as a side effect,
        /// stores that pixel size on the viewport. Example: a 100 by 50 box at scale 2 gives 200 by
        /// 100 pixels.
        /// </summary>
        private Vector4 CalControlBox()
        {
            var box = lcPViewport.GetBoundingBox();
            lcPViewport.Viewport.Width = box.Width * LayoutScale;
            lcPViewport.Viewport.Height = box.Height * LayoutScale;
            Vector2 center = LayoutRuntime.ConvertWcsToSrc(box.LeftBottom);
            // The converted lower-left corner is in top-down screen coordinates; subtracting from
            // the view height flips it to the bottom-up origin renderer viewports use, so Y 600 in
            // an 800-pixel view becomes 200.
            center.Y = LayoutRuntime.Control.ViewHeight - center.Y;
            return new Vector4(center.X, center.Y, lcPViewport.Viewport.Width, lcPViewport.Viewport.Height);
        }

        public void MulityScale()
        {
            lcPViewport.Viewport.Scale *= LayoutRuntime.Viewport.Scale;
        }

        public void DivideScale()
        {
            lcPViewport.Viewport.Scale /= LayoutRuntime.Viewport.Scale;
        }

        public void SetLayout()
        {
            Control.DetachEvents(null, null, OnMouseEvent, null, null, null, OnSizeChanged, OnRender);
        }

        /// <summary>
        /// Subscribers added through AttachEvents; the handlers hooked in SetPViewport raise
        /// mouseEvent, sizeChanged and onRender.
        /// </summary>
        internal event Action<string, MouseEventRuntime> mouseEvent;
        internal event Action<KeyEventRuntime> keyDown;
        internal event Action<KeyEventRuntime> keyUp;
        internal event Action<Bounds> sizeChanged;
        internal event Action onRender;
        internal event Action onInit;
        internal event Action onDestory;

        public long ViewportId => ViewPort.Id;
        public LcViewport ViewPort => lcPViewport.Viewport;
        public bool HoverEnabled { get; set; }
        public Vector2 TabMouseVecotr2 { get; set; }
        public bool IsCurrent { get => Control.IsCurrent; }
        /// <summary>
        /// Truncates the box size to whole pixels.
        /// </summary>
        public int ViewWidth { get => (int)ControlBox.Width; }
        public int ViewHeight { get => (int)ControlBox.Height; }
        public IDocumentEditor Editor { get => DrawingEditRt; }
        public bool IsActive => Control.IsActive;

        public string Title { get; set; }
        public IFloatCmdCtrl FloatCmdCtrl { get; set; }
        public System.ComponentModel.IContainer ShowContainer { get => Control.ShowContainer; }
        public Bounds EditorBounds => default(Bounds);

        /// <summary>
        /// Null handlers are skipped, so callers pass null for events they don't need; DetachEvents
        /// removes handlers the same way.
        /// </summary>
        public void AttachEvents(Action onInit, Action onDestory, Action<string, MouseEventRuntime> mouseEvent,
            Action<KeyEventRuntime> keyDown, Action<KeyEventRuntime> keyUp, Action<KeyEventRuntime> keyPress, Action<Bounds> sizeChanged, Action onRender)
        {
            if (mouseEvent != null)
            {
                this.mouseEvent += mouseEvent;
            }
            if (keyDown != null)
            {
                this.keyDown += keyDown;
            }
            if (keyUp != null)
            {
                this.keyUp += keyUp;
            }
            if (sizeChanged != null)
            {
                this.sizeChanged += sizeChanged;
            }
            if (onRender != null)
            {
                this.onRender += onRender;
            }
            if (onInit != null)
            {
                this.onInit += onInit;
            }
            if (onDestory != null)
            {
                this.onDestory += onDestory;
            }
        }

        public void DetachEvents(Action onInit, Action onDestory, Action<string, MouseEventRuntime> mouseEvent,
             Action<KeyEventRuntime> keyDown, Action<KeyEventRuntime> keyUp, Action<KeyEventRuntime> keyPress, Action<Bounds> sizeChanged, Action onRender)
        {
            if (mouseEvent != null)
            {
                this.mouseEvent -= mouseEvent;
            }
            if (keyDown != null)
            {
                this.keyDown -= keyDown;
            }
            if (keyUp != null)
            {
                this.keyUp -= keyUp;
            }
            if (sizeChanged != null)
            {
                this.sizeChanged -= sizeChanged;
            }
            if (onRender != null)
            {
                this.onRender -= onRender;
            }
            if (onInit != null)
            {
                this.onInit -= onInit;
            }
            if (onDestory != null)
            {
                this.onDestory -= onDestory;
            }
        }

        internal void OnMouseEvent(string type, MouseEventRuntime e)
        {
            // Top-left corner of the box in top-down screen coordinates. Example: view height 800,
            // box Y 100 and height 200 give a top at 500; with box X 100 a mouse at (150, 550)
            // becomes (50, 50).
            Vector2 point = new Vector2(ControlBox.X, Control.ViewHeight - (ControlBox.Y + ControlBox.W));
            // Works on a copy so the wrapped control's own event keeps layout coordinates.
            MouseEventRuntime evt =  e.Clone();
            evt.X -= (float)point.X;
            evt.Y -= (float)point.Y;
            mouseEvent?.Invoke(type, evt);
        }

        internal void OnSizeChanged(Bounds bounds)
        {
            sizeChanged?.Invoke(bounds);
        }

        /// <summary>
        /// Draws the viewport's contents clipped to its box, then its border across the full
        /// layout.
        /// </summary>
        internal void OnRender()
        {
            // With clipping on, the box is recomputed every frame so it follows the current layout
            // view.
            if (lcPViewport.IsClipOn)
            {
                ControlBox = CalControlBox();
            }

            double cx = ControlBox.X;
            double cy = ControlBox.Y;
            double cw = ControlBox.Z;
            double ch = ControlBox.W;
            // Viewport and scissor together keep the subscribers' drawing inside the box.
            renderer.setViewport(cx, cy, cw, ch);
            renderer.setScissor((int)cx, (int)cy, (int)cw, (int)ch);

            renderer.setScissorTest(true);
            onRender?.Invoke();

            // Restoring the full-view viewport and turning the scissor test off lets the layout
            // and the border draw outside the box.
            renderer.setViewport(0, 0, Control.ViewWidth, Control.ViewHeight);
            renderer.setScissor(0, 0, Control.ViewWidth, Control.ViewHeight);
            renderer.setScissorTest(false);

            // Works on a copy so the widths and the extended segment leave the viewport's stored
            // shape unchanged.
            var plCopy = lcPViewport.ActualShape.Clone();

            // Width falls as the layout camera zooms in: zoom 2 gives 10, zoom 0.5 gives 40.
            var lineWidth = 1.0 / LayoutRuntime.camera.zoom * 20;

            // A last segment that is not a Line2d is left as it is.
            var lastLine = (plCopy as Polyline2d).Curve2ds.LastOrDefault() as Line2d;

            if(lastLine != null)
            {
                Vector2 start = lastLine.Start;

                // Extends the last line past its end by half the stroke width, so a length of 100
                // with width 10 ends 105 from its start and the thick stroke reaches over the
                // closing corner.
                Vector2 end = lastLine.Start + lastLine.Dir * (lastLine.Length + lineWidth / 2);

                (plCopy as Polyline2d).Curve2ds[(plCopy as Polyline2d).Curve2ds.Count - 1] = new Line2d(start, end);
            }

            (plCopy as Polyline2d).LineWidths = new List<(double, double)>()
            {
                (lineWidth, lineWidth),
                (lineWidth, lineWidth),
                (lineWidth, lineWidth),
                (lineWidth, lineWidth),
            };

            // Drawn in white with a fresh Matrix3, which is the identity, so the shape's own
            // coordinates are used.
            LayoutRuntime.canvas2d.DrawCurve(new LcPaint { Color = Color.White}, plCopy, new Matrix3());
        }
        /// <summary>
        /// Popups, invoking, redraw, activation, text edit and tips forward straight to the wrapped
        /// control, so they act on the whole layout control, not only the box.
        /// </summary>
        public IPopupObject GetPopupObject(string type)
        {
            return Control.GetPopupObject(type);
        }

        public void Invoke(Action method)
        {
            Control.Invoke(method);
        }

        public IAsyncResult BeginInvoke(Action method)
        {
            return Control.BeginInvoke(method);
        }

        public Vector2 PointToScreen(Vector2 point)
        {
            // Reverses the shift in OnMouseEvent by adding the box's top-left corner back before
            // the wrapped control converts to screen coordinates.
            Vector2 p = new Vector2(ControlBox.X + point.X, Control.ViewHeight - ControlBox.Y - ControlBox.W + point.Y);

            return Control.PointToScreen(p);
        }

        public void PopupContextMenu(Action closedAction)
        {
        }

        public void ReDraw()
        {
            Control.ReDraw();
        }
        public void SetActive(bool isActive)
        {
            Control.SetActive(isActive);
        }
        public void SetTextEdit(bool isEdit)
        {
            Control.SetTextEdit(isEdit);
        }

        public void ShowGripMenus(ListEx<string> menus, Vector2 scrpos, Action<int> onClick)
        {
            Control.ShowGripMenus(menus, scrpos, onClick);
        }

        public void ShowHoverTip(object content)
        {
            Control.ShowHoverTip(content);
        }

        public void ShowInfo(string type, object info)
        {
            Control.ShowInfo(type, info);
        }

        public void ShowPosition(string point)
        {
            Control.ShowPosition(point);
        }

        public void StartInputModule(InputState inputState, string tipBoxName)
        {
        }

        public void EndInputModule()
        {
        }

        /// <summary>
        /// Gives a tuple whose four arrays are all null.
        /// </summary>
        public (bool[], bool[], bool[], string[]) GetInputTextBoxs()
        {
            return default((bool[], bool[], bool[], string[]));
        }

        /// <summary>
        /// Returns null, not an empty array.
        /// </summary>
        public IInputTextBox[] AddInputControls(int inputTextBoxNum)
        {
            return null;
        }

        public void RemoveInputControls(IInputTextBox[] inputTextBoxes)
        {
        }

        public void AddInputTipLabel(string labelText)
        {
        }

        public void RemoveInputTipLabel()
        {
        }

        /// <summary>
        /// Reports a width of zero.
        /// </summary>
        public double GetInputTipLabelWidth()
        {
            return 0;
        }

        public void AttachProcessKeyDown(Func<KeyEventRuntime, bool> keyDown)
        {
        }

        public void DetachProcessKeyDown(Func<KeyEventRuntime, bool> keyDown)
        {
        }

        public ICommandControl GetCommandBar()
        {
            return null;
        }

        public void SetGlControlFocus()
        {

        }

        public void CloseRelated3dForm(bool close3dWin = false)
        {
            
        }
    }
}
