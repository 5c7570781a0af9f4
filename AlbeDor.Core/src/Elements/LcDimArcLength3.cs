/*
 * Holds the centre and two end points of an arc-length dimension, plus an angle value kept as text
 * and a letter defaulting to "AL". It overrides no copy, clone or dictionary members, so those
 * come from LcDimension3.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System;

namespace AlbeDor.Core.Elements
{
    public class LcDimArcLength3 : LcDimension3
    {
        public Vector2 Center { get; set; }
        public Vector2 StartP { get; set; }
        public Vector2 EndP { get; set; }
        public string AngleValue { get; set; }
        public string Letter { get; set; } = "AL";

        public LcDimArcLength3()
        {
            Type = BuiltinElementType.DimArcLengthObject3;
        }
        public LcDimArcLength3(Vector2 center, Vector2 startP, Vector2 endP) : this()
        {
            Center = center;
            StartP = startP;
            EndP = endP;
        }
    }
}
