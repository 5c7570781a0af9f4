/*
 * Models an axis-aligned rectangular loop by two opposite corners and turns it into outline data.
 * toPoints and getXYArray both walk the corners from min, and the clockwise flag decides which
 * side corner comes second. clone creates an empty rectangle under a new GUID and fills it through
 * copyTo, which also deep-clones the holes. GetPointsByDivCount samples the outline at equal
 * angles around the center and inserts the corners that fall between samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using OpenTK.Graphics.OpenGL4;

namespace ThreeJs4Net
{
    public class GmRect : GmLoop
    {
        /// <summary>
        /// Treated as the lower-left corner, with max as the upper-right, by toPoints and
        /// GetPointsByDivCount.
        /// </summary>
        Vector3 min;
        Vector3 max;
        /// <summary>
        /// Leaves the corners unset; clone relies on copyTo to fill them afterwards.
        /// </summary>
        public GmRect(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
        }
        public GmRect(GeometryMaker gm,string id, Vector3 min, Vector3 max,bool clockwise)
        {
            this.gm = gm;
            this.id = id;
            this.min = min;
            this.max = max;
            this.clockwise = clockwise;
        }
        public GmRect(GeometryMaker gm, string id,double minx,double miny,double maxx,double maxy, bool clockwise)
        {
            this.gm = gm;
            this.id = id;
            this.min = new Vector3(minx, miny, 0);
            this.max = new Vector3(maxx, maxy, 0);
            this.clockwise = clockwise;
        }
        /// <summary>
        /// Z is forced to 0, so any Z on the corners is ignored; e.g. min (0,0) and max (4,2) give
        /// (2,1,0).
        /// </summary>
        public override Vector3 getCenter()
        {
            return new Vector3((min.X + max.X) / 2, (min.Y + max.Y) / 2, 0);
        }

        public override ListEx<Vector3> toPoints()
        {
            var points = new ListEx<Vector3>();
            // Both orders start at min and reach max third; only the two side corners swap. With Y
            // up, passing through (min.X, max.Y) first traces the rectangle clockwise.
            if (clockwise)
            {
                points.Push(min.Clone());
                points.Push(new Vector3(min.X, max.Y, 0));
                points.Push(max.Clone());
                points.Push(new Vector3(max.X, min.Y, 0));
            }
            else
            {
                points.Push(min.Clone());
                points.Push(new Vector3(max.X, min.Y, 0));
                points.Push(max.Clone());
                points.Push(new Vector3(min.X, max.Y, 0));
            }
            applyTransform(points);
            return points;
        }

        /// <summary>
        /// Same order as toPoints, flattened to x,y pairs and without the transform; e.g.
        /// counterclockwise with min (0,0) and max (4,2) gives [0,0, 4,0, 4,2, 0,2].
        /// </summary>
        public override double[] getXYArray()
        {
            var points = new ListEx<double>();
            if (clockwise)
            {
                points.Push(new double[] { min.X, min.Y });
                points.Push(new double[] { min.X, max.Y });
                points.Push(new double[] { max.X, max.Y });
                points.Push(new double[] { max.X, min.Y });
            }
            else
            {
                points.Push(new double[] { min.X, min.Y });
                points.Push(new double[] { max.X, min.Y });
                points.Push(new double[] { max.X, max.Y });
                points.Push(new double[] { min.X, max.Y });
            }
            return points.ToArray();
        }

        /// <summary>
        /// destLoop must be a GmRect, otherwise the cast yields null and the corner assignment
        /// throws.
        /// </summary>
        public override void copyTo(GmLoop destLoop)
        {
            base.copyTo(destLoop);
            var dest = (destLoop as GmRect);
            dest.min = this.min.Clone();
            dest.max = this.max.Clone();
            foreach (var item in this.holes)
            {
                dest.holes.Push(new GmLoop[] { item.clone() });
            }
            return;
        }
        public override GmLoop clone()
        {
            // The copy gets a new GUID and keeps this rectangle's id in baseId.
            var id = Guid.NewGuid().ToString();
            var destLoop = new GmRect(this.gm, id);
            this.copyTo(destLoop);
            destLoop.baseId = this.id;
            return destLoop;
        }

        public override ListEx<GmCurve> toCurves()
        {
            return base.toCurves();
        }


        /// <summary>
        /// 根据空间划分矩形
        /// </summary>
        /// <param name="divCount"></param>
        /// <returns> key是角度，value是经过计算的矩形上的点</returns>
        public Dictionary<double, Vector3> GetPointsByDivCount(int divCount)
        {
            // Works around the center: the corners are shifted so the center sits at the origin,
            // each ray at angle i·2π/divCount is cut with x = ±maxx or y = ±maxy using a tangent,
            // and the results are shifted back. Keys are the ray angles. If divCount is 0 the loop
            // never runs and the result is empty.
            var maxPt = max.Clone();
            var anotherMaxPt = new Vector3(min.X, max.Y, 0);
            var minPt = new Vector3(max.X, min.Y, 0);
            var anotherMinPt = min.Clone();
            // Center = min + (max - min) / 2, computed on clones so min and max stay unchanged.
            var centPt = min.Clone().Add( max.Clone().Sub(min).MulScalar(0.5) );
            if (GeoUtil.IsOrigin(centPt) == false)
            {
                maxPt.Sub(centPt);
                anotherMaxPt.Sub(centPt);
                minPt.Sub(centPt);
                anotherMinPt.Sub(centPt);
            }

            var xAxis = new Vector3(1, 0, 0);
            var yAxis = new Vector3(0, 1, 0);
            // AngleTo is unsigned in [0, π], so the two lower corners use 2π minus it. This places
            // the top-right corner in (0, π/2), top-left in (π/2, π), bottom-left in (π, 3π/2) and
            // bottom-right in (3π/2, 2π).
            var maxAngle = xAxis.AngleTo(maxPt);
            var anotherMaxAngle = xAxis.AngleTo(anotherMaxPt);
            var minAngle = Math.PI * 2 - xAxis.AngleTo(minPt);
            var anotherMinAngle = Math.PI * 2 - xAxis.AngleTo(anotherMinPt);
            //计算出每个角度占多大值
            var perAngleUnit = Math.PI * 2 / divCount;
            var maxx = Math.Abs(maxPt.X);
            var maxy = Math.Abs(maxPt.Y);
            var result = new Dictionary<double, Vector3>();
            for (int i = 0; i < divCount; i++)
            {
                var currAngle = perAngleUnit * i;
                //根据角度计算出一个点
                var x = double.NaN;//结果x
                var y = double.NaN;//结果y
                var currAngleReturnTo90 = double.NaN;//当前角度 与90度求相减的角度
                // Each branch picks the edge the ray hits; the exact axis angles get their own
                // branches where the tangent would be unbounded. For a 4 by 2 rectangle (maxx 2,
                // maxy 1) with divCount 4, the steps give (2,0), (0,1), (-2,0) and (0,-1).
                if (i == 0)
                {
                    x = maxx;
                    y = 0;
                }
                else if (currAngle <= maxAngle)
                {
                    x = maxx;
                    // Right edge: y = maxx·tan(angle); e.g. maxx 2 at angle 0.3 gives y ≈ 0.62.
                    y = maxx * (Math.Tan(currAngle));//在x=maxx这条边上 以正切计算
                }
                else if (currAngle > maxAngle && currAngle < Math.PI / 2)
                {
                    currAngleReturnTo90 = Math.PI / 2 - currAngle;//求出与y=0交点的夹角
                    x = maxy * (Math.Tan(currAngleReturnTo90));
                    y = maxy;
                }
                else if (currAngle == Math.PI / 2)
                {
                    x = 0;
                    y = maxy;
                }
                else if (currAngle > Math.PI / 2 && currAngle <= anotherMaxAngle)
                {
                    currAngleReturnTo90 = currAngle - Math.PI / 2;
                    x = -maxy * (Math.Tan(currAngleReturnTo90));
                    y = maxy;
                }
                else if (currAngle > anotherMaxAngle && currAngle < Math.PI)
                {
                    currAngleReturnTo90 = Math.PI - currAngle;
                    x = -maxx;
                    y = maxx * (Math.Tan(currAngleReturnTo90));
                }
                else if (currAngle == Math.PI)
                {
                    x = -maxx;
                    y = 0;
                }
                else if (currAngle > Math.PI && currAngle <= anotherMinAngle)
                {
                    currAngleReturnTo90 = currAngle - Math.PI;
                    x = -maxx;
                    y = -maxx * (Math.Tan(currAngleReturnTo90));
                }
                else if (currAngle > anotherMinAngle && currAngle < Math.PI * 3 / 2)
                {
                    currAngleReturnTo90 = Math.PI * 3 / 2 - currAngle;
                    x = -maxy * (Math.Tan(currAngleReturnTo90));
                    y = -maxy;
                }
                else if (currAngle == Math.PI * 3 / 2)
                {
                    x = 0;
                    y = -maxy;
                }
                else if (currAngle > Math.PI * 3 / 2 && currAngle <= minAngle)
                {
                    currAngleReturnTo90 = currAngle - Math.PI * 3 / 2;
                    x = maxy * (Math.Tan(currAngleReturnTo90));
                    y = -maxy;
                }
                else if (currAngle > minAngle && currAngle < Math.PI * 2)
                {
                    currAngleReturnTo90 = Math.PI * 2 - currAngle;
                    x = maxx;
                    y = -maxx * (Math.Tan(currAngleReturnTo90));
                }
                else if (currAngle == Math.PI * 2)
                {
                    x = maxx;
                    y = -0;
                }
                // An angle that matches no branch leaves x and y NaN and is not stored.
                if (double.IsNaN(x) == false && double.IsNaN(y) == false)
                {
                    var pt = new Vector3(x, y, 0);
                    result.Add(currAngle, pt);
                }

                // At most one corner is inserted per interval, and none after the last step.
                // Strict comparisons stop a corner lying exactly on a step from being added twice,
                // which Dictionary.Add would reject. In the 4 by 2 example, the interval (0, π/2)
                // receives the top-right corner at atan(1/2) ≈ 0.464.
                if (i < divCount - 1)
                {
                    //计算出下一个角度 并判断该次循环中是否存在该角度
                    var nextAngle = perAngleUnit * (i + 1);
                    //最大顶点角度判断
                    if (maxAngle > currAngle && maxAngle < nextAngle)
                    {
                        result.Add(maxAngle, maxPt);
                    }
                    else if (anotherMaxAngle > currAngle && anotherMaxAngle < nextAngle)
                    {
                        result.Add(anotherMaxAngle, anotherMaxPt);
                    }
                    else if (anotherMinAngle > currAngle && anotherMinAngle < nextAngle)
                    {
                        result.Add(anotherMinAngle, anotherMinPt);
                    }
                    else if (minAngle > currAngle && minAngle < nextAngle)
                    {
                        result.Add(minAngle, minPt);
                    }

                }
            }
            //反向移动坐标 
            if (GeoUtil.IsOrigin(centPt) == false)
            {
                // Add moves each stored point back to its real position in place; the angle keys
                // are unchanged.
                foreach (var item in result)
                {
                    item.Value.Add(centPt);
                }
            }
            applyTransform(result.Values.ToListEx());
            return result;
        }
    }
}
