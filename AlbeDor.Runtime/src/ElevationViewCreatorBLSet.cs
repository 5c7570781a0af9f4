/*
 * Adjusts view building for elevation drawings. Axis data is cut down to the two outermost marked
 * grid axes, and polygons of doors, windows and openings are kept out of join merging.
 */
#nullable disable
using AlbeDor.Core;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime {
    /// <summary>
    /// 立面图
    /// </summary>
    public class ElevationViewCreatorBLSet : ViewCreatorBLSet {
        public ElevationViewCreatorBLSet(ViewBuildContext context) : base(context) { }

        /// <summary>
        /// 获取视图轴网
        /// </summary>
        public override List<Polygon> GetViewAxisData(ListEx<Polygon> axisData, Dictionary<string, List<Polygon>> groupPolys) {
            var resultAxis = new List<Polygon>();
            if (axisData.Count > 0) {
                // Only polygons whose Ext "bmdAxles" entry is non-empty count. Sorting by the
                // first projected point's X puts the leftmost axis first and the rightmost last.
                var lineAxis = axisData.Where(b => {
                    return !string.IsNullOrEmpty(b.Ext["bmdAxles"].ToString());
                }).OrderBy(poly => poly.PrjPoints[0].X).ToList();
                if (lineAxis.Count > 0) {
                    // With a single matching axis, the same polygon is added twice.
                    var rangeAxis = new List<Polygon>{
                        lineAxis[0],
                        lineAxis.Last()
                    };
                    resultAxis.AddRange(rangeAxis);
                }
            }

            var elevationAxis = GenElevationLines(groupPolys);
            resultAxis.AddRange(elevationAxis);

            return resultAxis;
        }

        /// <summary>
        /// 生成标高线
        /// </summary>
        public List<Polygon> GenElevationLines(Dictionary<string, List<Polygon>> groupPolys) {
            // An empty group dictionary returns an empty list at once.
            if (groupPolys.Count == 0) return new List<Polygon>();
            groupPolys.Values.SelectMany(ps=>ps).SelectMany(p=>p.PrjPoints).ToListEx();
            groupPolys.Values.FirstOrDefault().FirstOrDefault().GetExtAlbElement();
            return new List<Polygon>();
        }

        /// <summary>
        /// 门窗样式为实体样式
        /// </summary>
        public override bool IsPolyJoinMerge(Polygon poly, ProjectionContext prjCtx) {
            var styleCategory = poly.GetCategory();
            // Categories 门, 窗 and 洞口 return false; every other category defers to the base rule.
            if (styleCategory == "门" || styleCategory == "窗" || styleCategory == "洞口") {
                return false;
            }

            return base.IsPolyJoinMerge(poly, prjCtx);
        }
    }
}
