/*
 * Holds one projection's output: contexts, view build context, resulting view and range frame,
 * plus nested sub-results, which the constructor starts as an empty list.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public class ProjectionResult
    {
        public List<ProjectionContext> ProjectionContexts { get; set; }
        public ViewBuildContext ViewCtx { get; set; }
        public View ResultView { get; set; }

        public List<ProjectionResult> SubResults { get; set; }
        public ShapeObject RangeFrame { get; set; }
        public ProjectionResult()
        {
            SubResults = new List<ProjectionResult>();
        }
    }
}
