/*
 * Follows the same pattern as the curve list, for pairs of doubles. Every insert, replace or
 * removal passes the whole list to RefreshLineWidths on the polyline from CurPolyline, before the
 * base After notifications run.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;

namespace AlbeDor.Core
{
    public class LcListLineWidths : LcList<(double, double)>
    {
        /// <summary>
        /// The elements are value tuples, so copying them already gives independent values. The
        /// copy has no polyline getter.
        /// </summary>
        public LcListLineWidths Clone()
        {
            var curveList = new LcListLineWidths();
            foreach (var curve2d in this)
            {
                curveList.Add(curve2d);
            }
            return curveList;
        }

        public Func<LcPolyLine> CurPolyline;

        #region 更新Polyline
        private void UpdatePolyline()
        {
            var pline = GetPL();
            pline?.RefreshLineWidths(this);
        }

        protected override void OnInsertItemAfter(int idx, (double, double) item)
        {
            UpdatePolyline();
            base.OnInsertItemAfter(idx, item);
        }
        protected override void OnSetItemAfter(int index, (double, double) item)
        {
            UpdatePolyline();
            base.OnSetItemAfter(index, item);
        }
        protected override void OnRemoveItemAfter(int idx, (double, double) item)
        {
            UpdatePolyline();
            base.OnRemoveItemAfter(idx, item);
        }

        public LcListLineWidths SetPolylineGetter(Func<LcPolyLine> curPolyline)
        {
            CurPolyline = curPolyline;
            return this;
        }
        public LcPolyLine GetPL()
        {
            return CurPolyline?.Invoke();
        }

        /// <summary>
        /// Value-tuple Equals compares both components, so (1.0, 2.0) matches only an entry holding
        /// exactly those two values. Returns -1 when none does.
        /// </summary>
        public int FindIndex((double, double) curve)
        {
            for (var i = 0; i < this.Count; i++)
            {
                if (this[i].Equals(curve))
                {
                    return i;
                }
            }
            return -1;
        }
        #endregion

    }
}
