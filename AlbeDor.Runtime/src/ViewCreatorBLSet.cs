using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// The rules of one kind of view (plan, elevation, section) that ViewBuilder asks while it turns
    /// projected polygons into a view: which polygons are kept, which join the merge, which are
    /// hidden, which grid axes are drawn, and hooks around each merge. The base keeps and merges
    /// every polygon, hides none and draws every axis.
    /// </summary>
    public class ViewCreatorBLSet
    {
        public ViewCreatorBLSet(ViewBuildContext context)
        {
            Context = context;
        }

        public ViewBuildContext Context { get; }

        public virtual bool IsPolyNeed(Polygon poly, ProjectionContext branch) => true;

        public virtual bool IsPolyJoinMerge(Polygon poly, ProjectionContext branch) => true;

        public virtual bool IsPolyHide(Polygon poly) => false;

        public virtual List<Polygon> GetViewAxisData(ListEx<Polygon> axisData, Dictionary<string, List<Polygon>> groupPolys)
        {
            return axisData.ToList();
        }

        public virtual void MergeStart(List<Polygon> polys)
        {
        }

        public virtual void MergeEnd(List<Polygon> polys, List<Polygon> resultPolys)
        {
        }
    }
}
