/*
 * An element whose geometry is only groups of 2D outline curves. Its bounding boxes, box-selection
 * tests and saved form are all derived from those curves, which are stored under the key
 * "ShapeCurves".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public class LcViewProxyProject : LcElement
    {
        public Curve2dGroupCollection Curve2DGroups;//轮廓边线

        public LcViewProxyProject()
        {
            Type = BuiltinElementType.LcViewProxyProject;
            Curve2DGroups = new Curve2dGroupCollection();
        }

        public override LcElement Clone()
        {
            var element = new LcViewProxyProject();
            element.Copy(this);
            return element;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            // The collection is assigned by reference, so a clone and its source share the same
            // curve groups.
            Curve2DGroups = (src as LcViewProxyProject).Curve2DGroups;
        }


        #region box
        public override Box2 GetBoundingBox()
        {
            // Starts as an empty box and grows by the bounds of each group's curves; with no
            // groups the empty box is returned.
            var box = new Box2(null, null);

            if (Curve2DGroups != null)
            {
                foreach (var cs in Curve2DGroups)
                {
                    var psbox = Curve2d.CalCurvesBoundBox(cs.Curve2ds);
                    box.Union(psbox);
                }
            }
            return box;
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)//注意矩阵变化后的包络框计算，要重新计算，不能变化上面的
        {
            var box = new Box2(null, null);

            if (Curve2DGroups != null)
            {
                // Every point from GetPoints is transformed and a fresh box is fitted around them.
                // Transforming the existing box instead would enclose more than the curves under
                // rotation.
                var pts = Curve2DGroups
                    .SelectMany(cs => cs.Curve2ds
                        .SelectMany(c => c.GetPoints()))
                    .ToArray();
                pts.ForEach(p => p.ApplyMatrix3(matrix));
                box.SetFromPoints(pts);
            }
            return box;

        }

        #endregion

        #region 图元区域判断
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // Cheap bounding-box rejection before the per-segment containment test.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox)) return false;

            var pts = Curve2DGroups
                .SelectMany(cs => cs.Curve2ds
                    .SelectMany(c => c.GetPoints()))
                .ToArray();

            // Consecutive points are treated as segments, including pairs that straddle two curves
            // or two groups. Every segment must be contained to return true.
            for (int i = 0; i < pts.Length - 1; i++)
            {
                if(!Polygon2d.ContainLine(testPoly.Points, pts[i], pts[i+1]))
                {
                    return false;
                }
            }
            // Zero or one point returns false, since there is no segment to contain.
            return pts.Length > 1;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox)) return false;

            foreach (var cs in Curve2DGroups)
            {
                for (int i = 0; i < cs.Curve2ds.Length; i++)
                {
                    var c = cs.Curve2ds[i];
                    // Returns true at the first curve that has any intersection point with the
                    // polygon.
                    var pts = Intersect2d.CurveWithCurve(testPoly, c);
                    if (pts?.Count > 0)
                    {
                        return true;
                    }

                }
            }

            return false;
        }
        #endregion


        #region 存取
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            if (this.Curve2DGroups != null)
            {
                dict.Add("ShapeCurves", this.Curve2DGroups);
            }
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Without the key, the empty collection created by the constructor stays in place.
            if (props.ContainsKey("ShapeCurves"))
            {
                this.Curve2DGroups = props.GetObjects<Curve2dGroupCollection, Curve2dGroup>("ShapeCurves");
            }

        }
        #endregion



    }

}
