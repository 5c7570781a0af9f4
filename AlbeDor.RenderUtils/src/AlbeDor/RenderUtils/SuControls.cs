/*
 * Orbit-style camera controller: it keeps a camera looking at a target point and moves it around
 * that point in response to mouse and keyboard input from an IGLControl. Drag and key handlers do
 * not place the camera themselves. They add pending rotation to sphericalDelta, a radius
 * multiplier to scale and a target shift to panOffset, and update() folds these into the camera
 * position around target, clamps them to the configured limits and dispatches a change event when
 * the camera actually moved. A mouse-down picks a mode through the state property, mouse-move
 * applies that mode, and mouse-up returns to NONE. The wheel path works differently: it moves
 * camera and target toward the cursor and changes zoom directly.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
    /// <summary>
    /// The PascalCase public methods near the end satisfy ILcCameraControls by forwarding to
    /// lower-case methods that hold the logic; start, change and end notifications go through the
    /// EventDispatcher base.
    /// </summary>
    public class SuControls : EventDispatcher,ILcCameraControls
    {


        /// <summary>
        /// Camera being driven; update, reset, Focus and the wheel handler write its position,
        /// orientation and zoom.
        /// </summary>
        public Camera _object;
        /// <summary>
        /// Supplies EditorBounds, whose pixel width and height convert pointer deltas into angles
        /// and world distances, plus event attachment and ReDraw.
        /// </summary>
        public IGLControl glControl;
        /// <summary>
        /// Checked at the top of each mouse and key handler; update() itself still moves the camera
        /// when this is false.
        /// </summary>
        public bool enabled;
        /// <summary>
        /// Orbit centre and look-at point; panning shifts it, and the wheel handler moves it by the
        /// same vector as the camera so the view direction is kept.
        /// </summary>
        public Vector3 target;
        /// <summary>
        /// Bounds on the camera-to-target radius, applied in update() after the pending scale has
        /// been multiplied in.
        /// </summary>
        public double minDistance;
        public double maxDistance;
        /// <summary>
        /// Clamp orthographic zoom in dollyIn and dollyOut; the cursor-directed wheel handler uses
        /// its own fixed range of 0.001 to 100 instead.
        /// </summary>
        public double minZoom;
        public double maxZoom;
        /// <summary>
        /// Bounds on phi, the angle from the up axis; the defaults of 0 and π allow the full range
        /// from straight above to straight below.
        /// </summary>
        public double minPolarAngle;
        public double maxPolarAngle;
        /// <summary>
        /// The defaults are the extreme finite doubles, so even after the ±2π wrap in update() they
        /// never restrict theta.
        /// </summary>
        public double minAzimuthAngle;
        public double maxAzimuthAngle;
        /// <summary>
        /// When true, each update() applies only dampingFactor of the pending rotation and pan and
        /// keeps the rest, so motion finishes only over repeated update() calls.
        /// </summary>
        public bool enableDamping;
        public double dampingFactor;
        public bool enableZoom;
        public double zoomSpeed;
        public bool enableRotate;
        /// <summary>
        /// Multiplies pointer deltas before they become angles, and also scales the step size of
        /// Control+arrow rotation.
        /// </summary>
        public double rotateSpeed;
        public bool enablePan;
        /// <summary>
        /// Multiplies mouse pan deltas only; arrow keys pan by keyPanSpeed pixels without this
        /// factor.
        /// </summary>
        public double panSpeed;
        /// <summary>
        /// Chooses the direction panUp moves along: the camera's own Y axis when true, otherwise a
        /// direction lying in the plane perpendicular to camera.up.
        /// </summary>
        public bool screenSpacePanning;
        public double keyPanSpeed;
        /// <summary>
        /// Auto-rotation is applied inside update() and only while state is NONE, so it pauses
        /// during drags and needs update() to be called repeatedly.
        /// </summary>
        public bool autoRotate;
        public double autoRotateSpeed;
        /// <summary>
        /// Snapshot that reset() restores; it is taken in the constructor and again by saveState().
        /// </summary>
        public Vector3 target0;
        public Vector3 position0;
        public double zoom0;

        /// <summary>
        /// Returns the live vector rather than a copy, so a caller who mutates it moves the orbit
        /// centre.
        /// </summary>
        public Vector3 Target { get { return target; } }
        /// <summary>
        /// The setter stops KeyRepeatDisabler whenever state becomes NONE and starts it for any
        /// other value; this happens on every assignment, even when the value does not change.
        /// </summary>
        public int state { 
            get { return _state; }
            set { _state = value; 
                if(value == -1)
                {
                    KeyRepeatDisabler.Stop();
                }
                else
                {
                    KeyRepeatDisabler.Start();
                }
            } 
        }

        public object _domElementKeyEvents;

        /// <summary>
        /// Starts at NONE without running the setter, so construction does not touch
        /// KeyRepeatDisabler.
        /// </summary>
        private int _state = STATE.NONE;
        /// <summary>
        /// Movement threshold for update(): squared displacement, and approximately squared
        /// rotation angle, must exceed it before a change event fires.
        /// </summary>
        public double EPS = 0.000001;
        /// <summary>
        /// Camera offset from target in y-up spherical form; update() recomputes it from the camera
        /// each call, so getPolarAngle and getAzimuthalAngle report the last update().
        /// </summary>
        public Spherical spherical = new Spherical(1, 0, 0);
        /// <summary>
        /// Pending rotation added by rotateLeft and rotateUp; only Theta and Phi are used, and
        /// update() either zeroes it or decays it.
        /// </summary>
        public Spherical sphericalDelta = new Spherical(1, 0, 0);
        /// <summary>
        /// Pending radius multiplier from perspective dolly; update() multiplies it into the radius
        /// and resets it to 1.
        /// </summary>
        public double scale = 1;
        /// <summary>
        /// Pending world-space target shift built by panLeft and panUp, consumed by update().
        /// </summary>
        public Vector3 panOffset = new Vector3();
        /// <summary>
        /// Set by orthographic dolly so update() dispatches a change even though the camera did not
        /// move or rotate.
        /// </summary>
        public bool zoomChanged = false;
        /// <summary>
        /// Pose at the last dispatched change event; update() compares the new pose against it and
        /// refreshes it only when it fires.
        /// </summary>
        private Vector3 _lastPosition = new Vector3();
        private Quaternion _lastQuaternion = new Quaternion(0, 0, 0, 1);

        /// <summary>
        /// Last pointer position; each move handler measures its delta from here and then
        /// overwrites it, so every event adds only the movement since the previous one.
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
        /// One shared instance per event type is dispatched each time rather than a new object per
        /// event.
        /// </summary>
        public ThreeJs4Net.EventArgs _changeEvent = new ThreeJs4Net.EventArgs { type = "change" };
        public ThreeJs4Net.EventArgs _startEvent = new ThreeJs4Net.EventArgs { type = "start" };
        public ThreeJs4Net.EventArgs _endEvent = new ThreeJs4Net.EventArgs { type = "end" };

        public SuControls(Camera _object, IGLControl glControl, Vector3 initTarget = null)
        {
            this._object = _object;
            this.glControl = glControl;

            this.enabled = true;

            // A fresh vector is made and the argument is copied in, so the caller's initTarget is
            // never aliased; with null the target is the origin.
            this.target = new Vector3();
            if(initTarget != null)
            {
                this.target.Copy(initTarget);
            }
         

            this.minDistance = 0;
            this.maxDistance = Double.MaxValue;

            this.minZoom = 0;
            this.maxZoom = Double.MaxValue;

            this.minPolarAngle = 0; // radians
            this.maxPolarAngle = Math.PI; // radians

            this.minAzimuthAngle = Double.MinValue; // radians
            this.maxAzimuthAngle = Double.MaxValue; // radians

            this.enableDamping = false;
            this.dampingFactor = 0.05;

            this.enableZoom = true;
            this.zoomSpeed = 1.0;

            this.enableRotate = true;
            this.rotateSpeed = 1.0;

            this.enablePan = true;
            this.panSpeed = 1.0;
            this.screenSpacePanning = true;
            this.keyPanSpeed = 7.0;	// pixels moved per arrow key push

            this.autoRotate = false;
            this.autoRotateSpeed = 2.0; // 30 seconds per orbit when fps is 60


            // The snapshot is taken before the first update(), so reset() returns the camera to
            // where it was at construction, not to the pose after LookAt.
            this.target0 = this.target.Clone();
            this.position0 = this._object.position.Clone();
            this.zoom0 = this._object.zoom;

            this._domElementKeyEvents = null;


            // Only the mouse and key-down slots are wired; dispose() detaches the same pair.
            this.glControl.AttachEvents(null, null, onMouseEvent, onKeyDown, null, null, null, null);

            // Moves the camera onto its orbit and aims it at target. Because _lastPosition starts
            // at the origin, this usually dispatches a change event at once.
            this.update();

        }


        /// <summary>
        /// Reads the value cached by the last update(), not the live camera; the same holds for
        /// getAzimuthalAngle.
        /// </summary>
        public double getPolarAngle()
        {

            return this.spherical.Phi;

        }

        public double getAzimuthalAngle()
        {

            return this.spherical.Theta;

        }


        /// <summary>
        /// Computed live from the camera, so it reflects moves made since the last update().
        /// </summary>
        public double getDistance()
        {

            return this._object.position.DistanceTo(this.target);

        }

        /// <summary>
        /// Goes through the state setter, so it also stops KeyRepeatDisabler.
        /// </summary>
        public void clearState()
        {
            this.state = SuControls.STATE.NONE;
        }
        public void saveState()
        {
            this.target0.Copy(this.target);
            this.position0.Copy(this._object.position);
            this.zoom0 = this._object.zoom;

        }

        /// <summary>
        /// Restores target, position and zoom, rebuilds the projection for the restored zoom and
        /// announces the change before update() re-aims the camera; update() may dispatch a second
        /// change event.
        /// </summary>
        public void reset()
        {
            this.target.Copy(this.target0);
            this._object.position.Copy(this.position0);
            this._object.zoom = this.zoom0;

            this._object.updateProjectionMatrix();
            this.dispatchEvent(this._changeEvent);

            this.update();

            this.state = SuControls.STATE.NONE;
        }

        /// <summary>
        /// Returns true when it dispatched a change event. Pending deltas are applied in spherical
        /// coordinates around target, then clamped, converted back, and the camera is re-aimed.
        /// </summary>
        public bool update()
        {
            var offset = new Vector3();
            // so camera.up is the orbit axis
            var quat = new Quaternion(0, 0, 0, 1).SetFromUnitVectors(this._object.up, new Vector3(0, 1, 0));
            var quatInverse = quat.Clone().Invert();

            var lastPosition = this._lastPosition;
            var lastQuaternion = this._lastQuaternion;

            const double TWO_PI = 2 * Math.PI;

            var position = this._object.position;

            // Offset from target to camera; its length is the orbit radius that scale and the
            // distance limits act on.
            offset.Copy(position).Sub(this.target);

            // rotate offset to "y-axis-is-up" space
            offset.ApplyQuaternion(quat);

            this.spherical.SetFromVector3(offset);

            // Adds a fixed per-call step to sphericalDelta before it is applied, so with damping
            // on only a fraction of it lands this call.
            if (this.autoRotate && this.state == STATE.NONE)
            {

                this.rotateLeft(this.getAutoRotationAngle());

            }

            // With dampingFactor 0.05, a pending theta of 0.2 rad adds 0.01 now; the rest decays
            // below for later calls.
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
            var min = this.minAzimuthAngle;
            var max = this.maxAzimuthAngle;
            // Bounds are first wrapped into [-π, π] to match theta's range; for example a min of
            // -3.49 rad becomes 2.79 rad.
            if (MathEx.IsFinite(min) && MathEx.IsFinite(max))
            {
                if (min < -Math.PI) min += TWO_PI; else if (min > Math.PI) min -= TWO_PI;
                if (max < -Math.PI) max += TWO_PI; else if (max > Math.PI) max -= TWO_PI;
                // When wrapping leaves min above max, the allowed arc crosses ±π. Theta is then
                // snapped to whichever bound lies on its side of the midpoint.
                if (min <= max)
                {
                    this.spherical.Theta = Math.Max(min, Math.Min(max, this.spherical.Theta));
                }
                else
                {
                    // Example: min 2.97, max -2.97 gives midpoint 0; theta 1.0 is above it and
                    // becomes 2.97, while theta -1.0 becomes -2.97.
                    this.spherical.Theta = (this.spherical.Theta > (min + max) / 2) ?
                        Math.Max(min, this.spherical.Theta) :
                        Math.Min(max, this.spherical.Theta);
                }
            }

            // restrict phi to be between desired limits
            this.spherical.Phi = Math.Max(this.minPolarAngle, Math.Min(this.maxPolarAngle, this.spherical.Phi));

            // Runs after the polar clamp, so any adjustment it makes to phi has the last word.
            this.spherical.MakeSafe();


            // Dolly is applied before the distance clamp: a radius of 10 with scale 1/0.95 becomes
            // about 10.53 and is then limited to [minDistance, maxDistance].
            this.spherical.Radius *= this.scale;

            // restrict radius to be between desired limits
            this.spherical.Radius = Math.Max(this.minDistance, Math.Min(this.maxDistance, this.spherical.Radius));

            // move target to panned location

            if (this.enableDamping == true)
            {

                // Target is moved before the camera position is rebuilt, so the camera keeps its
                // orbit offset relative to the panned target.
                this.target.AddScaledVector(this.panOffset, this.dampingFactor);

            }
            else
            {

                this.target.Add(this.panOffset);

            }

            // Rebuilds the offset from the clamped angles and radius; this is where every limit
            // takes effect on the camera.
            offset.SetFromSpherical(this.spherical);

            // rotate offset back to "camera-up-vector-is-up" space
            offset.ApplyQuaternion(quatInverse);

            position.Copy(this.target).Add(offset);

            // Aims the camera after placing it, so its quaternion reflects this call's move before
            // the change test.
            this._object.LookAt(this.target);

            // Each call keeps (1 - dampingFactor) of the remaining motion: with 0.05, about 95% of
            // it is carried over to the next update().
            if (this.enableDamping == true)
            {

                this.sphericalDelta.Theta *= (1 - this.dampingFactor);
                this.sphericalDelta.Phi *= (1 - this.dampingFactor);

                this.panOffset.MulScalar(1 - this.dampingFactor);

            }
            else
            {
                // Without damping all pending input is consumed in one call, so a single update()
                // completes the move.
                this.sphericalDelta.Set(0, 0, 0);

                this.panOffset.Set(0, 0, 0);
            }

            // Scale is reset on both paths, so dolly is never carried over between calls even when
            // damping is on.
            this.scale = 1;

            // update condition is:
            // min(camera displacement, camera rotation in radians)^2 > EPS
            // using small-angle approximation cos(x/2) = 1 - x^2 / 8
            if (this.zoomChanged ||
                lastPosition.DistanceToSquared(this._object.position) > this.EPS ||
                8 * (1 - lastQuaternion.Dot(this._object.quaternion)) > this.EPS)
            {

                // Example with the default EPS: a 0.0005 move gives a squared distance of 2.5e-7,
                // below 1e-6, so with no rotation or zoom change nothing is dispatched.
                this.dispatchEvent(this._changeEvent);

                // The snapshot advances only when the event fires, so tiny moves add up against
                // the last reported pose until one crosses the threshold.
                lastPosition.Copy(this._object.position);
                lastQuaternion.Copy(this._object.quaternion);
                this.zoomChanged = false;

                return true;

            }
            return false;
        }

        /// <summary>
        /// Passes the same handler delegates that were attached, so the glControl can match and
        /// remove them.
        /// </summary>
        public void dispose()
        {

            this.glControl.DetachEvents(null, null, onMouseEvent, onKeyDown, null, null, null, null);
        }

        /// <summary>
        /// Values used by the state property. The mouse handlers here set only NONE, ROTATE and
        /// PAN; onMouseMove also acts on DOLLY.
        /// </summary>
        public static class STATE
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

        /// <summary>
        /// Radians per update() call: with autoRotateSpeed 2 the step is 2π/1800, about 0.00349.
        /// </summary>
        private double getAutoRotationAngle()
        {
            return 2 * Math.PI / 60 / 60 * this.autoRotateSpeed;
        }

        /// <summary>
        /// Factor below 1 for a positive zoomSpeed: 0.95 at speed 1 and 0.9025 at speed 2.
        /// </summary>
        private double getZoomScale()
        {
            return Math.Pow(0.95, this.zoomSpeed);
        }

        /// <summary>
        /// Subtracting from theta means a positive angle turns the view left around the up axis;
        /// the change waits in sphericalDelta until update().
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
        /// Column 0 of the camera matrix is its X axis. Scaling it by -distance makes a rightward
        /// drag shift the target toward the camera's left.
        /// </summary>
        private void panLeft(double distance, Matrix4 objectMatrix)
        {
            var v = new Vector3();
            v.SetFromMatrixColumn(objectMatrix, 0); // get X column of objectMatrix
            v.MulScalar(-distance);

            this.panOffset.Add(v);
        }

        /// <summary>
        /// Unlike panLeft, the distance is not negated, so a positive value moves the target along
        /// the chosen up direction.
        /// </summary>
        private void panUp(double distance, Matrix4 objectMatrix)
        {
            var v = new Vector3();
            if (this.screenSpacePanning == true)
            {
                v.SetFromMatrixColumn(objectMatrix, 1);
            }
            else
            {
                // The cross product of camera.up and the camera X axis is perpendicular to up, so
                // this pan slides along the plane normal to up rather than tilting.
                v.SetFromMatrixColumn(objectMatrix, 0);
                v.CrossVectors(this._object.up, v);
            }

            v.MulScalar(distance);

            this.panOffset.Add(v);
        }

        // deltaX and deltaY are in pixels; right and down are positive
        private void pan(double deltaX, double deltaY)
        {
            var offset = new Vector3();

            // Read once per call; its pixel width and height turn screen deltas into world
            // distances.
            Bounds bound = glControl.EditorBounds;

            if (this._object is PerspectiveCamera)
            {

                var _object = (PerspectiveCamera)this._object;

                // perspective
                var position = _object.position;
                offset.Copy(position).Sub(this.target);
                // Distance to the target times tan(fov/2) is half the visible height at target
                // depth. Example: distance 10 and fov 60 give about 5.77.
                var targetDistance = offset.Length();

                // half of the fov is center to top of screen
                targetDistance *= Math.Tan((_object.fov / 2) * Math.PI / 180.0);

                // we use only clientHeight here so aspect ratio does not distort speed
                this.panLeft(2 * deltaX * targetDistance / bound.Height, _object.matrix);
                // Continuing the example: a 100-pixel drag in a 600-pixel-high view moves
                // 2*100*5.77/600, about 1.92 units. Dividing both axes by height keeps speed equal
                // horizontally and vertically.
                this.panUp(2 * deltaY * targetDistance / bound.Height, _object.matrix);

            }
            else if (this._object is OrthographicCamera)
            {
                // orthographic
                var _object = (OrthographicCamera)this._object;
                // Visible world width is (right - left)/zoom, so one pixel moves one pixel's worth
                // of world at the current zoom.
                this.panLeft(deltaX * (_object.right - _object.left) / _object.zoom / bound.Width, _object.matrix);
                this.panUp(deltaY * (_object.top - _object.bottom) / _object.zoom / bound.Height, _object.matrix);

            }
            else
            {
                // camera neither orthographic nor perspective
                console.warn("WARNING: OrbitControls.js encountered an unknown camera type - pan disabled.");
                // After this the controls stop panning until enablePan is set again.
                this.enablePan = false;

            }


        }

        /// <summary>
        /// For perspective cameras, dividing scale by a factor below 1 grows the radius, moving the
        /// camera away. For orthographic cameras, zoom is multiplied by the factor and clamped, and
        /// zoomChanged makes update() report it.
        /// </summary>
        private void dollyOut(double dollyScale)
        {
            if (this._object is PerspectiveCamera)
            {

                this.scale /= dollyScale;
            }
            else if (this._object is OrthographicCamera)
            {

                this._object.zoom = Math.Max(this.minZoom, Math.Min(this.maxZoom, this._object.zoom * dollyScale));
                this._object.updateProjectionMatrix();
                this.zoomChanged = true;

            }
            else
            {

                console.warn("WARNING: OrbitControls.js encountered an unknown camera type - dolly/zoom disabled.");
                this.enableZoom = false;

            }

        }

        /// <summary>
        /// Mirror of dollyOut: for perspective, scale shrinks so the camera moves closer; for
        /// orthographic, zoom is divided by the factor and grows, within [minZoom, maxZoom].
        /// </summary>
        private void dollyIn(double dollyScale)
        {
            if (this._object is PerspectiveCamera)
            {

                this.scale *= dollyScale;

            }
            else if (this._object is OrthographicCamera)
            {

                this._object.zoom = Math.Max(this.minZoom, Math.Min(this.maxZoom, this._object.zoom / dollyScale));
                this._object.updateProjectionMatrix();
                this.zoomChanged = true;

            }
            else
            {

                console.warn("WARNING: OrbitControls.js encountered an unknown camera type - dolly/zoom disabled.");
                this.enableZoom = false;

            }

        }

        //
        // event callbacks - update the object state
        //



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
        /// A drag across the full view height turns 2π radians. Both axes divide by height, so
        /// horizontal and vertical drags turn at the same rate per pixel.
        /// </summary>
        private void handleMouseMoveRotate(MouseEventRuntime e)
        {
            var rotateEnd = this.rotateEnd;

            rotateEnd.Set(e.X, e.Y);

            // SubVectors writes into the rotateDelta field and returns it, so the local variable
            // aliases that field.
            var rotateDelta = this.rotateDelta.SubVectors(rotateEnd, this.rotateStart).MultiplyScalar(this.rotateSpeed);

            Bounds bounds = glControl.EditorBounds;

            this.rotateLeft(2 * Math.PI * rotateDelta.X / bounds.Height); // yes, height

            this.rotateUp(2 * Math.PI * rotateDelta.Y / bounds.Height);

            this.rotateStart.Copy(this.rotateEnd);

            // Applies the rotation at once rather than waiting for an external update() call.
            this.update();
        }

        private void handleMouseMoveDolly(MouseEventRuntime e)
        {
            this.dollyEnd.Set(e.X, e.Y);

            this.dollyDelta.SubVectors(this.dollyEnd, this.dollyStart);

            // Only vertical movement counts, and only its sign: each move event dollies by one
            // getZoomScale step however far the pointer travelled.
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

        private void handleMouseMovePan(MouseEventRuntime e)
        {
            this.panEnd.Set(e.X, e.Y);

            var panDelta = this.panDelta.SubVectors(this.panEnd, this.panStart).MultiplyScalar(this.panSpeed);

            // Pixel delta times panSpeed goes to pan(), which converts it into world units for the
            // current camera type.
            this.pan(panDelta.X, panDelta.Y);

            this.panStart.Copy(this.panEnd);

            this.update();
        }

        /// <summary>
        /// Zooms toward the point under the cursor: the zoom change is clamped first, and then
        /// camera and target are moved together along the cursor direction.
        /// </summary>
        private void dynamicHandleMouseWheel(MouseEventRuntime e)
        {
            // To find point of intersection with what's under the cursor
            var normalizedPos = new Vector2();
            var editorBound = glControl.EditorBounds;

            // Maps pixels to NDC, with Y flipped so up is positive: the centre pixel of a 400x300
            // view, (200,150), gives (0,0).
            normalizedPos.X = e.X / editorBound.Width * 2.0 - 1.0;
            normalizedPos.Y = -(e.Y / editorBound.Height) * 2.0 + 1.0;

            // One wheel delta of 120 gives diff 0.1 and scale 1.1, so zoom rises by 10%; a
            // negative delta lowers it.
            double diff = e.DeltaY / 1200f;

            // Exponential progress according to wheel scroll
            double scale = 1.0 + diff;
            double zoom = this._object.zoom * scale;
            // Clamp the result
            if (zoom < 0.001)
            {
                zoom = 0.001;
            }
            if (zoom > 100)
            {
                zoom = 100;
            }
            // Recomputed from the clamped zoom, so at the limits scale becomes 1 and diff 0, and
            // nothing moves.
            scale = zoom / this._object.zoom;
            diff = scale - 1.0;

            Vector3 normalizedCursorPos = new Vector3(normalizedPos.X, normalizedPos.Y, 0.0);
            // x and y are normalized to normalized device coordinates (NDC)
            Matrix4 projectionInverse = this._object.projectionMatrixInverse;
            // Only the 3x3 parts of the inverse projection and world matrices are applied, so
            // translation is dropped and the result is a direction, not a point.
            normalizedCursorPos.ApplyMatrix3(new Matrix3().SetFromMatrix4(projectionInverse));
            normalizedCursorPos.ApplyMatrix3(new Matrix3().SetFromMatrix4(this._object.matrixWorld));

            // Camera and target move by the same vector, keeping their offset and view direction,
            // while zoom changes the magnification.
            this._object.position.AddScaledVector(normalizedCursorPos, diff);
            this.target.AddScaledVector(normalizedCursorPos, diff);
            this._object.zoom *= scale;

            // update() is not called here, so spherical and the change snapshot stay stale until
            // the next update(); ReDraw refreshes the view.
            this._object.updateMatrix();
            this._object.updateMatrixWorld(false);
            this._object.updateProjectionMatrix();

            this.glControl.ReDraw();
        }

        /// <summary>
        /// Steps zoom one getZoomScale increment per event according to the wheel direction only,
        /// then applies it via update().
        /// </summary>
        private void handleMouseWheel(MouseEventRuntime e)
        {
            if (e.DeltaY > 0.0f)
            {
                this.dollyIn(this.getZoomScale());

            }
            else if (e.DeltaY < 0.0f)
            {

                this.dollyOut(this.getZoomScale());

            }

            this.update();
        }

        /// <summary>
        /// Arrow keys pan by keyPanSpeed pixels. With Control they rotate instead, by the angle a
        /// drag of rotateSpeed pixels would give: about 0.0105 rad in a 600-pixel-high view.
        /// </summary>
        private void handleKeyDown(KeyEventRuntime e)
        {
            Bounds bounds = glControl.EditorBounds;

            var needsUpdate = false;

            switch (e.KeyCode)
            {

                case 38: // up arrow
                    // The comparison is equality, so only a modifier value equal to Control
                    // selects rotation; any other value pans.
                    if (e.KeyModifiers == LcKeyModifiers.Control)
                    {
                        this.rotateUp(2 * Math.PI * this.rotateSpeed / bounds.Height);
                    }
                    else
                    {
                        // Positive deltaY reaches panUp unnegated, so the up arrow moves the
                        // target along the up direction.
                        this.pan(0, this.keyPanSpeed);
                    }

                    needsUpdate = true;
                    break;

                case 40: // down arrow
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

                case 37: // left arrow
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

                case 39: // right arrow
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
                // Keys other than the four arrows leave needsUpdate false, so no update() and no
                // change event.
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
            if (this.enableZoom) this.handleTouchStartDolly();
            if (this.enablePan) this.handleTouchStartPan();

        }

        private void handleTouchStartDollyRotate()
        {
            if (this.enableZoom) this.handleTouchStartDolly();
            if (this.enableRotate) this.handleTouchStartRotate();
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
            if ( this.enableZoom ) this.handleTouchMoveDolly( e );

            if ( this.enablePan ) this.handleTouchMovePan( e );
        }

        private void handleTouchMoveDollyRotate(object e)
        {
            if ( this.enableZoom ) this.handleTouchMoveDolly( e );

            if ( this.enableRotate ) this.handleTouchMoveRotate( e );
        }

        private void onPointerDown(object e)
        {

        }

        private void onPointerMove(object e)
        {

        }



        //
        // event handlers - FSM: listen for events and reset state
        //
        public void onMouseEvent(string type, MouseEventRuntime e)
        {
            // Routes the string event type from glControl to the matching handler; unknown types
            // are ignored.
            switch (type)
            {
                case "Down":
                    onMouseDown(e);
                    break;
                case "Move":
                    onMouseMove(e);
                    break;
                case "Up":
                    onMouseUp(e);
                    break;
                case "Wheel":
                    onMouseWheel(e);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sets the drag mode for later move events. The start event fires only when the resulting
        /// state is not NONE.
        /// </summary>
        public void onMouseDown(MouseEventRuntime e)
        {
            if (this.enabled == false) return;

            switch (e.Button)
            {
                // Right button leaves state as it was, so normally nothing starts.
                case LcMouseButtons.Right:

                    break;
                case LcMouseButtons.Middle:
                    // Middle drag rotates; Shift+middle pans.
                    if (e.KeyModifiers == LcKeyModifiers.Shift)
                    {

                        // Returning here skips both the state change and the start event.
                        if (this.enablePan == false) return;

                        this.handleMouseDownPan(e);

                        this.state = SuControls.STATE.PAN;


                    }
                    else
                    {
                        if (this.enableRotate == false) return;

                        this.handleMouseDownRotate(e);
                        this.state = SuControls.STATE.ROTATE;
                    }

                    break;
                // Any other button forces NONE, cancelling a drag still in progress.
                default:
                    this.state = SuControls.STATE.NONE;
                    break;
            }
            if (this.state != SuControls.STATE.NONE)
            {

                this.dispatchEvent(this._startEvent);

            }
        }

        /// <summary>
        /// Dispatches end on every mouse-up while enabled, even if no start was sent for this
        /// press.
        /// </summary>
        public void onMouseUp(MouseEventRuntime e)
        {
            if (this.enabled == false) return;
            this.state = SuControls.STATE.NONE;

            this.dispatchEvent(this._endEvent);
        }

        public void onMouseMove(MouseEventRuntime e)
        {
            if (this.enabled == false) return;

            // In NONE and the touch states, moves are ignored.
            switch (this.state)
            {
                case SuControls.STATE.ROTATE:

                    if (this.enableRotate == false) return;

                    this.handleMouseMoveRotate(e);

                    break;

                case SuControls.STATE.DOLLY:

                    if (this.enableZoom == false) return;

                    this.handleMouseMoveDolly(e);

                    break;

                case SuControls.STATE.PAN:

                    if (this.enablePan == false) return;

                    this.handleMouseMovePan(e);

                    break;
            }
        }

        public void onMouseWheel(MouseEventRuntime e)
        {
            // The wheel is ignored during a drag, so it cannot mix with a rotate or pan in
            // progress.
            if (this.enabled == false || this.enableZoom == false || this.state != STATE.NONE) return;

            // Start and end bracket the zoom. No change event is sent, because the wheel handler
            // redraws directly instead of calling update().
            this.dispatchEvent(this._startEvent);
            dynamicHandleMouseWheel(e);
            this.dispatchEvent(this._endEvent);
        }

        public void onKeyDown(KeyEventRuntime e)
        {
            // The Control+arrow rotation path is also blocked when panning is disabled, since this
            // check covers every key.
            if (this.enabled == false || this.enablePan == false) return;

            this.handleKeyDown(e);
        }


        /// <summary>
        /// Setters for the ILcCameraControls interface; they only flip flags, which take effect on
        /// the next event.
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

        public void AddEventListener(string type, ThreeJs4Net.EventHandler listener)
        {
            this.addEventListener(type, listener);
        }

        /// <summary>
        /// The methods below forward interface calls to the lower-case versions.
        /// </summary>
        public void Dispose()
        {
            this.dispose();
        }

        public void Update()
        {
            this.update();
        }

        public void ClearState()
        {
            this.clearState();
        }

        /// <summary>
        /// Places the camera along normal from center at a distance equal to the box diagonal. A
        /// non-unit normal scales that distance by its length.
        /// </summary>
        public void Focus(Vector3 center, Vector3 normal, Box3 boundingBox)
        {
            // Example: a box from (0,0,0) to (1,2,2) has diagonal 3, so with a unit normal the
            // camera sits 3 units from center.
            var distance = boundingBox.Max.DistanceTo(boundingBox.Min);
            var newPos = center.Clone().AddScaledVector(normal, distance);
            _object.position.Copy(newPos);
            // target moves to the focused center.
            this.target.Copy(center);
            _object.LookAt(center.X, center.Y, center.Z);
            _object.updateMatrix();
            _object.updateMatrixWorld(false);
            _object.updateProjectionMatrix();
            _object.getWorldDirection(null);
            glControl.ReDraw();
        }

    

        /// <summary>
        /// Copies settings and internal orbit state from an OrbitControls, SuControls or
        /// RvtControls source. Any other type leaves this object unchanged. The camera, glControl
        /// and the _lastPosition/_lastQuaternion snapshot are not copied.
        /// </summary>
        public void Clone(ILcCameraControls source)
        {
            if (source is OrbitControls)
            {
                OrbitControls orbitControls = (OrbitControls)source;

                this.enabled = orbitControls.enabled;

                // Vectors are cloned, so later changes on either object do not affect the other;
                // target is replaced by a new object, not copied into.
                this.target = orbitControls.target.Clone();

                // How far you can dolly in and out ( PerspectiveCamera only )
                this.minDistance = orbitControls.minDistance;
                this.maxDistance = orbitControls.maxDistance;

                // How far you can zoom in and out ( OrthographicCamera only )
                this.minZoom = orbitControls.minZoom;
                this.maxZoom = orbitControls.maxZoom;

                // How far you can orbit vertically, upper and lower limits.
                // Range is 0 to Math.PI radians.
                this.minPolarAngle = orbitControls.minPolarAngle; // radians
                this.maxPolarAngle = orbitControls.maxPolarAngle; // radians

                // How far you can orbit horizontally, upper and lower limits.
                // If set, must be a sub-interval of the interval [ - Math.PI, Math.PI ].
                this.minAzimuthAngle = orbitControls.minAzimuthAngle; // radians
                this.maxAzimuthAngle = orbitControls.maxAzimuthAngle; // radians

                // Set to true to enable damping (inertia)
                // If damping is enabled, you must call controls.update() in your animation loop
                this.enableDamping = orbitControls.enableDamping;
                this.dampingFactor = orbitControls.dampingFactor;

                // This option enables dolly in and out
                this.enableZoom = orbitControls.enableZoom;
                this.zoomSpeed = orbitControls.zoomSpeed;

                // Set to false to disable this control
                this.enableRotate = orbitControls.enableRotate;
                this.rotateSpeed = orbitControls.rotateSpeed;

                // This option enables pan
                this.enablePan = orbitControls.enablePan;
                this.panSpeed = orbitControls.panSpeed;
                this.screenSpacePanning = orbitControls.screenSpacePanning;
                this.keyPanSpeed = orbitControls.keyPanSpeed;

                // Set to true to automatically rotate around the target
                // If auto-rotate is enabled, you must call controls.update() in your animation loop
                this.autoRotate = orbitControls.autoRotate;
                this.autoRotateSpeed = orbitControls.autoRotateSpeed;


                this.target0 = orbitControls.target0.Clone();
                this.position0 = orbitControls.position0.Clone();
                this.zoom0 = orbitControls.zoom0;

                this._domElementKeyEvents = orbitControls._domElementKeyEvents;



                ////// internals

                this.state = orbitControls.state;

                // The state assignment just above goes through the setter, so copying a non-NONE
                // state also starts KeyRepeatDisabler.
                this.EPS = orbitControls.EPS;

                // internals

                this.spherical = orbitControls.spherical.Clone();
                this.sphericalDelta = orbitControls.sphericalDelta.Clone();

                this.scale = orbitControls.scale;
                this.panOffset = orbitControls.panOffset.Clone();
                this.zoomChanged = orbitControls.zoomChanged;

                this.rotateStart = orbitControls.rotateStart.Clone();
                this.rotateEnd = orbitControls.rotateEnd.Clone();
                this.rotateDelta = orbitControls.rotateDelta.Clone();

                this.panStart = orbitControls.panStart.Clone();
                this.panEnd = orbitControls.panEnd.Clone();
                this.panDelta = orbitControls.panDelta.Clone();

                this.dollyStart = orbitControls.dollyStart.Clone();
                this.dollyEnd = orbitControls.dollyEnd.Clone();
                this.dollyDelta = orbitControls.dollyDelta.Clone();

                this.pointers = orbitControls.pointers.Clone();
                this.pointerPositions = orbitControls.pointerPositions.clone();

                // Event objects are shared by reference with the source, unlike the cloned
                // vectors.
                this._changeEvent = orbitControls._changeEvent;
                this._startEvent = orbitControls._startEvent;
                this._endEvent = orbitControls._endEvent;

            }
            else if (source is SuControls)
            {
                // Same field-by-field copy as the OrbitControls branch, reading from another
                // SuControls.
                SuControls suControls = (SuControls)source;

                this.enabled = suControls.enabled;

                this.target = suControls.target.Clone();

                // How far you can dolly in and out ( PerspectiveCamera only )
                this.minDistance = suControls.minDistance;
                this.maxDistance = suControls.maxDistance;

                // How far you can zoom in and out ( OrthographicCamera only )
                this.minZoom = suControls.minZoom;
                this.maxZoom = suControls.maxZoom;

                // How far you can orbit vertically, upper and lower limits.
                // Range is 0 to Math.PI radians.
                this.minPolarAngle = suControls.minPolarAngle; // radians
                this.maxPolarAngle = suControls.maxPolarAngle; // radians

                // How far you can orbit horizontally, upper and lower limits.
                // If set, must be a sub-interval of the interval [ - Math.PI, Math.PI ].
                this.minAzimuthAngle = suControls.minAzimuthAngle; // radians
                this.maxAzimuthAngle = suControls.maxAzimuthAngle; // radians

                // Set to true to enable damping (inertia)
                // If damping is enabled, you must call controls.update() in your animation loop
                this.enableDamping = suControls.enableDamping;
                this.dampingFactor = suControls.dampingFactor;

                // This option enables dolly in and out
                this.enableZoom = suControls.enableZoom;
                this.zoomSpeed = suControls.zoomSpeed;

                // Set to false to disable this control
                this.enableRotate = suControls.enableRotate;
                this.rotateSpeed = suControls.rotateSpeed;

                // This option enables pan
                this.enablePan = suControls.enablePan;
                this.panSpeed = suControls.panSpeed;
                this.screenSpacePanning = suControls.screenSpacePanning;
                this.keyPanSpeed = suControls.keyPanSpeed;

                // Set to true to automatically rotate around the target
                // If auto-rotate is enabled, you must call controls.update() in your animation loop
                this.autoRotate = suControls.autoRotate;
                this.autoRotateSpeed = suControls.autoRotateSpeed;


                this.target0 = suControls.target0.Clone();
                this.position0 = suControls.position0.Clone();
                this.zoom0 = suControls.zoom0;

                this._domElementKeyEvents = suControls._domElementKeyEvents;



                ////// internals

                this.state = suControls.state;

                this.EPS = suControls.EPS;

                // internals

                this.spherical = suControls.spherical.Clone();
                this.sphericalDelta = suControls.sphericalDelta.Clone();

                this.scale = suControls.scale;
                this.panOffset = suControls.panOffset.Clone();
                this.zoomChanged = suControls.zoomChanged;

                this.rotateStart = suControls.rotateStart.Clone();
                this.rotateEnd = suControls.rotateEnd.Clone();
                this.rotateDelta = suControls.rotateDelta.Clone();

                this.panStart = suControls.panStart.Clone();
                this.panEnd = suControls.panEnd.Clone();
                this.panDelta = suControls.panDelta.Clone();

                this.dollyStart = suControls.dollyStart.Clone();
                this.dollyEnd = suControls.dollyEnd.Clone();
                this.dollyDelta = suControls.dollyDelta.Clone();

                this.pointers = suControls.pointers.Clone();
                this.pointerPositions = suControls.pointerPositions.clone();

                this._changeEvent = suControls._changeEvent;
                this._startEvent = suControls._startEvent;
                this._endEvent = suControls._endEvent;

            }
            else if (source is RvtControls)
            {
                // Same copy again, reading the identically named fields of RvtControls.
                RvtControls rvtControls = (RvtControls)source;

                this.enabled = rvtControls.enabled;

                this.target = rvtControls.target.Clone();

                // How far you can dolly in and out ( PerspectiveCamera only )
                this.minDistance = rvtControls.minDistance;
                this.maxDistance = rvtControls.maxDistance;

                // How far you can zoom in and out ( OrthographicCamera only )
                this.minZoom = rvtControls.minZoom;
                this.maxZoom = rvtControls.maxZoom;

                // How far you can orbit vertically, upper and lower limits.
                // Range is 0 to Math.PI radians.
                this.minPolarAngle = rvtControls.minPolarAngle; // radians
                this.maxPolarAngle = rvtControls.maxPolarAngle; // radians

                // How far you can orbit horizontally, upper and lower limits.
                // If set, must be a sub-interval of the interval [ - Math.PI, Math.PI ].
                this.minAzimuthAngle = rvtControls.minAzimuthAngle; // radians
                this.maxAzimuthAngle = rvtControls.maxAzimuthAngle; // radians

                // Set to true to enable damping (inertia)
                // If damping is enabled, you must call controls.update() in your animation loop
                this.enableDamping = rvtControls.enableDamping;
                this.dampingFactor = rvtControls.dampingFactor;

                // This option enables dolly in and out
                this.enableZoom = rvtControls.enableZoom;
                this.zoomSpeed = rvtControls.zoomSpeed;

                // Set to false to disable this control
                this.enableRotate = rvtControls.enableRotate;
                this.rotateSpeed = rvtControls.rotateSpeed;

                // This option enables pan
                this.enablePan = rvtControls.enablePan;
                this.panSpeed = rvtControls.panSpeed;
                this.screenSpacePanning = rvtControls.screenSpacePanning;
                this.keyPanSpeed = rvtControls.keyPanSpeed;

                // Set to true to automatically rotate around the target
                // If auto-rotate is enabled, you must call controls.update() in your animation loop
                this.autoRotate = rvtControls.autoRotate;
                this.autoRotateSpeed = rvtControls.autoRotateSpeed;


                this.target0 = rvtControls.target0.Clone();
                this.position0 = rvtControls.position0.Clone();
                this.zoom0 = rvtControls.zoom0;

                this._domElementKeyEvents = rvtControls._domElementKeyEvents;



                ////// internals

                this.state = rvtControls.state;

                this.EPS = rvtControls.EPS;

                // internals

                this.spherical = rvtControls.spherical.Clone();
                this.sphericalDelta = rvtControls.sphericalDelta.Clone();

                this.scale = rvtControls.scale;
                this.panOffset = rvtControls.panOffset.Clone();
                this.zoomChanged = rvtControls.zoomChanged;

                this.rotateStart = rvtControls.rotateStart.Clone();
                this.rotateEnd = rvtControls.rotateEnd.Clone();
                this.rotateDelta = rvtControls.rotateDelta.Clone();

                this.panStart = rvtControls.panStart.Clone();
                this.panEnd = rvtControls.panEnd.Clone();
                this.panDelta = rvtControls.panDelta.Clone();

                this.dollyStart = rvtControls.dollyStart.Clone();
                this.dollyEnd = rvtControls.dollyEnd.Clone();
                this.dollyDelta = rvtControls.dollyDelta.Clone();

                this.pointers = rvtControls.pointers.Clone();
                this.pointerPositions = rvtControls.pointerPositions.clone();

                this._changeEvent = rvtControls._changeEvent;
                this._startEvent = rvtControls._startEvent;
                this._endEvent = rvtControls._endEvent;
            }
        }
    }
}
