/*
 * Turns mouse and keyboard events from the GL control into the pointer, rotation and key flags
 * that Update and the movement helpers read. Every handler does nothing while the controls are
 * disabled.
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
		/// Toggle between walking and roaming mode.
		/// </summary>
		public void ToggleMode()
		{
			// Unlike SetMode, this always raises "modeChange", because the mode always flips.
			CurrentMode = CurrentMode == RoamingMode.Walking ? RoamingMode.Roaming : RoamingMode.Walking;
			dispatchEvent(new ThreeJs4Net.EventArgs { type = "modeChange" });
		}

		public void SetMode(RoamingMode mode)
		{
			if (CurrentMode != mode)
			{
				CurrentMode = mode;
				dispatchEvent(new ThreeJs4Net.EventArgs { type = "modeChange" });
			}
		}

		public void onMouseEvent(string type, MouseEventRuntime e)
		{
			if (!enabled)
			{
				return;
			}

			// Enter and Leave are handled before the null check, so they work even when no event
			// data is passed.
			if (type == "Enter")
			{
				_isPointerActive = true;
				return;
			}

			if (type == "Leave")
			{
				_isPointerActive = false;
				_isRotating = false;
				return;
			}

			if (e == null)
			{
				return;
			}

			if (type == "Down")
			{
				_isPointerActive = true;
				// Storing the press position makes the first Move delta start from the press
				// point; only the right button begins rotation.
				_lastMousePos.Set(e.X, e.Y);
				if (e.Button == LcMouseButtons.Right)
				{
					_isRotating = true;
				}

				return;
			}

			if (type == "Move")
			{
				HandleMouseMove(e);
				return;
			}

			if (type == "Wheel")
			{
				HandleMouseWheel(e);
				return;
			}

			if (type == "Up")
			{
				// Releasing the right button ends rotation, and the stored position keeps later
				// deltas continuous.
				_lastMousePos.Set(e.X, e.Y);
				if (e.Button == LcMouseButtons.Right)
				{
					_isRotating = false;
				}
			}
		}

		public void onKeyDown(KeyEventRuntime e)
		{
			if (!enabled)
			{
				return;
			}

			handleKeyState(e, true);
		}

		public void onKeyUp(KeyEventRuntime e)
		{
			if (!enabled)
			{
				return;
			}

			handleKeyState(e, false);
		}
	}
}
