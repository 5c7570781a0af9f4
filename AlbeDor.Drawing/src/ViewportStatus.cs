using System;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// Values are single bits so several states can be active at once and tested with HasFlag;
    /// CursorStatus is a mask of some of them.
    /// </summary>
    [Flags]
    public enum ViewportStatus
    {
        None = 0,
        InAction = 1,
        RectSelect = 2,
        MidButtonPan = 4,
        DragSelection = 8,
        DragGrip = 16,
        Pasting = 32,
        ContextMenu = 64,
        CmdTextInInput = 128,
        Edit = 256,
        ElementInInput = 512,
        /// <summary>
        /// The states the cursor shape depends on (ChangeCursor draws the crosshair for them).
        /// </summary>
        CursorStatus = Edit | DragGrip,
    }
}
