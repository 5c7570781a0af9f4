/*
 * Combinable bit flags; ByEntity and Default alias None, and Color | LineType gives 5.
 */
using System;

namespace AlbeDor.MathLib
{
    [Flags]
    public enum RenderByBlockEnum
    {
        None=0,
        Color=1,
        Transparency=2,
        LineType=4,
        LineWeight=8,
        MultiBlockData=16,
        ByEntity=None,
        Default=None,
        ByBlockColor=Color,
        ByBlockOpacity=Transparency,
    }
}
