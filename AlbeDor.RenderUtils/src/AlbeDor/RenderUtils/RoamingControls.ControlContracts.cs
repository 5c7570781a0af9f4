/*
 * Places the camera and target from a reset, a focus request, another camera-control object, or
 * the camera's current pose. After any pose change, each entry point rederives yaw and pitch with
 * UpdateAnglesFromCamera. It then calls UpdateSpeedScale, which sets speeds and _viewDistance from
 * the camera-target distance. Last, UpdateTargetFromCamera puts the target back on the yaw/pitch
 * look ray at that distance.
 */
using System;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
	public partial class RoamingControls
	{
		/// <summary>
		/// Clear all pressed keys and invalidate the frame clock.
		/// </summary>
		public void ClearState()
		{
			ClearMovementState();
			_isPointerActive = enabled;
			_isRotating = false;
			// When disabled, MinValue makes the first enabled Update use a fixed 1/60 s step
			// instead of a stale elapsed time.
			_lastUpdateTime = enabled ? DateTime.Now : DateTime.MinValue;
			UpdateAnglesFromCamera();
			UpdateSpeedScale();
			// The clamp to at least 1 keeps the target from collapsing onto the camera position.
			UpdateTargetFromCamera(Math.Max(_object.position.DistanceTo(target), 1));
		}

		public void Focus(Vector3 center, Vector3 normal, Box3 boundingBox)
		{
			// Half the box diagonal, floored at 1000: a diagonal of 4000 gives 2000, while a null
			// or tiny box gives 1000.
			double dist = Math.Max((boundingBox?.GetSize()?.Length() ?? 0) * 0.5, 1000);
			Vector3 viewDir = normal?.Clone();
			// A missing or near-zero normal falls back to looking along -Y.
			if (viewDir == null || viewDir.LengthSq() < 1e-12)
			{
				viewDir = new Vector3(0, -1, 0);
			}

			viewDir.Normalize();
			_object.up.Set(0, 0, 1);
			// The camera sits dist behind center along viewDir: center (0,0,0), viewDir (0,-1,0),
			// dist 1000 gives position (0,1000,0).
			_object.position.Copy(center).Sub(viewDir.Clone().MulScalar(dist));
			target.Copy(center);
			_object.LookAt(center);
			UpdateAnglesFromCamera();
			UpdateSpeedScale();
			// The target is rebuilt from the clamped pitch, so a normal pointing straight down
			// yields a target slightly off center.
			UpdateTargetFromCamera(dist);
			_object.updateMatrix();
			_object.updateMatrixWorld(false);
			_object.updateProjectionMatrix();
		}

		public void Clone(ILcCameraControls source)
		{
			if (source == null)
			{
				return;
			}

			_object.up.Set(0, 0, 1);
			// For another RoamingControls, angles, speeds and mode are copied directly rather than
			// rederived.
			if (source is RoamingControls roaming)
			{
				_object.position.Copy(roaming._object.position);
				_object.quaternion.Copy(roaming._object.quaternion);
				target.Copy(roaming.target);
				_yaw = roaming._yaw;
				_pitch = roaming._pitch;
				_baseMoveSpeed = roaming._baseMoveSpeed;
				_baseWheelStep = roaming._baseWheelStep;
				_viewDistance = roaming._viewDistance;
				CurrentMode = roaming.CurrentMode;
			}
			else
			{
				Camera sourceCamera = null;
				Vector3 sourceTarget = null;
				// Other control types supply only a camera and target; an unrecognized type leaves
				// the pose unchanged, though it is still resynced below.
				if (source is OrbitControls orbit)
				{
					sourceCamera = orbit._object;
					sourceTarget = orbit.target;
				}
				else if (source is RvtControls rvt)
				{
					sourceCamera = rvt._object;
					sourceTarget = rvt.target;
				}
				else if (source is SuControls su)
				{
					sourceCamera = su._object;
					sourceTarget = su.target;
				}

				if (sourceCamera != null && sourceTarget != null)
				{
					_object.position.Copy(sourceCamera.position);
					_object.quaternion.Copy(sourceCamera.quaternion);
					target.Copy(sourceTarget);

					// If the source was orthographic, ensure the perspective camera keeps a safe distance.
					if (sourceCamera is OrthographicCamera ortho)
					{
						HandleOrthographicCameraSwitch(ortho);
					}
				}
			}

			UpdateAnglesFromCamera();
			UpdateSpeedScale();
			UpdateTargetFromCamera(Math.Max(_object.position.DistanceTo(target), 1));
			_object.updateMatrix();
			_object.updateMatrixWorld(false);
			_object.updateProjectionMatrix();
		}

		public void SyncFromCamera(Vector3 syncTarget = null)
		{
			_object.up.Set(0, 0, 1);
			if (syncTarget != null)
			{
				target.Copy(syncTarget);
			}

			UpdateAnglesFromCamera();
			UpdateSpeedScale();
			UpdateTargetFromCamera(Math.Max(_object.position.DistanceTo(target), 1));
		}
	}
}
