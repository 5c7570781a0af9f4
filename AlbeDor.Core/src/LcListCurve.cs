/*
 * Keeps a list of Curve2d items tied to a polyline. After each insert, replace or removal, the
 * polyline returned by CurPolyline is refreshed from the whole list before the base After
 * notifications run. SetPolylineGetter attaches the polyline and returns the list for chaining.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;

namespace AlbeDor.Core
{
    public class LcListCurve : LcList<Curve2d>
    {
        /// <summary>
        /// Each curve is cloned, so edits to the copy leave the source curves alone, and the copy
        /// has no polyline getter. This hides the base Clone instead of overriding it, so a call
        /// through an LcList&lt;Curve2d&gt; reference gets the shallow base copy.
        /// </summary>
        public LcListCurve Clone()
        {
            var curveList = new LcListCurve();
            //需要深度复制所有曲线
            foreach (var curve2d in this)
            {
                curveList.Add(curve2d.Clone());
            }
            return curveList;
        }
  
        public Func<LcPolyLine> CurPolyline;
        #region 更新Polyline
        private void UpdatePolyline()
        {
            var pline = GetPL();
            pline?.RefreshPloyline(this);
        }


        protected override void OnInsertItemAfter(int idx, Curve2d item)
        {
            UpdatePolyline();
            base.OnInsertItemAfter(idx, item);
        }
        protected override void OnSetItemAfter(int index, Curve2d item)
        {
            UpdatePolyline();
            base.OnSetItemAfter(index, item);
        }
        protected override void OnRemoveItemAfter(int idx, Curve2d item)
        {
            UpdatePolyline();
            base.OnRemoveItemAfter(idx, item);
        }

        public LcListCurve SetPolylineGetter(Func<LcPolyLine> curPolyline)
        {
            CurPolyline = curPolyline;
            return this;
        }
        public LcPolyLine GetPL()
        {
            return CurPolyline?.Invoke();
        }
        

        /// <summary>
        /// Matches with Curve2d.Equals and returns -1 when nothing matches.
        /// </summary>
        public int FindIndex(Curve2d curve)
        {
            for(var i = 0; i < this.Count; i++)
            {
                if(this[i].Equals(curve))
                {
                    return i;
                }
            }
            return -1;
        }
        #endregion

    }

}
