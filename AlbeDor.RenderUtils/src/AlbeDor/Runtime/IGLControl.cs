/*
 * Defines flag sets for mouse buttons and key modifiers, plus the contract of a GL drawing
 * surface. The surface reports whether it is current, its view size and editor bounds, can be made
 * current, takes and releases lifecycle, input, resize and render callbacks, and can be asked to
 * redraw.
 */
using System;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// Each value is a separate bit, so buttons held together combine, e.g. Left | Right = 3.
    /// </summary>
    [Flags]
    public enum LcMouseButtons
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 4
    }

    [Flags]
    public enum LcKeyModifiers
    {
        None = 0,
        Alt = 1, Control = 2, Shift = 4, Meta = 8,
        /// <summary>The key was sent by a right mouse click (which confirms like Enter).</summary>
        RightButton = 16
    }

    public interface IGLControl
    {
        bool IsCurrent { get;}

        int ViewWidth { get; }

        int ViewHeight { get; }

        Bounds EditorBounds { get; }

        void MakeCurrent();

        void AttachEvents(Action onInit = null, Action onDestory = null, Action<string, MouseEventRuntime> mouseEvent = null, Action<KeyEventRuntime> keyDown = null, 
            Action<KeyEventRuntime> keyUp = null, Action<KeyEventRuntime> keyPress = null, Action<Bounds> sizeChanged = null, Action onRender = null);
        void DetachEvents(Action onInit = null, Action onDestory = null, Action<string, MouseEventRuntime> mouseEvent = null, Action<KeyEventRuntime> keyDown = null,
            Action<KeyEventRuntime> keyUp = null, Action<KeyEventRuntime> keyPress = null, Action<Bounds> sizeChanged = null, Action onRender = null);
        void ReDraw();
    }
}
