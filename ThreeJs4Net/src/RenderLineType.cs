/*
 * A named line pattern with its total length, flat draw-command list, shape flag and per-index
 * text-shape properties.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace ThreeJs4Net
{
    public sealed class RenderLineType
    {
        public string Name;
        public double Length;
        public double[] DrawCommands;
        public bool IsShape;
        public Dictionary<int, SpecialLineTypeProps> TextShapeInfo;
    }
}
