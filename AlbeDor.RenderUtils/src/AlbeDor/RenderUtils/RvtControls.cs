/*
 * Moves a camera around a target point in response to mouse drags, the mouse wheel and arrow keys,
 * within configurable orbit, pan and zoom limits. onMouseEvent routes raw mouse events to
 * onMouseDown, onMouseMove, onMouseUp and onMouseWheel, and onKeyDown handles arrow keys. The
 * handlers record per-gesture pointer positions and turn pointer deltas into pending changes held
 * in sphericalDelta, panOffset and scale, then call update. update re-derives spherical
 * coordinates from the camera's offset to the target, applies and clamps the pending changes,
 * writes the camera position back and raises "change" when the pose moved by more than EPS. The
 * state property tracks the active drag and starts or stops KeyRepeatDisabler whenever it is set.
 */
using AlbeDor.MathLib;
using System;
using ThreeJs4Net;
using EventArgs = ThreeJs4Net.EventArgs;
using EventHandler = ThreeJs4Net.EventHandler;
using PerspectiveCamera = ThreeJs4Net.PerspectiveCamera;
using AlbeDor.Runtime;

namespace AlbeDor.RenderUtils
{
    /// <summary>
    /// Implements ILcCameraControls through the capitalised wrapper methods near the end, and uses
    /// EventDispatcher to raise "start", "change" and "end" to listeners added with
    /// AddEventListener.
    /// </summary>
    public class RvtControls : EventDispatcher, ILcCameraControls
    {
        /// <summary>
        /// Integer codes for the drag in progress; the mouse handlers here only ever assign NONE,
        /// ROTATE, DOLLY or PAN.
        /// </summary>
        private static class STATE
        {
            public const int NONE = -1;
            public const int ROTATE = 0;
            public const int DOLLY = 1;
            public const int PAN = 2;
            public const int TOUCH_ROTATE = 3;
            public const int TOUCH_PAN = 4;
            public const int TOUCH_DOLLY_PAN = 5;
            public const int TOUCH_DOLLY_ROTATE = 6;
        }
        public Vector3 Target { get { return target; } }

        /// <summary>
        /// Every assignment runs the setter, even when the value does not change: NONE stops
        /// KeyRepeatDisabler and any other value starts it. Clone also assigns through this setter.
        /// </summary>
        public int state
        {
            get => _state;
            set
            {
                _state = value;

                if(value == STATE.NONE)
                {
                    KeyRepeatDisabler.Stop();
                }
                else
                {
                    KeyRepeatDisabler.Start();
                }
            }
        }
        int _state = STATE.NONE; 

        /// <summary>
        /// The camera being driven; whether it is a PerspectiveCamera or an OrthographicCamera
        /// decides how pan and dolly behave.
        /// </summary>
        public Camera _object;
        public IGLControl glControl;

        public bool enabled = true;
        /// <summary>
        /// The orbit centre that update keeps the camera looking at. Target returns this same
        /// instance, so callers see in-place edits, but Clone swaps in a new vector.
        /// </summary>
        public Vector3 target;

        /// <summary>
        /// Clamp the orbit radius in update. Only perspective dolly changes the radius, because
        /// orthographic dolly changes zoom instead.
        /// </summary>
        public double minDistance = 0;
        public double maxDistance = double.MaxValue;

        /// <summary>
        /// Clamp camera zoom in orthographic dolly and in dynamicHandleMouseWheel.
        /// </summary>
        public double minZoom = 0;
        public double maxZoom = double.MaxValue;

        /// <summary>
        /// Phi is measured from the camera's up axis, so the default range 0..PI allows every
        /// elevation from straight above to straight below.
        /// </summary>
        public double minPolarAngle = 0;
        public double maxPolarAngle = Math.PI;

        /// <summary>
        /// With these defaults the wrap-and-clamp step in update leaves theta unchanged, so azimuth
        /// is effectively unrestricted.
        /// </summary>
        public double minAzimuthAngle = double.MinValue;
        public double maxAzimuthAngle = double.MaxValue;

        /// <summary>
        /// When damping is on, each update applies only dampingFactor of the pending rotation and
        /// pan and keeps the rest. The caller must keep calling update, for example once per frame,
        /// for the motion to settle.
        /// </summary>
        public bool enableDamping = false;
        public double dampingFactor = 0.05;

        public bool enableZoom = true;
        public double zoomSpeed = 1;

        public bool enableRotate = true;
        public double rotateSpeed = 1f;

        public bool enablePan = true;
        public double panSpeed = 1;
        public bool screenSpacePanning = true;
        /// <summary>
        /// Screen-pixel distance that one arrow-key press passes to pan.
        /// </summary>
        public double keyPanSpeed = 7;

        /// <summary>
        /// getAutoRotationAngle turns autoRotateSpeed into 2π/3600·speed radians per update call.
        /// At 2 that is 2π/1800 radians, so one full turn takes 1800 updates.
        /// </summary>
        public bool autoRotate = false;
        public double autoRotateSpeed = 2;



        /// <summary>
        /// Threshold for the squared position change and the approximate squared rotation angle
        /// that decide whether update raises "change".
        /// </summary>
        public double EPS = 0.000001;
        /// <summary>
        /// Overwritten from the camera position at the start of every update, so between calls it
        /// holds the last computed orbit. sphericalDelta holds the pending angle offsets, and
        /// update reads only its Theta and Phi.
        /// </summary>
        public Spherical spherical = new Spherical(1, 0, 0);
        public Spherical sphericalDelta = new Spherical(1, 0, 0);

        /// <summary>
        /// Pending radius multiplier from perspective dolly. update always resets it to 1, even
        /// when damping is on, so dolly is never damped.
        /// </summary>
        public double scale = 1;
        /// <summary>
        /// Pending world-space translation of the target built up by panLeft and panUp, and
        /// consumed (or decayed) by update.
        /// </summary>
        public Vector3 panOffset = new Vector3();


        /// <summary>
        /// Snapshot that reset restores, taken in the constructor and by saveState.
        /// </summary>
        public Vector3 target0;
        public Vector3 position0;
        public double zoom0;


        public object _domElementKeyEvents = null;


        /// <summary>
        /// Set by orthographic dolly so that update raises "change" even though position and
        /// orientation stay the same.
        /// </summary>
        public bool zoomChanged = false;

        /// <summary>
        /// Camera pose at the last "change" dispatch; update compares the current pose against
        /// these.
        /// </summary>
        private Vector3 _lastPosition = new Vector3();
        private Quaternion _lastQuaternion = new Quaternion(0, 0, 0, 1);


        /// <summary>
        /// Pointer positions for each gesture. Each move handler copies End into Start after
        /// applying the delta, so every delta covers one event, not the whole drag.
        /// </summary>
        public Vector2 rotateStart = new Vector2();
        public Vector2 rotateEnd = new Vector2();
        public Vector2 rotateDelta = new Vector2();

        public Vector2 panStart = new Vector2();
        public Vector2 panEnd = new Vector2();
        public Vector2 panDelta = new Vector2();

        public Vector2 dollyStart = new Vector2();
        public Vector2 dollyEnd = new Vector2();
        public Vector2 dollyDelta = new Vector2();

        public ListEx<object> pointers = new ListEx<object>();
        public JsObj<object> pointerPositions = new JsObj<object>();

        /// <summary>
        /// These event instances are reused for every dispatch and are shared with the source by
        /// Clone.
        /// </summary>
        public EventArgs _changeEvent = new EventArgs { type = "change" };
        public EventArgs _startEvent = new EventArgs { type = "start" };
        public EventArgs _endEvent = new EventArgs { type = "end" };

        /// <summary>
        /// Copies initTarget instead of keeping the caller's vector, snapshots the reset pose,
        /// subscribes onMouseEvent and onKeyDown, then calls update so the camera is immediately
        /// placed on its orbit and aimed at the target.
        /// </summary>
        public RvtControls(Camera _object, IGLControl glControl, Vector3 initTarget = null)
        {
            this._object = _object;
            this.glControl = glControl;

            this.enabled = true;
            target = new Vector3();
            if (initTarget != null)
            {
                target.Copy(initTarget);
            }

            this.minDistance = 0;
            this.maxDistance = double.MaxValue;
            this.minZoom = 0;
            this.maxZoom = double.MaxValue;
            this.minPolarAngle = 0;
            this.maxPolarAngle = Math.PI;
            this.minAzimuthAngle = double.MinValue;
            this.maxAzimuthAngle = double.MaxValue;
            this.enableDamping = false;
            this.dampingFactor = 0.05;
            this.enableZoom = true;
            this.zoomSpeed = 1.0f;
            this.enableRotate = true;
            this.rotateSpeed = 1.0f;
            this.enablePan = true;
            this.panSpeed = 1.0f;
            this.screenSpacePanning = true;
            this.keyPanSpeed = 7.0f;
            this.autoRotate = false;
            this.autoRotateSpeed = 2.0f;
            this.target0 = this.target.Clone();
            this.position0 = this._object.position.Clone();
            this.zoom0 = this._object.zoom;

            _domElementKeyEvents = null;


            glControl.AttachEvents(null, null, onMouseEvent, onKeyDown, null, null, null, null);
            
            this.update();
        }

        /// <summary>
        /// Both angles come from the last update, not from the live camera.
        /// </summary>
        public double getPolarAngle() => this.spherical.Phi;
        public double getAzimuthalAngle() => this.spherical.Theta;
        /// <summary>
        /// Unlike the angle getters, this is computed from the live camera position.
        /// </summary>
        public double getDistance() => this._object.position.DistanceTo(this.target);
        /// <summary>
        /// Ends any drag through the state setter, which stops KeyRepeatDisabler; no "end" event is
        /// raised.
        /// </summary>
        public void clearState()
        {
            this.state = STATE.NONE;
        }

        public void saveState()
        {
            this.target0.Copy(this.target);
            this.position0.Copy(this._object.position);
            this.zoom0 = this._object.zoom;
        }

        /// <summary>
        /// Restores the snapshot and raises "change", then update may raise a second "change" if
        /// the restored pose differs from the last recorded one. Finally it drops any drag state.
        /// </summary>
        public void reset()
        {
            this.target.Copy(this.target0);
            this._object.position.Copy(this.position0);
            this._object.zoom = this.zoom0;

            this._object.updateProjectionMatrix();

            this.dispatchEvent(this._changeEvent);

            this.update();

            this.state = STATE.NONE;
        }


        /// <summary>
        /// Returns true only when it dispatched "change". All pending input (sphericalDelta,
        /// panOffset, scale) is applied here, so the handlers call this after every gesture step.
        /// </summary>
        public bool update()
        {
            Vector3 offset = new Vector3();

            // Rotates the camera's up vector onto +Y so that phi is measured from the camera's own
            // up axis, even after Focus sets a custom up. quatInverse maps the result back to
            // world space.
            Quaternion quat = new Quaternion(0, 0, 0, 1).SetFromUnitVectors(this._object.up, new Vector3(0, 1, 0));

            Quaternion quatInverse = quat.Clone().Invert();

            Vector3 lastPosition = this._lastPosition;

            Quaternion lastQuaternion = this._lastQuaternion;

            double TWO_PI = 2 * Math.PI;

            var position = this._object.position;

            // offset is the camera position relative to the target, rotated into the Y-up frame
            // before it is converted to spherical.
            offset.Copy(position).Sub(this.target);

            offset.ApplyQuaternion(quat);

            this.spherical.SetFromVector3(offset);

            // Auto-rotation is added only while no drag is active, so it pauses during user
            // rotation.
            if (this.autoRotate && this.state == STATE.NONE)
            {
                this.rotateLeft(this.getAutoRotationAngle());
            }

            if (this.enableDamping)
            {
                this.spherical.Theta += this.sphericalDelta.Theta * this.dampingFactor;
                this.spherical.Phi += this.sphericalDelta.Phi * this.dampingFactor;
            }
            else
            {
                this.spherical.Theta += this.sphericalDelta.Theta;
                this.spherical.Phi += this.sphericalDelta.Phi;
            }

            // restrict theta to be between desired limits
            double min = this.minAzimuthAngle;
            double max = this.maxAzimuthAngle;

            // Wraps finite limits into -π..π. When min > max after wrapping, the allowed arc
            // crosses ±π. Example: min 2.79, max -2.79, midpoint 0. Theta 1.0 lies above the
            // midpoint and becomes max(2.79, 1.0) = 2.79, and theta -1.0 becomes min(-2.79, -1.0)
            // = -2.79.
            if (MathEx.IsFinite(min) && MathEx.IsFinite(max))
            {
                if (min < -Math.PI)
                    min += TWO_PI;
                else if (min > Math.PI)
                    min -= TWO_PI;

                if (max < -Math.PI)
                    max += TWO_PI;
                else if (max > Math.PI)
                    max -= TWO_PI;

                if (min <= max)
                {
                    this.spherical.Theta = Math.Max(min, Math.Min(max, this.spherical.Theta));
                }
                else
                {
                    this.spherical.Theta = (this.spherical.Theta > (min + max) / 2.0) ?
                        Math.Max(min, this.spherical.Theta) :
                        Math.Min(max, this.spherical.Theta);
                }
            }


            // restrict phi to be between desired limits
            this.spherical.Phi = Math.Max(this.minPolarAngle, Math.Min(this.maxPolarAngle, this.spherical.Phi));
            // Runs after phi is clamped, and the dolly scale is applied before the distance clamp,
            // so a dolly cannot push past the limits. Example: radius 10 times scale 1/0.95 gives
            // ≈10.53, which maxDistance 10 brings back to 10.
            this.spherical.MakeSafe(null);
            this.spherical.Radius *= this.scale;

            // restrict radius to be between desired limits
            this.spherical.Radius = Math.Max(this.minDistance, Math.Min(this.maxDistance, this.spherical.Radius));

            // move target to panned location

            if (this.enableDamping)
            {
                // With damping, only dampingFactor of the pending pan moves the target on this
                // call.
                this.target.AddScaledVector(this.panOffset, this.dampingFactor);
            }
            else
            {
                this.target.Add(this.panOffset);
            }

            // Rebuilds the offset from the clamped spherical, rotates it back out of the Y-up
            // frame and places the camera at target + offset.
            offset.SetFromSpherical(this.spherical);

            offset.ApplyQuaternion(quatInverse);

            position.Copy(this.target).Add(offset);

            // LookAt must follow the position write so the orientation matches the new position.
            this._object.LookAt(this.target);

            // Decays what is left pending. With factor 0.05, 95% remains after each call, so the
            // applied steps shrink geometrically and the motion eases out.
            if (this.enableDamping)
            {
                this.sphericalDelta.Theta *= (1 - this.dampingFactor);
                this.sphericalDelta.Phi *= (1 - this.dampingFactor);
                this.panOffset.MulScalar(1 - this.dampingFactor);
            }
            else
            {
                this.sphericalDelta.Set(0, 0, 0);
                this.panOffset.Set(0, 0, 0);
            }

            this.scale = 1;

            // update condition is:
            // min(camera displacement, camera rotation in radians)^2 > EPS
            // using small-angle approximation cos(x/2) = 1 - x^2 / 8

            if (this.zoomChanged ||
                lastPosition.DistanceToSquared(this._object.position) > this.EPS ||
                8 * (1 - lastQuaternion.Dot(this._object.quaternion)) > this.EPS)
            {
                #region

                // Listeners get "change" only when the pose has moved past EPS or the zoom
                // changed, not on every call.
                this.dispatchEvent(this._changeEvent);

                // Records the dispatched pose so that the next call compares against it.
                lastPosition.Copy(this._object.position);
                lastQuaternion.Copy(this._object.quaternion);
                this.zoomChanged = false;

                return true;

                #endregion
            }

            return false;
        }


        /// <summary>
        /// Detaches the same handlers that the constructor attached.
        /// </summary>
        public void dispose()
        {
            glControl.DetachEvents(null, null, onMouseEvent, onKeyDown, null, null, null, null);
        }

        private double getAutoRotationAngle()
        {
            return 2 * Math.PI / 60 / 60 * this.autoRotateSpeed;
        }

        /// <summary>
        /// zoomSpeed 1 gives 0.95 and zoomSpeed 2 gives 0.9025. dollyIn multiplies by this value
        /// and dollyOut divides by it.
        /// </summary>
        private double getZoomScale()
        {
            return Math.Pow(0.95, this.zoomSpeed);
        }

        /// <summary>
        /// Both rotate helpers only add to the pending sphericalDelta, which takes effect at the
        /// next update.
        /// </summary>
        private void rotateLeft(double angle)
        {
            this.sphericalDelta.Theta -= angle;
        }

        private void rotateUp(double angle)
        {
            this.sphericalDelta.Phi -= angle;
        }

        /// <summary>
        /// Column 0 of the camera's matrix is its local right axis. Negating it makes a positive
        /// distance move the target toward the camera's left.
        /// </summary>
        private void panLeft(double distance, Matrix4 objectMatrix)
        {
            Vector3 v = new Vector3();

            v.SetFromMatrixColumn(objectMatrix, 0); // get X column of objectMatrix
            v.MulScalar(-distance);

            this.panOffset.Add(v);
        }

        /// <summary>
        /// With screenSpacePanning the camera's Y column is used, so the pan follows the screen's
        /// up. Otherwise up × right gives a direction at right angles to the camera's up, so
        /// vertical drags move the target across that plane.
        /// </summary>
        private void panUp(double distance, Matrix4 objectMatrix)
        {
            Vector3 v = new Vector3();

            if (this.screenSpacePanning)
            {
                v.SetFromMatrixColumn(objectMatrix, 1);
            }
            else
            {
                v.SetFromMatrixColumn(objectMatrix, 0);
                v.CrossVectors(_object.up, v);
            }

            v.MulScalar(distance);

            this.panOffset.Add(v);
        }

        /// <summary>
        /// Converts a pixel delta into a world-space pan. For a perspective camera,
        /// distance·tan(fov/2) is half the visible height at the target. Example: distance 10 and
        /// fov 90 give half-height 10, so a 50 px drag on a 500 px tall view pans 2·50·10/500 = 2
        /// units. For an orthographic camera the visible width or height divided by zoom is scaled
        /// by the share of the view that the drag covers.
        /// </summary>
        private void pan(double deltaX, double deltaY)
        {
            Vector3 offset = new Vector3();

            var bounds = glControl.EditorBounds;

            if (_object is PerspectiveCamera)
            {
                var camera = _object as PerspectiveCamera;
                // perspective
                var position = camera.position;
                offset.Copy(position).Sub(this.target);
                var targetDistance = offset.Length();

                // half of the fov is center to top of screen
                targetDistance *= Math.Tan(camera.fov / 2 * Math.PI / 180.0);

                // we use only clientHeight here so aspect ratio does not distort speed
                this.panLeft(2 * deltaX * targetDistance / bounds.Height, camera.matrix);
                this.panUp(2 * deltaY * targetDistance / bounds.Height, camera.matrix);
            }
            else if (_object is OrthographicCamera)
            {
                // orthographic
                var camera = _object as OrthographicCamera;
                this.panLeft(
                    deltaX * (camera.right - camera.left) / camera.zoom / bounds.Width, 
                    camera.matrix
                );

                this.panUp(
                    deltaY * (camera.top - camera.bottom) / camera.zoom / bounds.Height, 
                    camera.matrix
                );
            }
            else
            {
                // camera neither orthographic nor perspective
                console.warn("WARNING: OrbitControls.js encountered an unknown camera type - pan disabled.");
                // Any other camera type turns panning off for good, until something sets enablePan
                // again.
                this.enablePan = false;
            }
        }
        /// <summary>
        /// Perspective: dividing scale by 0.95 makes the radius about 5.3% larger, so the camera
        /// moves away. Orthographic: zoom times 0.95, clamped, widens the view. zoomChanged makes
        /// update report it.
        /// </summary>
        private void dollyOut(double dollyScale)
        {
            if (_object is PerspectiveCamera)
            {
                scale /= dollyScale;
            }
            else if (_object is OrthographicCamera)
            {
                _object.zoom = Math.Max(this.minZoom, Math.Min(this.maxZoom, _object.zoom * dollyScale));
                _object.updateProjectionMatrix();
                this.zoomChanged = true;
            }
            else
            {
                console.warn("WARNING: OrbitControls.js encountered an unknown camera type - dolly/zoom disabled.");
                this.enableZoom = false;
            }
        }

        /// <summary>
        /// The mirror of dollyOut: the radius shrinks or the orthographic zoom grows by the same
        /// factor.
        /// </summary>
        private void dollyIn(double dollyScale)
        {
            if (_object is PerspectiveCamera)
            {
                scale *= dollyScale;
            }
            else if (_object is OrthographicCamera)
            {
                _object.zoom = Math.Max(this.minZoom, Math.Min(this.maxZoom, _object.zoom / dollyScale));
                _object.updateProjectionMatrix();
                this.zoomChanged = true;
            }
            else
            {
                console.warn("WARNING: OrbitControls.js encountered an unknown camera type - dolly/zoom disabled.");
                this.enableZoom = false;
            }

        }
        /// <summary>
        /// The three MouseDown helpers only record where the drag starts; the matching move
        /// handlers compute deltas from here.
        /// </summary>
        private void handleMouseDownRotate(MouseEventRuntime e)
        {
            this.rotateStart.Set(e.X, e.Y);
        }

        private void handleMouseDownDolly(MouseEventRuntime e)
        {
            this.dollyStart.Set(e.X, e.Y);
        }

        private void handleMouseDownPan(MouseEventRuntime e)
        {
            this.panStart.Set(e.X, e.Y);
        }

        /// <summary>
        /// Dragging across the full view height gives one full turn. Both axes divide by the height
        /// so that aspect ratio does not change speed. Example: 100 px on a 500 px view gives
        /// 2π·0.2 ≈ 1.26 radians.
        /// </summary>
        private void handleMouseMoveRotate(MouseEventRuntime e)
        {
            this.rotateEnd.Set(e.X, e.Y);
            this.rotateDelta.SubVectors(this.rotateEnd, this.rotateStart).MultiplyScalar(this.rotateSpeed);
            var bounds = glControl.EditorBounds;
            this.rotateLeft(2 * Math.PI * this.rotateDelta.X / bounds.Height);
            this.rotateUp(2 * Math.PI * this.rotateDelta.Y / bounds.Height);
            this.rotateStart.Copy(this.rotateEnd);
            this.update();

        }

        /// <summary>
        /// Only the sign of the Y delta matters, so each move event gives one fixed zoom step
        /// however far the pointer moved. A zero Y delta changes nothing.
        /// </summary>
        private void handleMouseMoveDolly(MouseEventRuntime e)
        {
            this.dollyEnd.Set(e.X, e.Y);
            this.dollyDelta.SubVectors(this.dollyEnd, this.dollyStart);
            if (this.dollyDelta.Y > 0)
            {
                this.dollyOut(this.getZoomScale());
            }
            else if (this.dollyDelta.Y < 0)
            {
                this.dollyIn(this.getZoomScale());
            }
            this.dollyStart.Copy(this.dollyEnd);
            this.update();
        }
        /// <summary>
        /// Scales the pixel delta by panSpeed before pan converts it to world units.
        /// </summary>
        private void handleMouseMovePan(MouseEventRuntime e)
        {
            this.panEnd.Set(e.X, e.Y);
            this.panDelta.SubVectors(this.panEnd, this.panStart).MultiplyScalar(this.panSpeed);
            this.pan(this.panDelta.X, this.panDelta.Y);
            this.panStart.Copy(this.panEnd);
            this.update();
        }


        /// <summary>
        /// Zooms by changing camera.zoom and shifts the camera and target toward the cursor so that
        /// the view zooms about the pointer. The local variable scale hides the field of the same
        /// name, so the pending dolly scale is not touched here.
        /// </summary>
        private void dynamicHandleMouseWheel(MouseEventRuntime e)
        {
            Vector2 relativePosition = new Vector2();
            // Normalised device coordinates: X goes from -1 at the left edge to 1 at the right,
            // and Y is flipped so that the top is 1.
            relativePosition.X = (e.X / glControl.EditorBounds.Width) * 2 - 1;
            relativePosition.Y = -(e.Y / glControl.EditorBounds.Height) * 2 + 1;

            // Example: DeltaY 120 gives dy 0.1 and a zoom factor of 1.1.
            double dy = e.DeltaY / 1200.0f;

            var scale = 1 + dy;

            double Newzoom = this._object.zoom * scale;
            if (Newzoom < this.minZoom) Newzoom = this.minZoom;
            if (Newzoom > this.maxZoom) Newzoom = this.maxZoom;
            // After clamping, the factor is recomputed from the zoom that is actually reached.
            // Example: zoom 9.5, maxZoom 10, factor 1.1 gives 10.45, clamped to 10, so the factor
            // becomes ≈1.0526 and dx ≈ 0.0526.
            scale = Newzoom / this._object.zoom;
            double dx = scale - 1;

            {
                // The 3×3 parts of the inverse projection and the world matrix take the cursor
                // direction into camera space and then into world space, without translation.
                // Moving the camera and the target by the same vector keeps their relative offset.
                Vector3 panVector = new Vector3(relativePosition.X, relativePosition.Y, 0.0);
                var inverseProjection = this._object.projectionMatrixInverse;
                panVector.ApplyMatrix3(new Matrix3().SetFromMatrix4(inverseProjection));
                panVector.ApplyMatrix3(new Matrix3().SetFromMatrix4(_object.matrixWorld));

                this._object.position.AddScaledVector(panVector, dx);
                this.target.AddScaledVector(panVector, dx);


                this._object.zoom *= scale;
            }

            // The matrices are refreshed with the new zoom and position before update reads the
            // camera.
            _object.updateMatrix();
            _object.updateMatrixWorld(false);
            _object.updateProjectionMatrix();

            this.update();
        }
        /// <summary>
        /// Positive DeltaY dollies in and negative dollies out, changing the pending scale or the
        /// orthographic zoom instead of moving toward the cursor.
        /// </summary>
        private void handleMouseWheel(MouseEventRuntime e)
        {
            if (e.DeltaY > 0)
            {
                this.dollyIn(this.getZoomScale());
            }
            else if (e.DeltaY < 0)
            {
                this.dollyOut(this.getZoomScale());
            }
            this.update();
        }

        /// <summary>
        /// Control+arrow rotates by the angle of a one-pixel drag times rotateSpeed; a plain arrow
        /// pans keyPanSpeed pixels. Modifiers are compared by equality, so Control with another
        /// modifier takes the pan branch. Other keys skip update.
        /// </summary>
        private void handleKeyDown(KeyEventRuntime e)
        {
            var bounds = glControl.EditorBounds;

            bool needsUpdate = false;

            switch (e.KeyCode)
            {
                case Keys.Up:
                    if (e.KeyModifiers == LcKeyModifiers.Control)
                    {
                        this.rotateUp(2 * Math.PI * this.rotateSpeed / bounds.Height);
                    }
                    else
                    {
                        this.pan(0, this.keyPanSpeed);
                    }
                    needsUpdate = true;
                    break;

                case Keys.Down:
                    if (e.KeyModifiers == LcKeyModifiers.Control)
                    {
                        this.rotateUp(-2 * Math.PI * this.rotateSpeed / bounds.Height);
                    }
                    else
                    {
                        this.pan(0, -this.keyPanSpeed);
                    }
                    needsUpdate = true;
                    break;

                case Keys.Left:
                    if (e.KeyModifiers == LcKeyModifiers.Control)
                    {
                        this.rotateLeft(2 * Math.PI * this.rotateSpeed / bounds.Height);
                    }
                    else
                    {
                        this.pan(this.keyPanSpeed, 0);
                    }
                    needsUpdate = true;
                    break;

                case Keys.Right:
                    if (e.KeyModifiers == LcKeyModifiers.Control)
                    {
                        this.rotateLeft(-2 * Math.PI * this.rotateSpeed / bounds.Height);
                    }
                    else
                    {
                        this.pan(-this.keyPanSpeed, 0);
                    }
                    needsUpdate = true;
                    break;
            }
            if (needsUpdate)
            {
                this.update();
            }
        }

        private void handleTouchStartRotate()
        {
        }

        private void handleTouchStartPan()
        {
        }

        private void handleTouchStartDolly()
        {
        }
        private void handleTouchStartDollyPan()
        {
            if (enableZoom) this.handleTouchStartDolly();

            if (enablePan) this.handleTouchStartPan();
        }

        private void handleTouchStartDollyRotate()
        {
            if (enableZoom) this.handleTouchStartDolly();

            if (enableRotate) this.handleTouchStartRotate();
        }

        private void handleTouchMoveRotate(object e)
        {
        }

        private void handleTouchMovePan(object e)
        {
        }

        private void handleTouchMoveDolly(object e)
        {
        }

        private void handleTouchMoveDollyPan(object e)
        {
            if (this.enableZoom) this.handleTouchMoveDolly(e);

            if (this.enablePan) this.handleTouchMovePan(e);
        }

        private void handleTouchMoveDollyRotate(object e)
        {
            if (this.enableZoom) this.handleTouchMoveDolly(e);

            if (this.enableRotate) this.handleTouchMoveRotate(e);
        }


        //
        // event handlers - FSM: listen for events and reset state
        //
        private void onPointerDown(object e)
        {
        }
        private void onPointerMove(object e)
        {
        }

        //
        // PUBLIC METHODS
        //


        public void onMouseEvent(string type, MouseEventRuntime e)
        {
            if (type == "Down")
            {
                onMouseDown(e);
            }
            else if (type == "Move")
            {
                onMouseMove(e);
            }
            else if (type == "Up")
            {
                onMouseUp(e);
            }
            else if (type == "Wheel")
            {
                onMouseWheel(e);
            }


        }

        /// <summary>
        /// Middle button pans; Shift+Middle and Shift+Right rotate; Control+Middle dollies. A
        /// disabled feature returns before state changes. Left and unmodified Right leave state as
        /// it was, so start is still raised if an earlier drag state is active.
        /// </summary>
        public void onMouseDown(MouseEventRuntime e)
        {
            if (!this.enabled) return;

            switch (e.Button)
            {
                case LcMouseButtons.Middle:
                    if (e.KeyModifiers == LcKeyModifiers.Shift)
                    { 
                        if ( this.enableRotate == false ) return;

                        this.handleMouseDownRotate( e );

                        this.state = STATE.ROTATE;
                    }
                    else if( e.KeyModifiers == LcKeyModifiers.Control )
                    {
                        if ( this.enableZoom == false ) return;

                        this.handleMouseDownDolly( e );

                        this.state = STATE.DOLLY;
                    } 
                    else 
                    {
                        if ( this.enablePan == false ) return;

                        this.handleMouseDownPan( e );

                        this.state = STATE.PAN;
                    }


                    break;


                case LcMouseButtons.Right: 
                    if ( e.KeyModifiers == LcKeyModifiers.Shift)
                    { 

                        if ( this.enableRotate == false ) return;

                        this.handleMouseDownRotate( e );

                        this.state = STATE.ROTATE;
                    }


                    break;

                case LcMouseButtons.Left:
                    break;

                default:
                    this.state = STATE.NONE;

                    break;
            }

            if ( this.state != STATE.NONE ) {

                this.dispatchEvent( this._startEvent );

            }
        }
        /// <summary>
        /// Any button release ends the drag and raises end, even when no drag had started.
        /// </summary>
        public void onMouseUp(MouseEventRuntime e)
        {
            if ( this.enabled == false ) return;

            this.state = STATE.NONE;
            this.dispatchEvent( this._endEvent );

        }

        /// <summary>
        /// Checks the enable flags again because they can be switched off in the middle of a drag;
        /// outside a drag state, moves are ignored.
        /// </summary>
        public void onMouseMove(MouseEventRuntime e)
        {
            if ( this.enabled == false) return;

            switch ( this.state ) {

                default:
                    return;

                case STATE.ROTATE:
                    if ( this.enableRotate == false ) return;

                    this.handleMouseMoveRotate( e );

                    break;

                case STATE.DOLLY:
                    if ( this.enableZoom== false ) return;

                    this.handleMouseMoveDolly( e );

                    break;

                case STATE.PAN:
                    if ( this.enablePan == false ) return;

                    this.handleMouseMovePan( e );

                    break;

            }
        }
        public void onMouseWheel(MouseEventRuntime e)
        {
            //can be called from the 2D editor. then block _state =! NONE
            if(!enabled || !enableZoom || (state != STATE.NONE)) 
                return;

            // The wheel is a complete gesture, so start and end wrap one zoom step.
            this.dispatchEvent(this._startEvent);

            {
                this.dynamicHandleMouseWheel(e);
            }

            this.dispatchEvent(this._endEvent);


        }
        /// <summary>
        /// Requires enablePan even for Control+arrow rotation.
        /// </summary>
        public void onKeyDown(KeyEventRuntime e)
        {
            if ( this.enabled == false || this.enablePan == false ) return;

            this.handleKeyDown( e );
        }

        /// <summary>
        /// These setters do not change state. While disabled, onMouseUp returns early, so a drag
        /// already in progress keeps its state until ClearState.
        /// </summary>
        public void Enable(bool enabled)
        {
            this.enabled = enabled;

        }

        public void EnableTranslate(bool enabled)
        {
            this.enablePan = enabled;
        }

        public void EnableRotate(bool enabled)
        {
            this.enableRotate = enabled;
        }

        public void EnableScale(bool enabled)
        {
            this.enableZoom = enabled;
        }

        /// <summary>
        /// The event types raised here are "start", "change" and "end".
        /// </summary>
        public void AddEventListener(string type, EventHandler listener)
        {
            addEventListener(type, listener);
        }

        public void Dispose()
        {
            dispose();
        }

        /// <summary>
        /// Drops update's result, which tells whether "change" was raised.
        /// </summary>
        public void Update()
        {
            update();
        }

        public void ClearState()
        {
            clearState();
        }

        /// <summary>
        /// Puts the camera at center + normal·(bounding box diagonal), which is exactly that far
        /// away when normal is unit length. Example: a box from (0,0,0) to (2,2,1) has diagonal 3,
        /// so the camera sits 3 units along normal. It then derives a new up vector from the
        /// screen's right axis.
        /// </summary>
        public void Focus(Vector3 center, Vector3 normal, Box3 boundingBox)
        {
            double boundingBoxLength = boundingBox.Max.DistanceTo(boundingBox.Min);

            Vector3 cameraPos = center.Clone().AddScaledVector(normal, boundingBoxLength);
            _object.position.Copy(cameraPos);

            target.Copy(center);

            _object.LookAt(center.X, center.Y, center.Z);

            _object.updateMatrix();
            _object.updateMatrixWorld(false);
            _object.updateProjectionMatrix();

            _object.getWorldDirection(null);
            //カメラ中央の座標を求める

            Vector3 up = new Vector3(0, 1, 0);
            Vector3 xRight = new Vector3(1, 0, 0);

            Vector3 screenCenter = new Vector3(0, 0, 0);

            // Unproject changes these vectors in place; the difference between the NDC right point
            // and the screen centre, taken in world space, gives the screen's right direction.
            up.Unproject(_object);
            var pos2 = xRight.Unproject(_object);
            var pos1 = screenCenter.Unproject(_object);

            var right = (pos2 - pos1).Normalize();

            // normal × right becomes camera.up, which update later uses as the pole for phi and
            // theta.
            var newUp = normal.Clone().Cross(right);

            _object.up.Copy(newUp);

            _object.updateMatrix();
            _object.updateMatrixWorld(false);
            _object.updateProjectionMatrix();

            // This path redraws directly and raises no change event; the spherical state is
            // refreshed only at the next update.
            glControl.ReDraw();
        }

        /// <summary>
        /// Copies settings and transient gesture state from an OrbitControls, SuControls or
        /// RvtControls source; any other source is ignored. Vectors are cloned, but the event
        /// objects are shared by reference. _object, glControl and the last dispatched pose are not
        /// copied, so this instance keeps its own camera and subscriptions.
        /// </summary>
        public void Clone(ILcCameraControls source)
        {
            if (source is OrbitControls)
            {
                var orb = (OrbitControls)source;

                this.enabled = orb.enabled;
                this.target = orb.target.Clone();
                this.minDistance = orb.minDistance;
                this.maxDistance = orb.maxDistance;
                this.minZoom = orb.minZoom;
                this.maxZoom = orb.maxZoom;
                this.minPolarAngle = orb.minPolarAngle;
                this.maxPolarAngle = orb.maxPolarAngle;
                this.minAzimuthAngle = orb.minAzimuthAngle;
                this.maxAzimuthAngle = orb.maxAzimuthAngle;
                this.enableDamping = orb.enableDamping;
                this.dampingFactor = orb.dampingFactor;
                this.enableZoom = orb.enableZoom;
                this.zoomSpeed = orb.zoomSpeed;
                this.enableRotate = orb.enableRotate;
                this.rotateSpeed = orb.rotateSpeed;
                this.enablePan = orb.enablePan;
                this.panSpeed = orb.panSpeed;
                this.screenSpacePanning = orb.screenSpacePanning;
                this.keyPanSpeed = orb.keyPanSpeed;
                this.autoRotate = orb.autoRotate;
                this.autoRotateSpeed = orb.autoRotateSpeed;
                this.target0 = orb.target0.Clone();
                this.position0 = orb.position0.Clone();
                this.zoom0 = orb.zoom0;
                this._domElementKeyEvents = orb._domElementKeyEvents;
                // Assigned through the state setter, so copying a drag state starts
                // KeyRepeatDisabler and copying NONE stops it.
                this.state = orb.state;
                this.EPS = orb.EPS;
                this.spherical = orb.spherical.Clone();
                this.sphericalDelta = orb.sphericalDelta.Clone();
                this.scale = orb.scale;
                this.panOffset = orb.panOffset.Clone();
                this.zoomChanged = orb.zoomChanged;
                this.rotateStart = orb.rotateStart.Clone();
                this.rotateEnd = orb.rotateEnd.Clone();
                this.rotateDelta = orb.rotateDelta.Clone();
                this.panStart = orb.panStart.Clone();
                this.panEnd = orb.panEnd.Clone();
                this.panDelta = orb.panDelta.Clone();
                this.dollyStart = orb.dollyStart.Clone();
                this.dollyEnd = orb.dollyEnd.Clone();
                this.dollyDelta = orb.dollyDelta.Clone();
                this.pointers = orb.pointers.Clone();
                this.pointerPositions = orb.pointerPositions.clone();
                this._changeEvent = orb._changeEvent;
                this._startEvent= orb._startEvent;
                this._endEvent= orb._endEvent;
            }
            else if(source is SuControls)
            {
                // The same field-by-field copy as the branch above, reading from a SuControls
                // source.
                var su = (SuControls)source;

                this.enabled = su.enabled;
                this.target = su.target.Clone();
                this.minDistance = su.minDistance;
                this.maxDistance = su.maxDistance;
                this.minZoom = su.minZoom;
                this.maxZoom = su.maxZoom;
                this.minPolarAngle = su.minPolarAngle;
                this.maxPolarAngle = su.maxPolarAngle;
                this.minAzimuthAngle = su.minAzimuthAngle;
                this.maxAzimuthAngle = su.maxAzimuthAngle;
                this.enableDamping = su.enableDamping;
                this.dampingFactor = su.dampingFactor;
                this.enableZoom = su.enableZoom;
                this.zoomSpeed = su.zoomSpeed;
                this.enableRotate = su.enableRotate;
                this.rotateSpeed = su.rotateSpeed;
                this.enablePan = su.enablePan;
                this.panSpeed = su.panSpeed;
                this.screenSpacePanning = su.screenSpacePanning;
                this.keyPanSpeed = su.keyPanSpeed;
                this.autoRotate = su.autoRotate;
                this.autoRotateSpeed = su.autoRotateSpeed;
                this.target0 = su.target0.Clone();
                this.position0 = su.position0.Clone();
                this.zoom0 = su.zoom0;
                this._domElementKeyEvents = su._domElementKeyEvents;
                this.state = su.state;
                this.EPS = su.EPS;
                this.spherical = su.spherical.Clone();
                this.sphericalDelta = su.sphericalDelta.Clone();
                this.scale= su.scale;
                this.panOffset = su.panOffset.Clone();
                this.zoomChanged = su.zoomChanged;
                this.rotateStart = su.rotateStart.Clone();
                this.rotateEnd = su.rotateEnd.Clone();
                this.rotateDelta = su.rotateDelta.Clone();
                this.panStart = su.panStart.Clone();
                this.panEnd = su.panEnd.Clone();
                this.panDelta= su.panDelta.Clone();
                this.dollyStart = su.dollyStart.Clone();
                this.dollyEnd = su.dollyEnd.Clone();
                this.dollyDelta = su.dollyDelta.Clone();
                this.pointers = su.pointers.Clone();
                this.pointerPositions = su.pointerPositions.clone();
                this._changeEvent = su._changeEvent;
                this._startEvent = su._startEvent;
                this._endEvent = su._endEvent;
            }
            else if (source is RvtControls)
            {
                // The same copy again from another RvtControls; vectors are cloned, so later edits
                // on either side do not affect the other.
                var rvt = (RvtControls)source;

                this.enabled = rvt.enabled;
                this.target = rvt.target.Clone();
                this.minDistance = rvt.minDistance;
                this.maxDistance = rvt.maxDistance;
                this.minZoom = rvt.minZoom;
                this.maxZoom = rvt.maxZoom;
                this.minPolarAngle = rvt.minPolarAngle;
                this.maxPolarAngle = rvt.maxPolarAngle;
                this.minAzimuthAngle = rvt.minAzimuthAngle;
                this.maxAzimuthAngle = rvt.maxAzimuthAngle;
                this.enableDamping = rvt.enableDamping;
                this.dampingFactor = rvt.dampingFactor;
                this.enableZoom = rvt.enableZoom;
                this.zoomSpeed = rvt.zoomSpeed;
                this.enableRotate = rvt.enableRotate;
                this.rotateSpeed = rvt.rotateSpeed;
                this.enablePan = rvt.enablePan;
                this.panSpeed = rvt.panSpeed;
                this.screenSpacePanning = rvt.screenSpacePanning;
                this.keyPanSpeed = rvt.keyPanSpeed;
                this.autoRotate = rvt.autoRotate;
                this.autoRotateSpeed = rvt.autoRotateSpeed;
                this.target0 = rvt.target0.Clone();
                this.position0 = rvt.position0.Clone();
                this.zoom0 = rvt.zoom0;
                this._domElementKeyEvents = rvt._domElementKeyEvents;
                this.state = rvt.state;
                this.EPS = rvt.EPS;
                this.spherical = rvt.spherical.Clone();
                this.sphericalDelta = rvt.sphericalDelta.Clone();
                this.scale = rvt.scale;
                this.panOffset = rvt.panOffset.Clone();
                this.zoomChanged = rvt.zoomChanged;
                this.rotateStart = rvt.rotateStart.Clone();
                this.rotateEnd = rvt.rotateEnd.Clone();
                this.rotateDelta = rvt.rotateDelta.Clone();
                this.panStart = rvt.panStart.Clone();
                this.panEnd = rvt.panEnd.Clone();
                this.panDelta = rvt.panDelta.Clone();
                this.dollyStart = rvt.dollyStart.Clone();
                this.dollyEnd = rvt.dollyEnd.Clone();
                this.dollyDelta = rvt.dollyDelta.Clone();
                this.pointers = rvt.pointers.Clone();
                this.pointerPositions = rvt.pointerPositions.clone();
                this._changeEvent = rvt._changeEvent;
                this._startEvent = rvt._startEvent;
                this._endEvent = rvt._endEvent;
            }

        }
    }


}
