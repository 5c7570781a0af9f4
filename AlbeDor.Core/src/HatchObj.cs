/*
 * Enumerations that describe hatches: boundary path flags, which combine bitwise, plus the hatch
 * style, the hatch type, and whether the fill is a pattern or solid.
 */
using AlbeDor.MathLib;
using System;

namespace AlbeDor.Core
{
    [Flags]
    public enum HatchBoundaryPathTypeFlags
    {
        Default = 0,//0
        External = 1,//1
        Polyline = 2,//2
        Derived = 4,//4
        Textbox = 8,//8
        Outermost = 16,//10000
    }

    public enum HatchStyle
    {
        Normal = 0,
        Outer = 1,
        Ignore = 2
    }

    public enum HatchType
    {
        UserDefined,
        Predefined,
        Custom
    }

    public enum HatchFillType
    {
        PatternFill,
        SolidFill
    }
}
