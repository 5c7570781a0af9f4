/*
 * Tries to rebuild the target from a sketch and model lines, and returns whether this succeeded.
 */
using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    public interface ISketchRebuildTarget
    {
        bool TryRebuildFromSketch(SketchTemplate sketch, IEnumerable<AlbeDor.Core.Elements.LcCurve3d> modelLines);
    }
}
