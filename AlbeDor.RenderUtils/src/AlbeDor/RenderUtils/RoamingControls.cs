using System;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
	/// <summary>
	/// Perspective roaming controls.
	/// Reuses the existing ILcCameraControls contract so scene cameras can
	/// switch between orbit, revit and roaming modes.
	/// </summary>
	public partial class RoamingControls : EventDispatcher, ILcCameraControls
	{
		/// <summary>
		/// Checked first by Update and every input handler, so nothing reacts while false; set
		/// through Enable so per-session state is reset with it.
		/// </summary>
		public bool enabled;
		public Camera _object;
		public IGLControl glControl;
		public Vector3 target;
		public Vector3 Target => target;

		/// <summary>
		/// Current roaming mode. Walking keeps forward travel on the ground plane,
		/// so looking up or down does not make WASD move up or down.
		/// </summary>
		public RoamingMode CurrentMode { get; private set; }

		private bool _moveForward = false;
		private bool _moveBackward = false;
		private bool _moveLeft = false;
		private bool _moveRight = false;
		private bool _moveUp = false;
		private bool _moveDown = false;
		private bool _turnLeft = false;
		private bool _turnRight = false;
		private bool _shiftPressed = false;

		private bool _isPointerActive = false;
		private bool _isRotating = false;
		private double _yaw = 0;
		private double _pitch = 0;
		private readonly Vector2 _lastMousePos = new Vector2();
		private DateTime _lastUpdateTime = DateTime.MinValue;

		/// <summary>
		/// Model AABB used to choose a viewing distance when switching from an orthographic camera.
		/// </summary>
		public Box3 ModelBox { get; set; }

		/// <summary>
		/// Base movement speed. Smaller means slower.
		/// </summary>
		public double MovementSpeed = 1.0;

		/// <summary>
		/// Base look speed. Smaller means slower.
		/// </summary>
		public double LookSpeed = 0.18;

		/// <summary>
		/// Speed multiplier when Shift is held. Set to 1.0 to disable acceleration.
		/// </summary>
		public double SpeedMultiplier = 2.5;

		/// <summary>
		/// Extra multiplier for vertical movement. Set to 1.0 to disable.
		/// </summary>
		public double VerticalSpeedMultiplier = 1.0;

		/// <summary>
		/// Extra multiplier applied to mouse-wheel dolly movement.
		/// </summary>
		public double WheelSpeedMultiplier = 6.0;

		/// <summary>
		/// Keyboard rotation speed in radians per second. This does not
		/// change mouse rotation or wheel speed.
		/// </summary>
		public double KeyboardTurnSpeed = 2.2;

		/// <summary>
		/// Extra multiplier for horizontal strafe movement.
		/// </summary>
		public double HorizontalMoveSpeedScale = 1.2;

		/// <summary>
		/// Extra multiplier for horizontal forward/backward movement.
		/// </summary>
		public double ForwardMoveSpeedScale = 1.35;

		/// <summary>
		/// Minimum pitch angle in radians.
		/// </summary>
		public double MinPitch = -Math.PI / 2 + 0.01;

		/// <summary>
		/// Maximum pitch angle in radians.
		/// </summary>
		public double MaxPitch = Math.PI / 2 - 0.01;

		/// <summary>
		/// Walking mode speed. Forward motion follows the ground plane,
		/// independent of camera pitch. Default: 1500.
		/// </summary>
		public double walkSpeed = 1500;

		/// <summary>
		/// Roaming mode speed. Forward motion follows the full view direction.
		/// Default: 5000.
		/// </summary>
		public double flySpeed = 5000;

		private double _baseMoveSpeed = 1;
		private double _baseWheelStep = 10;
		private double _viewDistance = 1;

		public ThreeJs4Net.EventArgs _changeEvent = new ThreeJs4Net.EventArgs { type = "change" };
		public ThreeJs4Net.EventArgs _startEvent = new ThreeJs4Net.EventArgs { type = "start" };
		public ThreeJs4Net.EventArgs _endEvent = new ThreeJs4Net.EventArgs { type = "end" };

		public RoamingControls(Camera camera, IGLControl glControl, Vector3 initTarget = null)
		{
			_object = camera;
			this.glControl = glControl;
			target = initTarget?.Clone() ?? new Vector3();

			// Z is up for this control: yaw is measured in the XY plane and pitch against Z, so
			// every pose entry point resets up before deriving angles.
			_object.up.Set(0, 0, 1);
			UpdateAnglesFromCamera();
			UpdateSpeedScale();
			// Distance is floored at 1 so a target sitting on the camera still yields a usable
			// look point one unit ahead.
			UpdateTargetFromCamera(Math.Max(_object.position.DistanceTo(target), 1));

			this.glControl.AttachEvents(null, null,
				onMouseEvent,
				onKeyDown, onKeyUp,
				null, null, null);
		}

		public void Enable(bool enabled)
		{
			this.enabled = enabled;
			if (enabled)
			{
				// Treat the pointer as inside on enable so the first mouse move produces a
				// rotation delta instead of just seeding the last position.
				_isPointerActive = true;
				_isRotating = false;
				// Restart the frame clock so the first Update does not measure the whole time
				// spent disabled.
				_lastUpdateTime = DateTime.Now;
				UpdateAnglesFromCamera();
				UpdateSpeedScale();
				UpdateTargetFromCamera(Math.Max(_object.position.DistanceTo(target), 1));
				dispatchEvent(_startEvent);
				return;
			}

			_isPointerActive = false;
			_isRotating = false;
			// MinValue marks the clock as unset; Update then uses a nominal 1/60 s step.
			_lastUpdateTime = DateTime.MinValue;
			// Dropping held keys here stops a key released while disabled from leaving movement
			// stuck on when re-enabled.
			ClearMovementState();
			dispatchEvent(_endEvent);
		}

		public void Dispose()
		{
			glControl.DetachEvents(null, null,
				onMouseEvent,
				onKeyDown, onKeyUp,
				null, null, null);
		}

		public void EnableTranslate(bool enabled)
		{
		}

		public void EnableRotate(bool enabled)
		{
		}

		public void EnableScale(bool enabled)
		{
		}

		public void AddEventListener(string type, ThreeJs4Net.EventHandler listener)
		{
			addEventListener(type, listener);
		}

		/// <summary>
		/// Apply keyboard movement and rotation. Call once per frame.
		/// </summary>
		public void Update()
		{
			if (!enabled)
			{
				return;
			}

			DateTime now = DateTime.Now;
			// Frame time is clamped to 1/240..1/20 s, so a 0.5 s stall moves as if 0.05 s passed;
			// e.g. walkSpeed 1500 * 1.35 * 0.05 moves about 101 units forward.
			double deltaSeconds = _lastUpdateTime == DateTime.MinValue
				? 1.0 / 60.0
				: Math.Max(1.0 / 240.0, Math.Min(1.0 / 20.0, (now - _lastUpdateTime).TotalSeconds));
			_lastUpdateTime = now;

			// Rotate before computing directions so this frame's movement uses the new heading.
			bool changed = ApplyKeyboardRotation(deltaSeconds);

			// Speed is in scene units per second and does not scale with view distance;
			// GetCurrentMovementSpeed is not used here.
			double modeSpeed = CurrentMode == RoamingMode.Walking ? walkSpeed : flySpeed;
			double speedMultiplier = _shiftPressed ? SpeedMultiplier : 1.0;
			double forwardSpeed = modeSpeed * ForwardMoveSpeedScale * speedMultiplier * deltaSeconds;
			double horizontalSpeed = modeSpeed * HorizontalMoveSpeedScale * speedMultiplier * deltaSeconds;
			double verticalSpeed = modeSpeed * VerticalSpeedMultiplier * speedMultiplier * deltaSeconds;

			Vector3 delta = new Vector3();
			Vector3 forward = GetForwardDirection();
			Vector3 right = GetRightDirection();

			if (_moveForward)
			{
				delta.Add(forward.Clone().MulScalar(forwardSpeed));
			}

			if (_moveBackward)
			{
				// Backward travel is 85% of forward speed.
				delta.Sub(forward.Clone().MulScalar(forwardSpeed * 0.85));
			}

			if (_moveRight)
			{
				delta.Add(right.Clone().MulScalar(horizontalSpeed));
			}

			if (_moveLeft)
			{
				delta.Sub(right.Clone().MulScalar(horizontalSpeed));
			}

			if (_moveUp)
			{
				// Vertical movement is always along world Z, independent of pitch and mode.
				delta.Z += verticalSpeed;
			}

			if (_moveDown)
			{
				// Walking mode: fall slower than rise.
				double downMultiplier = CurrentMode == RoamingMode.Walking ? 0.5 : 1.0;
				delta.Z -= verticalSpeed * downMultiplier;
			}

			if (delta.LengthSq() > 0)
			{
				_object.position.Add(delta);
				// Keep the same look distance so the target moves with the camera instead of the
				// camera orbiting a fixed point.
				UpdateTargetFromCamera(_viewDistance);
				changed = true;
			}

			// Rotation alone also counts as a change, so turning with no translation still
			// dispatches change and redraws.
			if (changed)
			{
				_object.updateMatrix();
				_object.updateMatrixWorld(false);
				_object.updateProjectionMatrix();
				dispatchEvent(_changeEvent);
				glControl.ReDraw();
			}
			else if (HasContinuousInput())
			{
				// Held keys that produced no delta still request a redraw so the host keeps
				// calling Update.
				glControl.ReDraw();
			}
		}
	}
}
