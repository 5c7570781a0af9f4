/*
 * Holds three public lists, each created empty so callers can add to them at once: RegionPath
 * loops, Curve2d lists and integer loop types.
 */
using System.Collections.Generic;

namespace AlbeDor.MathLib.Hatch
{
    internal class HatchParameters
    {
        public List<RegionPath> boundaryLoops = new List<RegionPath>();
        public List<List<Curve2d>> boundaryCurves = new List<List<Curve2d>>();
        public List<int> typeLoops = new List<int>();
    }
}
