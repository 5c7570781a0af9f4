/*
 * SectionBox holds the four corner points of a box. LcViewRef places an LcViewDef as a block
 * reference and hit-tests its view elements. A pointer is mapped into the definition's
 * coordinates, checked against each element's bounding box, then against its region polygons. A
 * point inside an outer loop but also inside one of its inner loops doesn't count.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Linq;

namespace AlbeDor.Core
{
    public sealed class SectionBox
    {
        /// <summary>
        /// 左下
        /// </summary>
        public Vector2 LeftBottomPoint;
        /// <summary>
        /// 右下
        /// </summary>
        public Vector2 RightBottomPoint;
        /// <summary>
        /// 左上
        /// </summary>
        public Vector2 LeftUpPoint;
        /// <summary>
        /// 右上
        /// </summary>
        public Vector2 RightUpPoint;

        public SectionBox()
        {

        }
    }

    public class LcViewRef : LcBlockRef, IUpdateObject
    {
        public LcViewDef ViewDef
        {
            get => Block as LcViewDef;
            set
            {
                Block = value;
            }
        }

        /// <summary>
        /// With no view definition, the reference reports that it needs an update.
        /// </summary>
        public bool NeedUpdate => ViewDef?.NeedUpdate ?? true;

        public LcViewRef(LcViewDef viewDef) : base(viewDef)
        {
            Type = BuiltinElementType.ViewRef;
        }

        public LcViewRef() : base() { Type = BuiltinElementType.ViewRef; }

        public override LcElement Clone()
        {
            // The constructor receives the same definition; Copy then fills in the remaining
            // state.
            var clone = new LcViewRef(ViewDef);
            clone.Copy(this);
            return clone;
        }


        public LcViewElement HitViewEleRegion(Vector2 pointer) 
        {
            // The point is cloned so the caller's vector isn't changed; MatrixInverse moves it
            // from the reference's placement into the definition's coordinates.
            var iPoint = pointer.Clone().ApplyMatrix3(this.MatrixInverse);
            foreach (var ele in this.ViewDef.Elements)
            {
                if (!(ele is LcViewElement viewEle))
                    continue;
                if (!viewEle.BoundingBox.ContainsPoint(iPoint))
                    continue;
                foreach (var regionPolygon in viewEle.Regions)
                {
                    // Each loop is flattened into a point array; a loop with fewer than three
                    // points can't enclose anything and is skipped.
                    Vector2[] points = regionPolygon.Outloop.SelectMany(c => c.GetPoints()).ToArray();

                    if (points.Length < 3 || !Polygon2d.ContainPoint(points, iPoint))
                    {
                        continue;
                    }

                    // A point inside a hole counts as a miss for this region only; the element's
                    // other regions are still tried.
                    var insert = true;
                    if (regionPolygon.Innerloops != null && regionPolygon.Innerloops.Count > 0)
                    {
                        for (int i = 0; i < regionPolygon.Innerloops.Count; i++)
                        {
                            points = regionPolygon.Innerloops[i].SelectMany(c => c.GetPoints()).ToArray();

                            if (points.Length >= 3 && Polygon2d.ContainPoint(points, iPoint))
                            {
                                insert = false;
                                break;
                            }
                        }
                    }
                    if (insert)
                    {
                        // The first hit in element order wins, so overlapping elements resolve to
                        // the earlier one.
                        return viewEle;
                    }
                }
            }
            return null;
        }
    }
}
