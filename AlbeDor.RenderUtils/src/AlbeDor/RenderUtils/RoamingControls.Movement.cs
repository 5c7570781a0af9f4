using System;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
	public partial class RoamingControls
	{
		private void HandleOrthographicCameraSwitch(OrthographicCamera orthoCamera)
		{
			// Check if current distance is appropriate for perspective viewing
			double currentDistance = _object.position.DistanceTo(target);

			// If we have model bounds, use them to determine appropriate distance
			if (ModelBox != null && !ModelBox.IsEmpty())
			{
				double modelSize = ModelBox.GetSize().Length();
				Vector3 modelCenter = ModelBox.GetCenter();

				// Set reasonable distance based on model size
				double minDistance = modelSize * 0.5; // Don't get too close
				double maxDistance = modelSize * 2.0; // Don't go too far

				// Only distances outside 0.5x..2x the model diagonal are reset, to exactly 1x
				// along the current view line.
				if (currentDistance < minDistance || currentDistance > maxDistance)
				{
					// Move camera to a good viewing distance
					double targetDistance = modelSize * 1.0;
					Vector3 direction = target.Clone().Sub(_object.position).Normalize();
					_object.position.Copy(target).Sub(direction.MulScalar(targetDistance));
				}

				// Update target to be closer to model center if needed
				if (target.DistanceTo(modelCenter) > modelSize * 0.5)
				{
					// Move 30% of the way toward the model center rather than snapping to it.
					target.Lerp(modelCenter, 0.3);
					_object.LookAt(target);
				}
			}
			else
			{
				// Fallback: use orthographic camera parameters to determine distance
				// Orthographic cameras define view in terms of left/right/top/bottom planes
				double viewWidth = orthoCamera.right / Math.Max(orthoCamera.zoom, 0.01);
				double viewHeight = orthoCamera.top / Math.Max(orthoCamera.zoom, 0.01);
				double viewSize = Math.Max(viewWidth, viewHeight);

				// Estimate appropriate perspective distance based on view size
				// Perspective camera with typical FOV (~60 deg vertical)
				// For perspective camera: visible width at distance d = 2 * d * tan(fov/2)
				double fov = 60.0 * Math.PI / 180.0;
				// Distance that fits viewSize across a 60 degree field, but at least 5000; e.g.
				// viewSize 10000 gives about 8660.
				double minDistance = Math.Max(viewSize / (2 * Math.Tan(fov / 2)), 5000);

				// Ensure camera is at a reasonable distance for perspective
				if (currentDistance < minDistance)
				{
					Vector3 direction = target.Clone().Sub(_object.position).Normalize();
					// The camera is only ever pushed back, never pulled closer.
					_object.position.Copy(target).Sub(direction.MulScalar(minDistance));
				}
			}

			// Reset perspective camera properties to ensure proper display
			InitializePerspectiveCamera();
		}

		private void InitializePerspectiveCamera()
		{
			if (_object is PerspectiveCamera perspective)
			{
				// Reset FOV to reasonable default if needed
				perspective.fov = 60;

				// Ensure near/far planes are appropriate for current scene scale
				double distance = _object.position.DistanceTo(target);
				// Near is 0.1% of distance and far is 100x, floored at 1 and 50000, keeping the
				// depth range proportional to the distance.
				perspective.near = Math.Max(distance * 0.001, 1);
				perspective.far = Math.Max(distance * 100, 50000);
				perspective.updateProjectionMatrix();
			}
		}

		private void ClearMovementState()
		{
			_moveForward = false;
			_moveBackward = false;
			_moveLeft = false;
			_moveRight = false;
			_moveUp = false;
			_moveDown = false;
			_turnLeft = false;
			_turnRight = false;
			_shiftPressed = false;
		}

		private void HandleMouseMove(MouseEventRuntime e)
		{
			Vector2 pos = new Vector2(e.X, e.Y);
			if (!_isPointerActive)
			{
				// The first move after activation only seeds the position, so the pointer
				// re-entering does not cause a jump.
				_lastMousePos.Copy(pos);
				_isPointerActive = true;
				return;
			}

			Vector2 deltaPos = new Vector2().SubVectors(pos, _lastMousePos);
			_lastMousePos.Copy(pos);

			if (!_isRotating)
			{
				return;
			}

			if (Math.Abs(deltaPos.X) < double.Epsilon && Math.Abs(deltaPos.Y) < double.Epsilon)
			{
				return;
			}

			ApplyMouseRotation(deltaPos);

			// Update camera matrices
			_object.updateMatrix();
			_object.updateMatrixWorld(false);
			_object.updateProjectionMatrix();

			dispatchEvent(_changeEvent);
			// Also advance keyboard movement so held keys stay responsive while the mouse is
			// dragged.
			Update();
		}

		private void HandleMouseWheel(MouseEventRuntime e)
		{
			// One standard wheel notch is 120 units, so each notch steps one wheel step; the sign
			// sets the direction.
			double wheelStep = e.DeltaY / 120.0;
			if (Math.Abs(wheelStep) < double.Epsilon)
			{
				return;
			}

			// Step grows with view distance: at distance 1000 it is 750 * 6 = 4500 units per
			// notch.
			double dollySpeed = GetCurrentWheelStep();
			Vector3 forward = GetLookDirection();
			_object.position.AddScaledVector(forward, dollySpeed * wheelStep);
			UpdateTargetFromCamera(_viewDistance);

			// Update camera matrices
			_object.updateMatrix();
			_object.updateMatrixWorld(false);
			_object.updateProjectionMatrix();

			dispatchEvent(_changeEvent);
			Update();
		}

		private void ApplyMouseRotation(Vector2 deltaPos)
		{
			Bounds bounds = glControl.EditorBounds;
			// Rotation is per viewport height, so a full-height drag turns 1.8 rad whatever the
			// window size; height is floored at 1.
			double viewHeight = Math.Max((double)bounds.Height, 1.0);
			const double lookSpeedMultiplier = 1.8;
			double radiansPerPixel = lookSpeedMultiplier / viewHeight;

			_yaw -= deltaPos.X * radiansPerPixel;
			_pitch -= deltaPos.Y * radiansPerPixel;
			// Pitch stays just short of vertical so the look direction never becomes parallel to
			// the up axis.
			_pitch = Math.Max(MinPitch, Math.Min(MaxPitch, _pitch));
			UpdateCameraDirectionOnly();
		}

		private bool ApplyKeyboardRotation(double deltaSeconds)
		{
			double turnDirection = 0;
			if (_turnLeft)
			{
				turnDirection -= 1;
			}

			if (_turnRight)
			{
				turnDirection += 1;
			}

			if (Math.Abs(turnDirection) < 1e-12)
			{
				return false;
			}

			double speedMultiplier = _shiftPressed ? SpeedMultiplier : 1.0;
			// Left gives +1 to yaw, i.e. counterclockwise about Z.
			_yaw -= turnDirection * KeyboardTurnSpeed * deltaSeconds * speedMultiplier;
			UpdateCameraDirectionOnly();
			return true;
		}

		private void handleKeyState(KeyEventRuntime e, bool pressed)
		{
			const int VK_W = 87;
			const int VK_S = 83;
			const int VK_Q = 81;
			const int VK_E = 69;
			const int VK_R = 82;
			const int VK_F = 70;
			const int VK_A = 65;
			const int VK_D = 68;
			const int VK_SHIFT = 16;
			const int VK_V = 86;

			switch (e.KeyCode)
			{
				case VK_W:
					_moveForward = pressed;
					break;
				case VK_S:
					_moveBackward = pressed;
					break;
				// Q/R and E/F are alternate bindings for up and down; releasing either clears the
				// shared flag even if its twin is held.
				case VK_Q:
					_moveUp = pressed;
					break;
				case VK_E:
					_moveDown = pressed;
					break;
				case VK_R:
					_moveUp = pressed;
					break;
				case VK_F:
					_moveDown = pressed;
					break;
				case VK_A:
					_moveLeft = pressed;
					break;
				case VK_D:
					_moveRight = pressed;
					break;
				case VK_SHIFT:
					_shiftPressed = pressed;
					break;
				case VK_V:
					// Toggle only on press so key repeat or release does not flip the mode twice.
					if (pressed)
					{
						ToggleMode();
					}
					break;
				default:
					// Unhandled keys return here so they do not trigger a redraw.
					return;
			}

			glControl.ReDraw();
		}
	}
}
