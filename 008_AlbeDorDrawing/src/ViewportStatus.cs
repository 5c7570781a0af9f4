using System;

namespace AlbeDor.Drawing
{
    public enum ViewportEditStatus
    {
        None = 0,
        RefEditing = 1,
        BEditing = 2,
    }

    /// <summary>
    /// Values are single bits so several states can be active at once and tested with HasFlag.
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
    }
}
