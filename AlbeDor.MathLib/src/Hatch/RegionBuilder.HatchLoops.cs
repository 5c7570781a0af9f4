/*
 * Turns a hatch's boundary loops into single curves for region building. The caller asks for
 * either the outer loops or all the other loops. It gets one curve per loop, plus that loop's
 * index in the hatch, so results can be mapped back to hatch loops. Loops with no edges are
 * skipped.
 */
namespace AlbeDor.MathLib.Hatch
{
    internal partial class RegionBuilder
    {
        /// <summary>
        /// Record of a loop index with its curves and object ids; all its members, the constructor
        /// included, are private to it.
        /// </summary>
        internal class HatchLoop
        {
            private HatchLoop()
            {

            }

            private int m_LoopIndex;
            private CommonArray<Curve2d> m_CurveArray = new CommonArray<Curve2d>();
            private CommonArray<ObjectID> m_ObjIdArray = new CommonArray<ObjectID>();

            private void setCurves(CommonArray<Curve2d> curveList)
            {
                m_CurveArray = curveList;
            }

            private CommonArray<Curve2d> getCurves() {  return m_CurveArray;  }

            private void setObjectIds(CommonArray<ObjectID> idArray)
            {
                m_ObjIdArray = idArray;
            }

            private CommonArray<ObjectID> objectIds() { return m_ObjIdArray; }

            private void setLoopIndex(int index)
            {
                m_LoopIndex = index;
            }

            private int getLoopIndex() { return m_LoopIndex; }
        }

        /// <summary>
        /// The hatch's outer loops (external or outermost), or else its other loops, each as one
        /// curve (a polyline when the loop has several edges), with the loop indexes alongside.
        /// </summary>
        private void getHatchLoops(DbHatch pHatch, bool bExternal, ref CommonArray<Curve2d> loops, ref CommonArray<int> loopIndexes)
        {
            // A loop counts as outer when its type has the external or the outermost bit set;
            // bExternal true keeps those loops, false keeps the rest.
            const int outerFlags = (int)(DbHatch.HatchLoopType.kExternal | DbHatch.HatchLoopType.kOutermost);
            for (int i = 0; i < pHatch.numLoops(); i++)
            {
                bool isOuter = (pHatch.loopTypeAt(i) & outerFlags) != 0;
                if (isOuter != bExternal) continue;
                var edges = pHatch.getLoopAt(i);
                if (edges.Count == 0) continue;
                Curve2d loop;
                // A lone edge is used as it is; several edges are chained, in hatch order, into
                // one closed polyline.
                if (edges.Count == 1)
                {
                    loop = edges.First.Value;
                }
                else
                {
                    var polyline = new Polyline2d();
                    foreach (var edge in edges) polyline.Curve2ds.Add(edge);
                    polyline.IsClosed = true;
                    loop = polyline;
                }
                loops.append(loop);
                loopIndexes.append(i);
            }
        }
    }
}
