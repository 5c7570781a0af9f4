using System;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    //备注：只读属性去Properties，可写属性去Document类的Property与Propertys
    [Flags]
    public enum ElementStatus
    {
        Normal = 0,
        Disabled = 1,
        Dragging = 2,
        Selected = 4,
        InputSelected = 8,
        RefEditingSelected = 16,
        Hovered = 32,
        /// <summary>Not drawn (hidden while another copy stands in for it).</summary>
        Hidden = 64,
        /// <summary>Taken out of the drawing.</summary>
        Deleted = 128
    }
}
