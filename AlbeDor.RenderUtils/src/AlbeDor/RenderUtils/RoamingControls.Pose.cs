/*
 * Converts between the camera's orientation and yaw/pitch angles in a Z-up world. Yaw is the
 * heading from +X in the XY plane, and pitch is the elevation. The target is kept at _viewDistance
 * along that look ray, so turning pivots about the camera. Speed scales grow with the
 * camera-target distance.
 */
using System;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
	public partial class RoamingControls
	{
		private void UpdateAnglesFromCamera()
		{
			Vector3 dir = _object.getWorldDirection(new Vector3()).Normalize();
			// Example: a direction of (0,1,0) gives yaw π/2 and pitch 0.
			_yaw = Math.Atan2(dir.Y, dir.X);
			double horizontal = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
			_pitch = Math.Atan2(dir.Z, Math.Max(horizontal, 1e-9));
			// Clamping keeps pitch just short of straight up or down, so the look direction never
			// runs parallel to up.
			_pitch = Math.Max(MinPitch, Math.Min(MaxPitch, _pitch));
		}

		private void UpdateCameraDirectionOnly()
		{
			Vector3 lookDir = GetLookDirection();
			// The target moves with the direction while the position stays fixed, so mouse and
			// keyboard turning rotate in place.
			target.Copy(_object.position).AddScaledVector(lookDir, _viewDistance);
			_object.LookAt(target);

			// Update projection matrix to ensure proper rendering after camera direction changes
			_object.updateProjectionMatrix();
		}

		private void UpdateTargetFromCamera(double distance)
		{
			// _viewDistance is floored at 1 so the target never coincides with the camera.
			_viewDistance = Math.Max(distance, 1);
			Vector3 lookDir = GetLookDirection();
			target.Copy(_object.position).AddScaledVector(lookDir, _viewDistance);
			_object.LookAt(target);
		}

		private void UpdateSpeedScale()
		{
			double distance = Math.Max(_object.position.DistanceTo(target), 1);
			_viewDistance = distance;
			// Example: a distance of 500 hits the floors, giving move speed 600 and wheel step
			// 300; a distance of 2000 gives 1800 and 1500.
			_baseMoveSpeed = Math.Max(distance * 0.9, 600);
			_baseWheelStep = Math.Max(distance * 0.75, 300);
		}

		private double GetCurrentMovementSpeed()
		{
			// Recomputing here scales speed with the current distance, and the public
			// MovementSpeed is overwritten each call.
			UpdateSpeedScale();
			MovementSpeed = _baseMoveSpeed;
			return MovementSpeed;
		}

		private double GetCurrentWheelStep()
		{
			UpdateSpeedScale();
			// With the default multiplier of 6, a distance of 2000 gives 1500 × 6 = 9000 units per
			// notch.
			return _baseWheelStep * WheelSpeedMultiplier;
		}

		private bool HasMovementInput()
		{
			return _moveForward || _moveBackward || _moveLeft || _moveRight || _moveUp || _moveDown;
		}

		private bool HasContinuousInput()
		{
			return HasMovementInput() || _turnLeft || _turnRight;
		}

		private Vector3 GetLookDirection()
		{
			double cosPitch = Math.Cos(_pitch);
			return new Vector3(
				cosPitch * Math.Cos(_yaw),
				cosPitch * Math.Sin(_yaw),
				Math.Sin(_pitch)).Normalize();
		}

		/// <summary>
		/// Walking mode uses a planar heading: W/S no longer depend on pitch.
		/// Roaming mode keeps the full camera direction for fly-through navigation.
		/// </summary>
		private Vector3 GetForwardDirection()
		{
			if (CurrentMode == RoamingMode.Walking)
			{
				// Walking drops pitch, so W and S stay level even while looking down.
				return new Vector3(Math.Cos(_yaw), Math.Sin(_yaw), 0).Normalize();
			}

			return GetLookDirection();
		}

		private Vector3 GetRightDirection()
		{
			Vector3 forward = GetLookDirection();
			Vector3 right = forward.Clone().Cross(_object.up);
			// This fallback is used only when the cross product with up is nearly zero.
			if (right.LengthSq() < 1e-12)
			{
				right.Set(-Math.Sin(_yaw), Math.Cos(_yaw), 0);
			}

			return right.Normalize();
		}
	}
}
