using AlbeDor.Core;
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// The outcome of building one 2D view (ProjectionResult.ResultView): the merged polygons per
    /// merge configuration, the polygons before the union, and the view's extent.
    /// </summary>
    public class View
    {
        public LcBuilding Building { get; set; }
        public Box2 RangeBox2 { get; set; }
        public Dictionary<MergeConfig, Dictionary<string, List<Polygon>>> GroupPolysForMerge { get; set; }
        public List<MergeConfigResultPolys> Result { get; set; }
        public List<Polygon> BeforUnionPolys { get; } = new List<Polygon>();
    }

    /// <summary>
    /// The polygons of one merge configuration: merged, left unmerged, and those shown.
    /// </summary>
    public class MergeConfigResultPolys
    {
        public MergeConfig MergeConfig { get; set; }
        public List<Polygon> MergedPolys { get; set; }
        public List<Polygon> UnMergePolys { get; set; }
        public List<Polygon> ShowPolys { get; set; }
    }
}
