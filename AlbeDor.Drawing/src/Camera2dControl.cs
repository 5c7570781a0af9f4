/*
 * Turns mouse and keyboard events from a viewport into panning and zooming of an orthographic
 * camera, and converts points between screen pixels and drawing coordinates. The constructor hooks
 * handlers into the viewport. Each mouse move or wheel event first refreshes the cached cursor
 * location, and the pan, zoom and draw-position math read it together with the camera's position
 * and zoom. A middle-button drag pans so the point grabbed at button-down stays under the cursor.
 * The wheel zooms about the cursor, and two VSpace presses close together ask a 3D document editor
 * to reset its camera.
 */
using System;

using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Core;

using ThreeJs4Net;

namespace AlbeDor.Drawing
{
    public class Camera2dControl : ICamera2dHelper
    {
        private IViewportControl viewControl;
        private OrthographicCamera camera;
        private bool isMouseDown;
        /// <summary>
        /// True when the current press uses the middle button; only then does a drag pan the view.
        /// </summary>
        private bool isMouseMid;

        public bool Enable { get; set; } = true;

        /// <summary>
        /// Cursor in raw screen pixels with y running downward, as last set by UpdateLoc.
        /// </summary>
        Vector2 mouseLocScr = new Vector2();
        /// <summary>
        /// Cursor relative to the viewport centre in pixels with y up: in an 800x600 view, a cursor
        /// at (600,100) gives (200,200). The pan, zoom and draw-position math read this.
        /// </summary>
        Vector2 mouseLoc = new Vector2();
        Vector2 mouseLocNDC = new Vector2();
        /// <summary>
        /// Drawing point under the cursor at button-down; panning keeps this point under the
        /// cursor.
        /// </summary>
        Vector2 mouseDwnDrawPosition = new Vector2();

        public double MaxZoom { get; set; } = Constants.MaxZoom;
        public double MinZoom { get; set; } = Constants.MinZoom;

        /// <summary>
        /// DateTime.MinValue means no release is recorded.
        /// </summary>
        private DateTime lastPressTime = DateTime.MinValue; // 上次按键时间
        private readonly int doubleClickTime = 500; // 双击间隔（毫秒）

        public Camera2dControl(IViewportControl viewControl, Camera camera)
        {
            this.viewControl = viewControl;
            this.camera = camera as OrthographicCamera;

            // Mouse events arrive by name and any name other than these four is ignored; the key
            // handlers are passed in directly.
            viewControl.AttachEvents(null, null, (ename, e) =>
            {
                switch (ename)
                {
                    case "Wheel":
                        MouseWheel(e);
                        break;
                    case "Move":
                        MouseMove(e);
                        break;
                    case "Down":
                        MouseDown(e);
                        break;
                    case "Up":
                        MouseUp(e);
                        break;
                }
            }, KeyDown, KeyUp, null, null, null);
        }

        private void MouseUp(MouseEventRuntime e)
        {
            isMouseDown = false;
        }

        private void MouseDown(MouseEventRuntime e)
        {
            isMouseDown = true;
            isMouseMid = e.Button == LcMouseButtons.Middle;
            // Fills the reused field instead of allocating. It uses the cursor location from the
            // last move or wheel event, since UpdateLoc is not called here.
            GetMouseDrawPosition(mouseDwnDrawPosition);
        }

        public Vector2 MouseDrawPosition => GetMouseDrawPosition();
        public Vector2 MouseScrPosition => GetMouseScrPosition();

        private void KeyDown(KeyEventRuntime e)
        {
            if (e.Key == LcKey.VSpace)
            {
                // A press counts as the second of a pair only if a release was recorded no more
                // than doubleClickTime milliseconds before it.
                if (lastPressTime != DateTime.MinValue)
                {
                    if ((DateTime.Now - lastPressTime).TotalMilliseconds <= doubleClickTime)
                    {
                        if (this.viewControl is IModel3DEditControl editControl)
                        {
                            if (editControl.Editor is IDocument3dEditor editor)
                            {
                                editor.ResetCamera();
                                // The timer is cleared when a reset happens; a release time
                                // older than the window is replaced by the next release.
                                lastPressTime = DateTime.MinValue;
                            }
                        }
                    }
                }
            }
        }

        private void KeyUp(KeyEventRuntime e)
        {
            if (e.Key == LcKey.VSpace)
            {
                // A release starts a new window only if none is open, so a second release inside
                // the window keeps the first release time and the window is measured from it.
                if (lastPressTime == DateTime.MinValue || (DateTime.Now - lastPressTime).TotalMilliseconds > doubleClickTime)
                    lastPressTime = DateTime.Now;
            }
        }

        private void MouseMove(MouseEventRuntime e)
        {
            // The location is refreshed even with no button down, so MouseDrawPosition and
            // MouseScrPosition stay current.
            UpdateLoc(e);

            if (isMouseDown && isMouseMid)
            {
                //平移视图
                if (!Enable)
                    return;

                // The current position already reflects camera moves from earlier events, so diff
                // is only the motion since the last event. For example, with a press at (10,5) and
                // the cursor now mapping to (12,5), camera X drops by 2 and the cursor maps back
                // to (10,5).
                var diff = GetMouseDrawPosition().Sub(mouseDwnDrawPosition);

                camera.position.X -= diff.X;
                camera.position.Y -= diff.Y;
            }
        }

        private void UpdateLoc(MouseEventRuntime e)
        {
            double x = e.Location.X;
            double y = e.Location.Y;
            mouseLocScr.Set(x, y);
            mouseLoc.Set(x - viewControl.ViewWidth / 2, viewControl.ViewHeight / 2 - y);

            // NDC maps the view to -1..1 with y up: with a width of 800, x=600 gives 0.5.
            x = x / (viewControl.ViewWidth / 2) - 1;
            y = -y / (viewControl.ViewHeight / 2) + 1;
            mouseLocNDC.Set(x, y);
        }

        private void MouseWheel1(MouseEventRuntime e)
        {
            if (!Enable)
                return;

            UpdateLoc(e);

            double deltaZoom = e.DeltaWheel / 1200d * Constants.ZoomSpeed;
            double scale = 1 + deltaZoom;
            var cameraZoom = camera.zoom;
            double zoom = cameraZoom * scale;
            if (zoom < MinZoom)
            {
                zoom = MinZoom;
            }
            if (zoom > MaxZoom)
            {
                zoom = MaxZoom;
            }
            scale = zoom / cameraZoom;
            deltaZoom = scale - 1;

            Vector2 cameraShift = mouseLoc.Clone().DivideScalar(cameraZoom).MultiplyScalar(deltaZoom);
            camera.position.Add(new Vector3(cameraShift, 0));
            camera.updateMatrixWorld(false);

            camera.zoom = zoom;
            camera.updateProjectionMatrix();
        }

        private void MouseWheel(MouseEventRuntime e)
        {
            if (!Enable)
                return;

            UpdateLoc(e);

            double deltaZoom = e.DeltaWheel / 1200d * Constants.ZoomSpeed;

            var cameraZoom = camera.zoom;
            // Adding in log space multiplies zoom by e^deltaZoom, so equal wheel steps in and out
            // cancel; a DeltaWheel of 120 gives a factor of e^(0.1*ZoomSpeed).
            double zoom = Math.Exp(Math.Log(camera.zoom) + deltaZoom);

            if (zoom < MinZoom)
            {
                zoom = MinZoom;
            }
            if (zoom > MaxZoom)
            {
                zoom = MaxZoom;
            }
            // After clamping, scale is the ratio actually applied and deltaZoom becomes 1-1/scale.
            // Going from zoom 1 to 2 with mouseLoc (100,0) shifts the camera by 50, and the cursor
            // still maps to camera+100.
            var scale = zoom / cameraZoom;
            deltaZoom = 1 - 1 / scale;

            // Moving the camera by offset/zoom * (1-1/ratio) keeps the drawing point under the
            // cursor fixed. This uses the old zoom, so it must run before camera.zoom is assigned.
            Vector2 cameraShift = mouseLoc.Clone().DivideScalar(camera.zoom).MultiplyScalar(deltaZoom);
            camera.position.Add(new Vector3(cameraShift, 0));

            // updateProjectionMatrix is what makes the new zoom take effect when the camera
            // renders.
            camera.zoom = zoom;
            camera.updateProjectionMatrix();
        }

        private Vector2 GetMouseDrawPosition(Vector2 target = null)
        {
            // A supplied target is overwritten and returned, so callers can reuse a vector instead
            // of allocating.
            target = target ?? new Vector2();
            target.X = camera.position.X;
            target.Y = camera.position.Y;
            // The draw position is the camera position plus the centre-relative cursor offset
            // divided by zoom.
            target.AddScaledVector(mouseLoc, 1D / camera.zoom);
            return target;
        }

        Vector3 GetMousePosition(Vector3 target)
        {
            target.X = camera.position.X;
            target.Y = camera.position.Y;
            target.X += mouseLoc.X * 1D / camera.zoom;
            target.Y += mouseLoc.Y * 1D / camera.zoom;
            return target;
        }

        private Vector2 GetMouseNDCPosition(Vector2 target = null)
        {
            target = target ?? new Vector2();
            target.Copy(mouseLocNDC);
            return target;
        }

        private Vector2 GetMouseScrPosition(Vector2 target = null)
        {
            target = target ?? new Vector2();
            target.Copy(mouseLocScr);
            return target;
        }

        #region 坐标转换
        public Vector2 ConvertDrawToScr(Vector2 point, Vector2 target = null)
        {
            target = target ?? new Vector2();

            // The offset from the camera in draw units is scaled by zoom into pixels and added to
            // the frustum half-extents, which serve as the screen centre. Y is subtracted because
            // screen y runs downward.
            var sub = point - camera.position.ToVector2();

            target.Set((camera.right - camera.left) / 2, (camera.top - camera.bottom) / 2);
            target.X += (sub.X * camera.zoom);
            target.Y -= (sub.Y * camera.zoom);

            return target;
        }

        public Vector2 ConvertScrToDraw(Vector2 point, Vector2 target = null)
        {
            target = target ?? new Vector2();

            var center = new Vector2((camera.right - camera.left) / 2, (camera.top - camera.bottom) / 2);
            // SubVectors writes point minus center into center itself, so sub and center are the
            // same vector.
            var sub = center.SubVectors(point, center);

            target.Set(camera.position.X, camera.position.Y);
            // This reverses ConvertDrawToScr: the pixel offset from the centre, divided by zoom,
            // is added to the camera position.
            double zoom = 1 / camera.zoom;
            target.X += (sub.X * zoom);
            target.Y -= (sub.Y * zoom);

            return target;
        }
        #endregion

        public void SetCamera(Camera camera)
        {
            // A camera that is not an OrthographicCamera leaves the field null, as in the
            // constructor.
            this.camera = camera as OrthographicCamera;
        }
    }
}
