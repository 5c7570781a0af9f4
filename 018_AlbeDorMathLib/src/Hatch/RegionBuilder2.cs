namespace AlbeDor.MathLib.Hatch
{
    internal partial class RegionBuilder
    {
        /// <summary>
        /// Curves and object ids for one hatch loop, with the loop's index in the hatch.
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
    }
}
