/*
 * Defines the abstract base for 2D curves and a set of static helpers that work on lists of
 * curves. Subclasses supply geometry, transforms and point sampling, and the base class builds
 * length, bounding boxes and tolerant comparisons from the sampled points. The largest helper,
 * CalCuClosedIntervals, finds closed regions in a loose set of curves. It explodes polylines,
 * merges overlapping lines and arcs, splits curves where they cross and repeatedly prunes edges
 * with a dangling end. It then walks the outer boundary from the lowest-left point and traces the
 * smallest loop from each edge by turning angle. Each loop becomes a Profile2d, or an inner loop
 * of a profile that contains it, and the closures share the result, loop and edge lists, so their
 * order of calls matters.
 */
using MathNet.Numerics.Interpolation;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib.Hatch;
using AlbeDor.MathLib.Offset;
using System;
using System.Text.Json.Serialization;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// Base type for every 2D curve; geometry, transforms and point sampling come from subclasses,
    /// while the helpers here only go through those virtual members and the shared static routines
    /// below.
    /// </summary>
    public abstract class Curve2d : ICloneable
    {
        public string Name { get; set; }
        public Curve2dType Type { get; protected set; }
        /// <summary>
        /// Backing field for IsClosed; Length reads this field directly, so a subclass that
        /// overrides IsClosed without setting the field does not change the Length result.
        /// </summary>
        protected bool isClosed;
        public virtual bool IsClosed
        {
            get
            {
                return isClosed;
            }
            set
            {
                isClosed = value;
            }
        }
        /// <summary>
        /// Excluded from System.Text.Json serialization, so whatever is attached here is lost on a
        /// JSON round trip.
        /// </summary>
        [JsonIgnore]
        public object Tag { get; set; }
        public object ParentElement { get; set; }

        public abstract void Copy(Curve2d src);
        public abstract Curve2d Clone();
        public abstract Curve2d Translate(Vector2 offset);

        /// <summary>
        /// Takes the Vector2 held by the current thread context, overwrites it with (dx, dy) and
        /// passes that same object to Translate(Vector2), so no new vector is allocated for the
        /// call.
        /// </summary>
        public Curve2d Translate(double dx, double dy)
        {
            Vector2 dir = ThreadContext.GetCurrThreadContext().Vector2.Set(dx, dy);
            return Translate(dir);
        }

        /// <summary>
        /// Tolerant equality after shifting the other curve by offset: the types must match, both
        /// GetPoints() samples must have the same count, and every pair must differ by less than
        /// 0.1 on each axis.
        /// </summary>
        public virtual bool EqualElement(Curve2d curve2D, Vector2 offset)
        {
            if (Type == curve2D.Type)
            {
                // The other curve is cloned before translating, so the argument itself is never
                // moved.
                Curve2d clone = curve2D.Clone().Translate(offset);
                if (this == clone)
                {
                    return true;
                }
                else
                {
                    if (GetPoints().Length == clone.GetPoints().Length)
                    {
                        for (int i = 0; i < GetPoints().Length; i++)
                        {
                            Vector2 p = GetPoints()[i];
                            Vector2 p2 = clone.GetPoints()[i];
                            // Strict comparison: p = (10, 0) and p2 = (10.05, 0) match, while a
                            // difference of exactly 0.1 on either axis fails the whole comparison.
                            if (Math.Abs(p.X - p2.X) < 0.1 &&
                                Math.Abs(p.Y - p2.Y) < 0.1)
                            {
                                // True is returned only once the last index has also matched, so a
                                // single mismatched pair anywhere returns false first.
                                if (i == GetPoints().Length - 1)
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
            // Reached when both curves sample to zero points, so two empty curves are not treated
            // as equal.
            return false;
        }

        public abstract Curve2d RotateAround(Vector2 basePoint, double angle);
        public abstract Curve2d Mirror(Vector2 axisStart, Vector2 axisDir);
        public abstract Curve2d newMirror(Vector2 axisStart, Vector2 axisDir);
        /// <summary>
        /// Default returns this unchanged; only subclasses that override it do anything with the
        /// integer.
        /// </summary>
        public virtual Curve2d SetIntEger(int integer)
        {
            return this;
        }

        public abstract Curve2d Rotate(Vector2 basePoint, double rotateAngle);
        public abstract Curve2d Move(Vector2 startPoint, Vector2 endPoint);
        public abstract Curve2d Move(Vector2 moveVector);
        public abstract Curve2d Scale(Vector2 basePoint, double scaleFactor);
        /// <summary>
        /// Default per-axis scale is a no-op that returns this unchanged.
        /// </summary>
        public virtual Curve2d Scale(Vector2 basePoint, Vector2 scaleVectors)
        {
            return this;
        }
        public abstract Curve2d Scale(double scaleFactor, Matrix3 matrix3);
        public abstract Curve2d Scale(Vector2 basePoint, Vector2 scaleVector, Box2 box2);

        /// <summary>
        /// Default yields an empty list, so a curve type without an override disappears from
        /// BreakOutLoopByPoints and GetNewLineByInterBox results instead of passing through whole.
        /// </summary>
        public virtual List<Curve2d> BreakLineByPoints(List<Vector2> ps)
        {
            return new List<Curve2d>();
        }

        /// <summary>
        /// Breaks every curve against the same point set and concatenates the pieces in input
        /// order; curves that are not hit still depend on their own override to return themselves.
        /// </summary>
        public static List<Curve2d> BreakOutLoopByPoints(List<Curve2d> oriCurves, List<Vector2> ps)
        {
            List<Curve2d> brokenCurves = new List<Curve2d>();
            for (int i = 0; i < oriCurves.Count; i++)
            {
                Curve2d curve = oriCurves[i];
                brokenCurves.AddRange(curve.BreakLineByPoints(ps));
            }
            return brokenCurves;
        }

        object ICloneable.Clone() => this.Clone();
        /// <summary>
        /// Sampling is defined by each subclass; callers here pass div values of -1, 0, 1, 5, 10
        /// and 32, and most of the loop code relies on the first and last samples being the curve's
        /// start and end.
        /// </summary>
        public abstract Vector2[] GetPoints(int div = 5, double scaleInFuture = 1);
        public virtual Vector2[] GetPoints() => GetPoints(5, 1);
        /// <summary>
        /// Default does nothing and returns this; CheckLoop and CalcuClockwiseAngles ignore the
        /// return value, so they only work for subclasses whose override reverses the curve in
        /// place.
        /// </summary>
        public virtual Curve2d Reverse()
        {
            return this;
        }

        public virtual Curve2d TransformBy(Matrix3 mat)
        {
            return this;
        }

        /// <summary>
        /// Default returns an empty list, so in GetTwoTerminalLine a curve type without an override
        /// is split only at its own start and end points.
        /// </summary>
        public virtual List<Vector2> SortPoints(List<Vector2> vectors)
        {
            return new List<Vector2>();
        }

        /// <summary>
        /// Applies the first two rows of a row-major 3x3 affine matrix; the third row is not read.
        /// Example: elements 1,0,5,0,1,-2 and pt (3,4) give (8,2).
        /// </summary>
        public static Vector2 setToProduct(Matrix3 matrix, Vector2 pt)
        {
            Vector2 result = new Vector2();
            double[] i = matrix.Elements;
            double x = i[0] * pt.X + i[1] * pt.Y + i[2];
            result.Y = i[3] * pt.X + i[4] * pt.Y + i[5];
            result.X = x;
            return result;
        }

        /// <summary>
        /// Default has no 3D counterpart and returns null.
        /// </summary>
        public virtual Curve3d ToCurve3d()
        {
            return null;
        }

        public abstract bool IsPointOn(Vector2 point, double epsilon = 0.001);

        public virtual bool ContainPoint(Vector2 point)
        {
            return false;
        }

        /// <summary>
        /// Polyline length of the GetPoints(-1) sample: the sum of consecutive distances, plus the
        /// closing gap when the curve is closed. Example: closed (0,0),(1,0),(1,1),(0,1) gives 3 +
        /// 1 = 4.
        /// </summary>
        public virtual double Length
        {
            get
            {
                Vector2[] points = GetPoints(-1);
                double length = 0;
                for (int i = 1; i < points.Length; i++)
                {
                    length += points[i].DistanceTo(points[i - 1]);
                }
                if (isClosed)
                {
                    // The closing segment is added only when the sample does not already end on
                    // its start point, so a loop that repeats its first point is not counted
                    // twice; with no points and isClosed set, indexing the first point throws.
                    if (points[0] != points.Last())
                    {
                        length += points[0].DistanceTo(points.Last());
                    }
                }
                return length;
            }
        }

        /// <summary>
        /// Clipping is done by ClipTools against the region; IsOpposite is passed through so the
        /// caller picks which side of the region is kept.
        /// </summary>
        public virtual Curve2d[] ApplyClipregion(ClipRegion clipRegion)
        {
            return ClipTools.ClipCurve(this, clipRegion.Region, clipRegion.IsOpposite).ToArray();
        }

        /// <summary>
        /// Public entry that forwards to ApplyMatrixCore; subclasses change behaviour by overriding
        /// the core, whose default returns this unchanged.
        /// </summary>
        public virtual Curve2d ApplyMatrix(Matrix3 matrix)
        {
            return ApplyMatrixCore(matrix);
        }

        protected virtual Curve2d ApplyMatrixCore(Matrix3 matrix) => this;

        /// <summary>
        /// Default reports every curve as hitting the test polygon.
        /// </summary>
        public virtual bool IntersectBox(Polygon2d testPoly)
        {
            return true;
        }

        /// <summary>
        /// Default offers no snap point: the type is None and the point is null.
        /// </summary>
        public virtual (SnapPointType, Vector2) SnapPoint(Vector2 curPoint, List<Vector2> prePoints, double maxDistance, SnapPointType snapPointType, Polygon2d testPoly = null)
        {
            return (SnapPointType.None, null);
        }

        /// <summary>
        /// Builds four lines for a rectangle holeLength wide centred on x = 0 and spanning y from 0
        /// to holeWidth. Example 10, 4 gives corners (-5,4),(5,4),(5,0),(-5,0), the last line
        /// closing back to the first.
        /// </summary>
        public static List<Curve2d> GetOuterCurves(double holeLength, double holeWidth)//取到外边线
        {
            return GetCurvesByPs(new ListEx<Vector2>
            { 
            new Vector2(-holeLength / 2, holeWidth),
            new Vector2(holeLength / 2, holeWidth),
            new Vector2(holeLength / 2, 0),
            new Vector2(-holeLength / 2, 0)
            });
        }

        /// <summary>
        /// Same rectangle but centred on the origin in both axes. Example 10, 4 gives
        /// (-5,2),(5,2),(5,-2),(-5,-2).
        /// </summary>
        public static List<Curve2d> GetOutCurves(double holeLength, double holeWidth)//取到中心线
        {
            return GetCurvesByPs(new ListEx<Vector2>
            {
            new Vector2(-holeLength / 2, holeWidth/2),
            new Vector2(holeLength / 2, holeWidth/2),
            new Vector2(holeLength / 2, -holeWidth/2),
            new Vector2(-holeLength / 2, -holeWidth/2)
            });
        }

        /// <summary>
        /// Bounds only the sampled points, so the box can fall inside the exact extent of a curved
        /// shape; a passed target is emptied and reused and is also returned.
        /// </summary>
        public virtual Box2 ComputeBoundingBox(Box2 target = null)
        {
            target = target ?? new Box2(null, null);
            target.MakeEmpty();
            int div = 5;
            // Ellipses are sampled more densely (div 10 instead of 5) so their box sits closer to
            // the true extent.
            if (this is Ellipse2d)
                div = 10;
            target.SetFromPoints(GetPoints(div));
            return target;
        }

        /// <summary>
        /// Joins the GetPoints(0) samples of all curves in list order into one point list and lets
        /// ShapeUtils decide the orientation; the curves must already be chained head to tail for
        /// the result to mean anything.
        /// </summary>
        public static bool IsClockWise(List<Curve2d> curves)
        {
            ListEx<Vector2> ps = new ListEx<Vector2>();
            foreach (var item in curves)
            {
                ps.Push(item.GetPoints(0));
            }
            return ShapeUtils.isClockWise(ps);
        }

        /// <summary>
        /// Makes the loop run in the requested direction by changing the list and its curves in
        /// place; a null list is ignored.
        /// </summary>
        public static void CheckLoop(List<Curve2d> curves, bool needClockwise = false)//输出顺时针还是逆时针
        {
            if (curves == null)
                return;

            List<Curve2d> newCurves = curves?.Select(x => x.Clone()).ToList();

            bool curIsClockWise = Curve2d.IsClockWise(curves);
            if (curIsClockWise != needClockwise)
            {
                // Each curve is reversed in place, which only works for subclasses whose Reverse
                // alters the curve itself.
                curves.ForEach(curve =>
                {
                    curve.Reverse();
                });
                // The list order is reversed too, so chaining survives: A(p→q), B(q→r) becomes
                // B(r→q), A(q→p).
                curves.Reverse();
            }
        }

        /// <summary>
        /// Returns moved clones and leaves the originals untouched; the clone's Translate result is
        /// not used, so this relies on Translate moving the clone in place.
        /// </summary>
        public static List<Curve2d> TranslateCurves(List<Curve2d> oriCurves, Vector2 moveVec)
        {
            List<Curve2d> moveCurves = new List<Curve2d>();
            foreach (var item in oriCurves)
            {
                Curve2d tmpCurve = item.Clone();
                tmpCurve.Translate(moveVec.X, moveVec.Y);
                moveCurves.Add(tmpCurve);
            }
            return moveCurves;
        }

        /// <summary>
        /// True when the two curves share start and end points in either direction, judged by
        /// Vector2.Equals on the GetPoints(1) samples; a curve with no points gives a null start,
        /// and calling Equals on it throws.
        /// </summary>
        public bool SEPEquals(Curve2d curve)
        {
            Vector2[] points1 = this.GetPoints(1);
            Vector2[] points2 = curve.GetPoints(1);

            Vector2 startPoint = points1.FirstOrDefault();
            Vector2 endPoint = points1.LastOrDefault();
            Vector2 startPointToCompare = points2.FirstOrDefault();
            Vector2 endPointToCompare = points2.LastOrDefault();

            return ((startPoint.Equals(startPointToCompare) && endPoint.Equals(endPointToCompare)) ||
                   (startPoint.Equals(endPointToCompare) && endPoint.Equals(startPointToCompare)));
        }

        /// <summary>
        /// Clips this curve to a box: it breaks the curve at its crossings with the box outline,
        /// keeps the pieces whose own bounding box lies inside, and chains them with GetNewPLs.
        /// </summary>
        public List<List<Curve2d>> GetNewLineByInterBox(Box2 box)
        {
            List<Vector2> curIntersectPoints = AlbeDor.MathLib.Intersect2d.PolygonWithCurve(box.ToPolygon().Points, this); // 获取交点
            //break
            var brokenCurves = BreakLineByPoints(curIntersectPoints);
            var boxContainCurves = brokenCurves.Where(x => box.ContainsBox(x.ComputeBoundingBox(null))).ToList();

            return GetNewPLs(boxContainCurves);
        }

        /// <summary>
        /// Splits a list into runs of consecutive curves where each end point Equals the next start
        /// point. Example: a (0,0→1,0), b (1,0→2,0), c (5,0→6,0) gives [[a,b],[c]]; an empty list
        /// gives no runs.
        /// </summary>
        public static List<List<Curve2d>> GetNewPLs(List<Curve2d> boxContainCurves)
        {
            List<Curve2d> newCurves = new List<Curve2d>();
            List<List<Curve2d>> newPLs = new List<List<Curve2d>>();

            // Stores the current run through Clone before clearing it, because the same newCurves
            // list is reused for the next run.
            void NewRound()
            {
                newPLs.Add(newCurves.Clone());
                newCurves.Clear();
            }

            for (int i = 0; i < boxContainCurves.Count; i++)
            {
                // The last curve always ends the final run, whether or not it connects to
                // anything.
                if (i + 1 > boxContainCurves.Count - 1)
                {
                    newCurves.Add(boxContainCurves[i]);
                    NewRound();
                    break;
                }

                var curEndP = boxContainCurves[i].GetPoints(1).LastOrDefault();
                var nextStartP = boxContainCurves[i + 1].GetPoints(1).FirstOrDefault();
                newCurves.Add(boxContainCurves[i]);

                if (!Object.Equals(curEndP, nextStartP))
                {
                    NewRound();
                }
            }
            return newPLs;
        }

        /// <summary>
        /// Fills gaps in place: wherever a curve's end is not equal to the next curve's start, a
        /// bridging Line2d is inserted, and the same list is returned.
        /// </summary>
        public static List<Curve2d> SuturePLByCurves(List<Curve2d> brokenCurves)
        {
            for (int i = 0; i < brokenCurves.Count; i++)
            {
                // Count is read again on each pass, so inserted bridges are visited too and are
                // compared with the curve that follows them.
                if (i + 1 > brokenCurves.Count - 1)
                {
                    break;
                }

                var item = brokenCurves[i];
                var endP = item.GetPoints(1).LastOrDefault();
                var sp = brokenCurves[i + 1].GetPoints(1).FirstOrDefault();
                if (!Object.Equals(endP, sp))
                {
                    brokenCurves.Insert(i + 1, new Line2d(endP, sp));
                }
            }

            return brokenCurves;
        }

        /// <summary>
        /// Returns clones of the offset outline; zero thickness gives an empty list, and the side
        /// of the offset is chosen from the outline's orientation.
        /// </summary>
        public static List<Curve2d> GetBorderInnerPoints(List<Curve2d> outline, double borderThickness)
        {
            if (borderThickness == 0)
            {
                return new List<Curve2d>();
            }
            Polyline2d pl = OffsetApi.makeOffsetPolyline(new Polyline2d { Curve2ds = outline }, !Curve2d.IsClockWise(outline), borderThickness);

            List<Curve2d> offsetCurves = new List<Curve2d>();
            foreach (var item in pl.Curve2ds)
            {
                offsetCurves.Add(item.Clone());
            }

            return offsetCurves;
        }

        /// <summary>
        /// Turns a point list into a closed chain of Line2d, the last point joining back to the
        /// first; n points give n lines, one point gives a single zero-length line, and endpoints
        /// are cloned so no two lines share a vertex object.
        /// </summary>
        public static List<Curve2d> GetCurvesByPs(ListEx<Vector2> points)
        {
            List<Curve2d> result = new List<Curve2d>();
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                int nextI = i + 1;
                if (i == points.Count - 1)
                {
                    nextI = 0;
                }
                var nextPoint = points[nextI];

                result.Add(new Line2d(point.Clone(), nextPoint.Clone()));
            }
            return result;
        }

        /// <summary>
        /// Centroid of a polygon by the shoelace formula; two points give their midpoint. Example
        /// (0,0),(2,0),(2,2),(0,2): area sums to -4 and Gx, Gy to -4, giving (1,1), so orientation
        /// cancels out.
        /// </summary>
        public static Vector2 GetCenterOfGravityPoint(List<Vector2> mPoints)
        {
            if (mPoints.Count == 2)
            {
                return (mPoints[0] + mPoints[1]) / 2;
            }

            double area = 0;
            double Gx = 0, Gy = 0;

            // Runs from 1 to Count so the modulo wraps the final edge back to vertex 0 and every
            // edge is visited once.
            for (int i = 1; i <= mPoints.Count(); i++)
            {
                double iLat = mPoints[i % mPoints.Count()].X;
                double iLong = mPoints[i % mPoints.Count()].Y;
                double nextLat = mPoints[i - 1].X;
                double nextLong = mPoints[i - 1].Y;
                double temp = (iLat * nextLong - iLong * nextLat) / 2.0;
                area += temp;
                Gx += temp * (iLat + nextLat) / 3.0;
                Gy += temp * (iLong + nextLong) / 3.0;
            }

            // Zero area, from collinear points, one point or an empty list, makes these double
            // divisions produce NaN or infinity instead of throwing.
            Gx = Gx / area;
            Gy = Gy / area;

            return new Vector2(Gx, Gy);

        }


        /// <summary>
        /// Widens a chain of lines into one closed outline: each line is offset to both sides by
        /// its own width, adjacent offsets meet at their intersection, and the outline runs out
        /// along one side and back along the other. lines and widths must be the same length.
        /// </summary>
        public static List<Line2d> GetShapeCurves(List<Line2d> lines, List<double> widths) // elementShape用,width是线的两侧
        {
            // corner11 and corner21 are the start and end of one offset side, corner12 and
            // corner22 the start and end of the other, matching the order of the Add call below.
            List<(Vector2 corner11, Vector2 corner21, Vector2 corner12, Vector2 corner22)> lineOffsetList = new List<(Vector2, Vector2, Vector2, Vector2)>();//Item1，Item2是一条线的两个端点，Item3，Item4是另一条线的两个端点
            for (int i = 0; i < lines.Count; i++)
            {
                int j = i - 1;
                var line = lines[i];
                var width = widths[i];

                // The line direction turned a quarter turn: direction (1,0) gives normal (0,-1).
                Vector2 normal = new Vector2(line.Dir.Y, -line.Dir.X);
                var m1 = GeoUtil.WideningByNormal(line.Start, normal, width);

                var m2 = GeoUtil.WideningByNormal(line.End, normal, width);

                Vector2 dir1 = (m2.Item1 - m1.Item1).Normalize();
                Vector2 dir2 = (m2.Item2 - m1.Item2).Normalize();

                Vector2 lp1 = null;
                Vector2 lp2 = null;
                Vector2 lp3 = null;
                Vector2 lp4 = null;

                // Only the first segment takes its start corners from its own offsets; every later
                // one reuses the previous segment's end corners so neighbours meet at one shared
                // point.
                if (i == 0)
                {
                    lp1 = m1.Item1;
                    lp2 = m1.Item2;
                }
                else
                {
                    // corner21 is cloned while corner22 is reused as it is, so the second side
                    // shares that point object with the previous segment.
                    var tmp = lineOffsetList[j];
                    lp1 = tmp.corner21.Clone();
                    lp2 = tmp.corner22;
                }

                // The last segment ends square at its own offset end points; every other segment
                // ends where its offsets meet the next segment's offsets.
                if (i == lines.Count - 1)
                {
                    lp3 = m2.Item1;
                    lp4 = m2.Item2;
                }
                else
                {
                    int k = i + 1;
                    var line2 = lines[k];
                    var width2 = widths[k];


                    Vector2 tangent2 = line2.Dir;

                    // The next segment's offsets come from GeoUtil.WideningByTangent with that
                    // segment's direction and width, and only the offset directions from them are
                    // used for the intersection.
                    var m12 = GeoUtil.WideningByTangent(line2.Start, tangent2, width2);
                    var m22 = GeoUtil.WideningByTangent(line2.End, tangent2, width2);
                    Vector2 dir3 = (m22.Item1 - m12.Item1).Normalize();
                    Vector2 dir4 = (m22.Item2 - m12.Item2).Normalize();

                    Vector2 intersection1 = AlbeDor.MathLib.Intersect2d.LineWithLineInfinite(m1.Item1, dir1, m12.Item1, dir3);
                    Vector2 intersection2 = AlbeDor.MathLib.Intersect2d.LineWithLineInfinite(m1.Item2, dir2, m12.Item2, dir4);

                    // When no intersection comes back the corner falls back to this segment's
                    // offset start point, not its end.
                    if (intersection1 == null)
                    {
                        intersection1 = m1.Item1;
                    }
                    if (intersection2 == null)
                    {
                        intersection2 = m1.Item2;
                    }

                    lp3 = intersection1;
                    lp4 = intersection2;
                }

                lineOffsetList.Add(new(lp1, lp3, lp2, lp4));
            }

            List<Line2d> output = new List<Line2d>();
            for (int i = 0; i < lineOffsetList.Count; i++)
            {
                var curLineOffset = lineOffsetList[i];
                // First pass walks the first offset side from start to end and adds one cap line
                // across the far end.
                output.Add(new Line2d(curLineOffset.corner11, curLineOffset.corner21));//根据MapUtil扩展得到的两条线中的第一条
                if (i == lineOffsetList.Count - 1)
                    output.Add(new Line2d(curLineOffset.corner21, curLineOffset.corner22));//根据MapUtil扩展得到的；
            }
            // Second pass walks the other side back from end to start and closes with a cap at the
            // start, giving 2n + 2 lines for n input lines; no input lines gives an empty list.
            for (int i = lineOffsetList.Count - 1; i >= 0; i--)
            {
                var curLineOffset = lineOffsetList[i];
                output.Add(new Line2d(curLineOffset.corner22, curLineOffset.corner12));
                if (i == 0)
                    output.Add(new Line2d(curLineOffset.corner12, curLineOffset.corner11));
            }
            return output;
        }

        #region 围合区算法
        /// <summary>
        /// Collects distinct points in curve order for use as polygon vertices: both ends of a
        /// line, 32-division samples of an arc, and the first point of each polyline segment; other
        /// curve types add nothing, and duplicates are found with Vector2.Equals.
        /// </summary>
        public static List<Vector2> GetCurvePsWithoutSimpleP(List<Curve2d> curves)
        {
            List<Vector2> result = new List<Vector2>();
            for (int i = 0; i < curves.Count; i++)
            {
                if (curves[i] is Line2d)
                {
                    foreach (var p in curves[i].GetPoints(1))
                    {
                        if (!result.Contains(p))
                        {
                            result.Add(p);
                        }
                    }
                }
                else if (curves[i] is Arc2d)
                {
                    foreach (var p in curves[i].GetPoints(32))
                    {
                        if (!result.Contains(p))
                        {
                            result.Add(p);
                        }
                    }
                }
                else if (curves[i] is Polyline2d)
                {
                    var pl = curves[i] as Polyline2d;
                    foreach (var item in pl.Curve2ds)
                    {
                        var p = item.GetPoints(1)[0];
                        if (!result.Contains(p))
                        {
                            result.Add(p);
                        }
                    }
                }

            }
            return result;
        }
        /// <summary>
        /// Unions the bounding boxes of clones of all curves, but arcs first have Startp and Endp
        /// rewritten from their own samples, which changes the arcs in the caller's list.
        /// </summary>
        public static Box2 CalCurvesBoundBox(List<Curve2d> curves)
        {
            Box2 box = new Box2(null, null);
            foreach (var curve in curves)
            {
                if (curve is Arc2d)
                {
                    var arc = curve as Arc2d;
                    arc.Startp = arc.GetPoints(1).FirstOrDefault();
                    arc.Endp = arc.GetPoints(1).LastOrDefault();
                }
                var c = curve.Clone();
                var curveBox = c.ComputeBoundingBox();
                box.Union(curveBox);
            }

            return box;
        }
        #endregion

        #region 获取围合区
        /// <param name="es">精度</param>
        public static List<Profile2d> CalCuClosedIntervals(List<Curve2d> curves, double es = 0.8)
        {
            // Finds closed regions: edges split at intersections and pruned of dangling ends come
            // from GetTwoTerminalLine, the outer boundary is walked first, then loops are traced
            // from outer edges and from the leftover inner edges, and each loop becomes a profile
            // or an inner loop of one.
            List<Tuple<Curve2d, ListEx<Vector2>>> twoTerminalLines = GetTwoTerminalLine(curves, es);

            // Picks the endpoint with the smallest X, ties broken by the smallest Y, after
            // rounding to four decimals; a point with minimal X always lies on the outer boundary,
            // so the boundary walk can start there.
            Vector2 endP = twoTerminalLines.Select(x => x.Item2).ToList().SelectMany(x => x)
                .OrderBy(x => Math.Round(x.X, 4)).ThenBy(x => Math.Round(x.Y, 4)).ToList().FirstOrDefault(); //左下角点
            // No edges left after pruning means there is no region to find.
            if (endP == null)
                return new List<Profile2d>();
            // Set by GetOuterEdges to the edges not taken into the outer boundary, then replaced
            // several times by the ProcessLoop closure.
            List<Tuple<Curve2d, ListEx<Vector2>>> innerEdges;

            //外环
            var outerEdges = GetOuterEdges(twoTerminalLines, endP, out innerEdges);
            List<Profile2d> resultProfiles = new List<Profile2d>();
            // Shared by the closures: it holds the loop being traced and is cleared before every
            // new trace.
            List<Curve2d> smallestAreaEdges = new List<Curve2d>();

            //内环
            var newInnerEdges = ConvertEdgeStruct(innerEdges, false);
            // Inner edges get a use count of 2 before tracing starts, since an interior edge can
            // border two regions; outer edges are traced first and consume one use of any inner
            // edge they touch.
            ProcessLoop(outerEdges, es);

            // Rebuilt from newInnerEdges, because the outer pass lowers counts and removes inner
            // edges that are used up.
            innerEdges = new List<Tuple<Curve2d, ListEx<Vector2>>>();
            foreach (var item in newInnerEdges)
            {
                innerEdges.Add(new Tuple<Curve2d, ListEx<Vector2>>(item.Item1, item.Item3));
            }

            if (innerEdges.Count != 0)
            {
                // A second pass traces the remaining inner edges, so enclosed regions not reached
                // from the boundary still become profiles.
                ProcessLoop(innerEdges, es, false);
            }


            //最后做一个优化。合并线性。同方向的
            MergeProfileLoops(resultProfiles);

            return resultProfiles;

            // Tries to close a smallest loop starting from each edge; after a loop is stored, or
            // an edge is dropped, i is set to -1 so the scan restarts at 0 over the changed list.
            void ProcessLoop(List<Tuple<Curve2d, ListEx<Vector2>>> edges, double es = 0.8, bool isOuterEdge = true)
            {
                for (int i = 0; i < edges.Count; i++)
                {
                    var item = edges[i];
                    if (smallestAreaEdges.Count == 0)
                    {
                        smallestAreaEdges.Add(item.Item1);
                        // All current inner edges plus the outer edges are candidates, so a loop
                        // may mix boundary and interior edges.
                        var allEdges = new List<Tuple<Curve2d, ListEx<Vector2>>>();
                        innerEdges = new List<Tuple<Curve2d, ListEx<Vector2>>>();
                        foreach (var newInnerEdge in newInnerEdges)
                        {
                            innerEdges.Add(new Tuple<Curve2d, ListEx<Vector2>>(newInnerEdge.Item1, newInnerEdge.Item3));
                        }
                        allEdges.AddRange(innerEdges);
                        allEdges.AddRange(outerEdges);
                        // The turning direction is tried one way and then the other, and the loop
                        // list is reset to the start edge before the second try.
                        if (!FindSmallestArea(item, allEdges, false, ref smallestAreaEdges, es))  //内环顺时针
                        {
                            smallestAreaEdges = new List<Curve2d>() { item.Item1 };
                            if (!FindSmallestArea(item, allEdges, true, ref smallestAreaEdges, es)) //内环逆时针
                            {
                                // An edge that closes no loop either way is dropped for good and
                                // the scan restarts.
                                edges.Remove(item);
                                smallestAreaEdges.Clear();
                                i = -1;
                                continue;
                            }
                        }

                        // A true result has already reset i, so continue restarts the scan; a
                        // false result moves on to the next edge.
                        if (DealLoop())
                        {
                            continue;
                        }
                    }

                    // Stores a traced loop and uses up its edges; a loop of a single edge is
                    // discarded.
                    bool DealLoop()
                    {
                        //边是最小面积环拿出来
                        if (smallestAreaEdges.Count != 1)
                        {
                            // The enclosing profile is searched before the new profile is
                            // appended, so the loop cannot match its own entry.
                            var index = GetInProfileIndex(resultProfiles, smallestAreaEdges);
                            // Always appends the loop as a new profile, even when it also becomes
                            // a hole below.
                            RemoveProfile(ref resultProfiles, smallestAreaEdges);
                            if (index >= 0)
                            {
                                List<Curve2d> innerloop = smallestAreaEdges.Clone();
                                // Holes are stored clockwise, the opposite of outer loops, which
                                // CheckLoop leaves not clockwise by default.
                                CheckLoop(innerloop, true);
                                resultProfiles.ElementAt(index).Innerloops.Add(innerloop);
                            }

                            foreach (var item in smallestAreaEdges)
                            {
                                int indexOf = newInnerEdges.Select(x => x.Item1).ToList().IndexOf(item);
                                if (indexOf >= 0)
                                {
                                    Tuple<Curve2d, int, ListEx<Vector2>> n = newInnerEdges.ElementAt(indexOf);
                                    // Shared inner edge example: its count starts at 2, the first
                                    // loop through it lowers it to 1, and the second loop removes
                                    // it from both lists.
                                    if (n.Item2 - 1 != 0) //适用于重合的内环
                                    {
                                        newInnerEdges[indexOf] = new Tuple<Curve2d, int, ListEx<Vector2>>(n.Item1, n.Item2 - 1, n.Item3);
                                    }
                                    else
                                    {
                                        newInnerEdges.RemoveAt(indexOf);
                                        RemoveList();
                                    }

                                }
                                // In the outer pass every edge of a stored loop leaves the edge
                                // list after one use.
                                if (isOuterEdge)
                                {
                                    RemoveList();
                                }

                                void RemoveList()
                                {
                                    int indexOf = edges.Select(x => x.Item1).ToList().IndexOf(item);
                                    if (indexOf >= 0)
                                    {
                                        edges.RemoveAt(indexOf);
                                    }
                                }
                            }

                            // Clears the trace and restarts the scan, since the edge list has
                            // changed under the loop index.
                            smallestAreaEdges.Clear();
                            i = -1;
                            return true;
                        }
                        else//环不完整
                        {
                            smallestAreaEdges.Clear();
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces every outer and inner loop with a version whose consecutive same-direction
        /// lines are joined; a null or empty list is left as it is.
        /// </summary>
        private static void MergeProfileLoops(List<Profile2d> profiles)
        {
            if (profiles == null || profiles.Count == 0)
            {
                return;
            }

            foreach (var profile in profiles)
            {
                profile.Outloop = MergeLoopSameDirectionLines(profile.Outloop);

                if (profile.Innerloops != null && profile.Innerloops.Count != 0)
                {
                    for (int i = 0; i < profile.Innerloops.Count; i++)
                    {
                        profile.Innerloops[i] = MergeLoopSameDirectionLines(profile.Innerloops[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Joins consecutive Line2d pieces that touch and share a direction within es, including
        /// the wrap from last to first. Example: (0,0)-(1,0) and (1,0)-(3,0) become (0,0)-(3,0);
        /// arcs are never joined.
        /// </summary>
        private static List<Curve2d> MergeLoopSameDirectionLines(List<Curve2d> loop, double es = 0.1)
        {
            if (loop == null || loop.Count < 2)
            {
                return loop;
            }

            // Works on clones, so the curves of the loop passed in are not changed.
            List<Curve2d> list = loop.Select(x => x.Clone()).ToList();
            bool merged;

            do
            {
                merged = false;

                for (int i = 0; i < list.Count; i++)
                {
                    var curr = list[i];
                    int nextIndex = (i + 1) % list.Count;
                    var next = list[nextIndex];
                    // Only a one-curve list makes the next index equal to the current one, and
                    // then there is nothing to join.
                    if (i == nextIndex)
                    {
                        break;
                    }

                    if (curr is Line2d a)//两点重合
                    {
                        if (next is Line2d b && GeoUtil.Vec2EQ(a.End, b.Start, es) && GeoUtil.Vec2EQ(a.Dir, b.Dir, es))
                        {
                            // After each join the scan starts again from the first curve, and the
                            // do-while repeats until a full pass joins nothing or one curve is
                            // left.
                            Curve2d mergedCurve = new Line2d(a.Start.Clone(), b.End.Clone());
                            list[i] = mergedCurve;
                            list.RemoveAt(nextIndex);
                            merged = true;
                            break;
                        }
                    }
                }
            } while (merged && list.Count > 1);

            return list;
        }

        /// <summary>
        /// Walks the outer boundary from endP: at each vertex it takes the not-yet-used touching
        /// edge that sorts first by side code and then by angle (both descending), and moves on to
        /// that edge's far end until it returns to endP or runs out of edges.
        /// </summary>
        public static List<Tuple<Curve2d, ListEx<Vector2>>> GetOuterEdges(List<Tuple<Curve2d, ListEx<Vector2>>> afterProcessingLines, Vector2 endP, out List<Tuple<Curve2d, ListEx<Vector2>>> innerLines, double es = 0.8)
        {
            List<Tuple<Curve2d, ListEx<Vector2>>> outerEdges = new List<Tuple<Curve2d, ListEx<Vector2>>>();

            // A copy is taken so edges can be removed while walking without touching the caller's
            // list.
            List<Tuple<Curve2d, ListEx<Vector2>>> workingLines = new List<Tuple<Curve2d, ListEx<Vector2>>>(afterProcessingLines);

            // An imaginary unit segment pointing in +X from the lowest-left start point serves as
            // the incoming edge for the first angle measurement.
            Line2d initial = new Line2d(endP, new Vector2(endP.X + 1, endP.Y));

            //5.4 traverse the all edges to find the one with smallest angle (clockwise) with the initial one and push it into the result array. this will be the outer most edge.
            //5.5.traverse the remaining working list, calculate the angle with each edge and the last edge.
            //5.6 put the new one i to the result list and remove it from the working list.
            //5.7# if this edge's last point connect to another edge, then this is the second edge of this area, this edge of this area. repeat at 3.
            //5.8* if this edge only connect one end, then this is the out most edge. repeat two edges end point.  repeat at 2.

            void RemoveUnUsedLine(Vector2 endPoint, Curve2d initialCurve)
            {
                if (workingLines.Count == 0)
                {
                    return;
                }
                // Candidates are edges with any recorded endpoint within es of the current vertex.
                var relevantLines = workingLines.Where(x =>
                {
                    return x.Item2 != null && x.Item2.Where(a => a.DistanceTo(endPoint) < es).Count() > 0;
                }).ToList();

                if (relevantLines.Count == 0)//找不到连接线，说明自己绘制的线可能有些问题
                {
                    return;
                }

                // CalcuClockwiseAngles may reverse candidate curves in place so that they all
                // leave the current vertex.
                var newdata = CalcuClockwiseAngles(endPoint, initialCurve, ref relevantLines, es);
                if (newdata == null || newdata.Count == 0)
                {
                    return;
                }
                // Item2 is the PointLocation side code and Item3 the angle in degrees, so the side
                // code decides first and the angle breaks ties.
                var sortedEdges = newdata.OrderByDescending(x => x.Item2).ThenByDescending(x => x.Item3).Select(x => x.Item1).ToList();
                Curve2d nextInitialLine = null;
                var outerEdges1 = outerEdges.Select(x => x.Item1).ToList();

                foreach (var edge in sortedEdges)
                {
                    if (!outerEdges1.Contains(edge))
                    {
                        // Endpoints are read after any reversal, so the first point is the current
                        // vertex and the last is where the walk continues.
                        outerEdges.Add(Tuple.Create<Curve2d, ListEx<Vector2>>(edge, new ListEx<Vector2>() { edge.GetPoints(1).FirstOrDefault(), edge.GetPoints(1).LastOrDefault() }));
                        nextInitialLine = edge;
                        var index = workingLines.FindIndex(x => x.Item1 == edge);
                        // An edge no longer in the working list stops the search at this vertex.
                        if (index < 0)
                            break;
                        workingLines.RemoveAt(index);

                        break;
                    }
                }

                if (outerEdges.Count == 0)
                    return;

                var lastEndP = outerEdges[outerEdges.Count - 1].Item2?.LastOrDefault();
                // The walk recurses once per boundary edge and stops when the last endpoint Equals
                // the start point or no working edges are left.
                if (lastEndP != null && !lastEndP.Equals(endP) && workingLines.Count > 0)
                {
                    RemoveUnUsedLine(lastEndP, nextInitialLine);
                }
                else
                {
                    return;
                }

            }

            RemoveUnUsedLine(endP, initial);

            // Whatever the boundary walk did not take is handed back as inner edges.
            innerLines = workingLines;

            return outerEdges;
        }

        /// <summary>
        /// Prepares a planar edge set: polylines are exploded, overlapping lines and arcs merged,
        /// duplicates dropped, every curve split at its crossings, overlaps removed again, and
        /// edges with a free end pruned. Each result pairs a curve with its start and end points.
        /// </summary>
        public static List<Tuple<Curve2d, ListEx<Vector2>>> GetTwoTerminalLine(List<Curve2d> curves, double es = 0.8)
        {
            //直接炸开pl再计算
            var tmpPls = curves.Where(x => x is Polyline2d).ToList();
            // The exploded segments are added to, and the polylines removed from, the list object
            // the caller passed in, before the local variable is reassigned.
            foreach (var item in tmpPls)
            {
                var pl = item as Polyline2d;
                curves.AddRange(pl.Curve2ds);
                curves.Remove(pl);
            }

            //合并多条直线
            curves = MergeCollinearOverlappingLines(curves, es - 0.3); // 面和面边线可能有略微不同会导致该项操作不会删除重线

            //找出所有两个或两个以上的重合点
            List<Curve2d> removeCurves = new List<Curve2d>();
            List<Tuple<Curve2d, List<Vector2>>> twoTerminalLines = new List<Tuple<Curve2d, List<Vector2>>>();
            // Every ordered pair is compared, so each crossing is recorded once for each of the
            // two curves.
            for (int i = 0; i < curves.Count; i++)
            {
                for (int j = 0; j < curves.Count; j++)
                {
                    if (i == j)
                        continue;
                    // Equal or reversed-equal curves are marked for removal instead of being
                    // intersected.
                    if (curves[i].Equals(curves[j]) || curves[i].Equals(curves[j].Clone().Reverse()))
                    {
                        removeCurves.Add(curves[j]);
                    }
                    else
                    {
                        // Intersections are taken on clones, so the stored curves are not changed
                        // by the intersection code.
                        var intersectPs = Intersect2d.CurveWithCurve(curves[i].Clone(), curves[j].Clone());
                        if (intersectPs != null && intersectPs.Count != 0)
                        {
                            // A curve seen before only gains points it does not already hold that
                            // lie on both curves; NaN and null results are skipped.
                            if (twoTerminalLines.Select(x => x.Item1).ToList().Contains(curves[i]))
                            {
                                var index = twoTerminalLines.Select(x => x.Item1).ToList().IndexOf(curves[i]);
                                foreach (var item in intersectPs)
                                {
                                    //追加，出现重合，若是已知点已经存在，不添加新的点
                                    if (item != null && !double.IsNaN(item.X) && !double.IsNaN(item.Y) && !twoTerminalLines.ElementAt(index).Item2.Contains(item) && curves[i].IsPointOn(item) && curves[j].IsPointOn(item))
                                    {
                                        twoTerminalLines.ElementAt(index).Item2.Add(item);
                                    }
                                }
                            }
                            else
                            {
                                //找出交点同时属于两条线
                                intersectPs = intersectPs.Where(x => curves[i].IsPointOn(x) && curves[j].IsPointOn(x)).ToList();
                                // The first crossings of a curve are filtered to those lying on
                                // both curves and stored as its point list.
                                twoTerminalLines.Add(new Tuple<Curve2d, List<Vector2>>(curves[i], intersectPs));
                            }
                        }
                    }
                }
            }



            //删除重复线
            for (int j = 0; j < removeCurves.Count; j++)
            {
                curves.Remove(removeCurves[j]);
            }

            //根据交点数量分割，求出在原线里面的线段
            for (int i = 0; i < twoTerminalLines.Count; i++)
            {
                var curLineCurve = twoTerminalLines[i].Item1;
                var curIntersectPoints = twoTerminalLines[i].Item2;

                // Crossings are ordered along the curve, and start and end are added unless a
                // crossing already lies within es - 0.3 of them (0.5 with the default es).
                var sortCurIntersectPs = curLineCurve.SortPoints(curIntersectPoints); // 排序
                var sp = curLineCurve.GetPoints(1).FirstOrDefault();//添加起点
                var ep = curLineCurve.GetPoints(1).LastOrDefault();

                if (sortCurIntersectPs.Where(x => x.DistanceTo(sp) < es - 0.3).Count() == 0)
                {
                    sortCurIntersectPs.Insert(0, sp);
                }

                if (sortCurIntersectPs.Where(x => x.DistanceTo(ep) < es - 0.3).Count() == 0)
                {
                    sortCurIntersectPs.Add(ep);
                }

                // Exactly two points means the curve meets others only at its ends and is kept
                // whole; otherwise it is replaced by pieces. Example: (0,0)-(10,0) crossed at
                // (4,0) becomes (0,0)-(4,0) and (4,0)-(10,0).
                if (sortCurIntersectPs.Count != 2)
                {
                    for (int j = 0; j < sortCurIntersectPs.Count - 1; j++)
                    {
                        //走line,找出分割段
                        if (curLineCurve is Line2d)
                        {
                            curves.Add(new Line2d(sortCurIntersectPs[j], sortCurIntersectPs[j + 1]));
                        }
                        else if (curLineCurve is Arc2d arc)//宽线用弓形增加点
                        {
                            // Arc pieces keep the original centre and direction, and their middle
                            // point is recomputed for the new span.
                            var newArc = Arc2d.CreatePCE(sortCurIntersectPs[j], arc.Center.Clone(), sortCurIntersectPs[j + 1]);
                            if (arc.IsClockwise)
                            {
                                newArc.IsClockwise = true;
                            }

                            newArc.Midp = newArc.GetMidPoint(newArc.IsClockwise);
                            curves.Add(newArc);
                        }
                    }
                    // The original is removed after splitting; a curve type that is neither line
                    // nor arc is removed without pieces. New pieces are not in twoTerminalLines,
                    // so they are never split again.
                    curves.Remove(curLineCurve);
                }
            }

            //重复再做一次否则有的线位置会错
            curves = RemoveOverlappingLines(curves, es - 0.3);

            // Pruning always uses 0.8 here, whatever es this method was given.
            return second(curves, 0, 0.8);
        }

        /// <summary>
        /// Keeps the first curve of every group that IsSameCurve considers equal, in source order;
        /// curves other than lines and arcs never match and are always kept.
        /// </summary>
        public static List<Curve2d> RemoveOverlappingLines(List<Curve2d> source, double epsilon = 0.001)
        {
            List<Curve2d> filteredList = new List<Curve2d>();

            for (int i = 0; i < source.Count; i++)
            {
                bool hasOverlap = false;
                for (int j = 0; j < filteredList.Count; j++)
                {
                    if (IsSameCurve(filteredList[j], source[i], epsilon))
                    {
                        hasOverlap = true;
                        break;
                    }
                }

                if (!hasOverlap)
                {
                    filteredList.Add(source[i]);
                }
            }

            return filteredList;
        }

        //合并同系直线
        private static List<Curve2d> MergeCollinearOverlappingLines(List<Curve2d> curves, double epsilon = 0.001)
        {
            // Groups lines, and separately arcs, that overlap each other directly or through a
            // chain, replaces each group by one spanning curve at the position of its earliest
            // member, and passes short and other curves through unchanged.
            List<Curve2d> result = new List<Curve2d>();
            Dictionary<int, Curve2d> output = new Dictionary<int, Curve2d>();

            // 合并共线直线
            List<Line2d> lines = curves.OfType<Line2d>().Where(x => x.Length > epsilon).ToList();
            List<Arc2d> arcs = curves.OfType<Arc2d>().Where(x => x.Length > epsilon).ToList();

            // 分离出直线和圆弧曲线
            List<int> lineIndexes = curves
                .Select((curve, index) => new { curve, index })
                .Where(x => x.curve is Line2d line && line.Length > epsilon)
                .Select(x => x.index)
                .ToList();

            List<int> arcIndexes = curves
                .Select((curve, index) => new { curve, index })
                .Where(x => x.curve is Arc2d arc && arc.Length > epsilon)
                .Select(x => x.index)
                .ToList();

            // Breadth-first grouping: if A overlaps B and B overlaps C, all three join one group
            // even when A and C do not overlap.
            bool[] visited = new bool[lines.Count];

            for (int i = 0; i < lines.Count; i++)
            {
                if (visited[i]) continue;

                List<int> group = new List<int>();
                Queue<int> queue = new Queue<int>();
                queue.Enqueue(i);
                visited[i] = true;

                while (queue.Count > 0)
                {
                    int curIndex = queue.Dequeue();
                    group.Add(curIndex);

                    for (int j = 0; j < lines.Count; j++)
                    {
                        if (visited[j]) continue;
                        if (lines[curIndex].HasCollinearOverlap(lines[j], epsilon))
                        {
                            visited[j] = true;
                            queue.Enqueue(j);
                        }
                    }
                }

                // The merged line is stored under the smallest original index of its group, so it
                // takes the place of the group's first member.
                var replaceCurve = group.Select(index => lineIndexes[index]).Min();
                var matchLines = group.Select(x => lines[x]).ToList();
                output[replaceCurve] = group.Count == 1 ? matchLines[0] : BuildLongestLine(matchLines, epsilon);
            }

            // Arcs are grouped the same way, with HasArcOverlap as the test.
            bool[] visitedArcs = new bool[arcs.Count];

            for (int i = 0; i < arcs.Count; i++)
            {
                if (visitedArcs[i]) continue;

                List<int> group = new List<int>();
                Queue<int> queue = new Queue<int>();
                queue.Enqueue(i);
                visitedArcs[i] = true;

                while (queue.Count > 0)
                {
                    int curIndex = queue.Dequeue();
                    group.Add(curIndex);

                    for (int j = 0; j < arcs.Count; j++)
                    {
                        if (visitedArcs[j]) continue;
                        if (arcs[curIndex].HasArcOverlap(arcs[j], epsilon))
                        {
                            visitedArcs[j] = true;
                            queue.Enqueue(j);
                        }
                    }
                }

                var replaceCurve = group.Select(index => arcIndexes[index]).Min();
                var matchArcs = group.Select(x => arcs[x]).ToList();
                output[replaceCurve] = group.Count == 1 ? matchArcs[0] : BuildLongestArc(matchArcs, epsilon);
            }

            // Builds the result in original order: group replacements are written where their
            // earliest member was, other group members are skipped, and everything else is kept.
            for (int i = 0; i < curves.Count; i++)
            {
                if (output.TryGetValue(i, out Curve2d value))
                {
                    result.Add(value);
                    continue;
                }

                if (curves[i] is Line2d line && line.Length > epsilon)
                {
                    continue;
                }

                if (curves[i] is Arc2d arc && arc.Length > epsilon)
                {
                    continue;
                }

                result.Add(curves[i]);
            }

            return result;
        }

        /// <summary>
        /// Projects every endpoint onto the first line's direction, measured from its start, and
        /// spans the two extremes. Example: (0,0)-(5,0) and (3,0)-(9,0) project to 0, 5, 3, 9 and
        /// give (0,0)-(9,0), running in the first line's direction.
        /// </summary>
        private static Line2d BuildLongestLine(List<Line2d> lines, double epsilon = 0.001)
        {
            var axis = lines.First().Dir.Clone();
            var origin = lines.First().Start.Clone();

            var points = lines
                .SelectMany(x => new[] { x.Start, x.End })
                .OrderBy(x => Vector2.Dot(x - origin, axis))
                .ToList();

            var start = points.First().Clone();
            var end = points.Last().Clone();

            // 极短线时退化为原线，避免构造出零长度线。
            if (start.DistanceTo(end) <= epsilon)
            {
                // A span no longer than epsilon falls back to a copy of the first line.
                return new Line2d(lines.First().Start.Clone(), lines.First().End.Clone());
            }

            return new Line2d(start, end);
        }

        /// <summary>
        /// Uses the first arc's centre, radius and direction, and sweeps from the smallest aligned
        /// start angle to the largest aligned end angle of the group.
        /// </summary>
        private static Arc2d BuildLongestArc(List<Arc2d> arcs, double epsilon = 0.001)
        {
            var baseArc = arcs.First();
            var alignedIntervals = AlignArcIntervals(arcs, epsilon);
            // Only the minimum and maximum are used, so the order in which the intervals come back
            // does not matter.
            var directedAngleStart = alignedIntervals.Min(x => x.Item1);

            var directedAngleEnd = alignedIntervals.Max(x => x.Item2);
            // The extremes are turned back from directed angles into the arc's own angle
            // convention for its direction.
            var startAngle = FromDirectedAngle(directedAngleStart, baseArc.IsClockwise);
            var endAngle = FromDirectedAngle(directedAngleEnd, baseArc.IsClockwise);

            var arc = new Arc2d(startAngle, endAngle, baseArc.Center.Clone(), baseArc.Radius, baseArc.IsClockwise);
            arc.Startp = Arc2d.GetArcPoint(arc.Center, arc.StartAngle, arc.Radius);
            arc.Endp = Arc2d.GetArcPoint(arc.Center, arc.EndAngle, arc.Radius);
            arc.Midp = arc.GetMidPoint(arc.IsClockwise);

            return arc;
        }

        /// <summary>
        /// Puts each arc's angular interval on one unwrapped axis: starting from the first arc,
        /// every overlapping arc is shifted by whole turns until it overlaps the interval of the
        /// arc that reached it, and arcs never reached are shifted nearest by midpoint.
        /// </summary>
        private static List<Tuple<double, double>> AlignArcIntervals(List<Arc2d> arcs, double epsilon = 0.001)
        {
            var intervals = new Dictionary<int, Tuple<double, double>>();
            var queue = new Queue<int>();
            // Turns a distance tolerance into an angle: epsilon / radius, so radius 100 and
            // epsilon 0.5 give 0.005 radians.
            var angleEpsilon = GetArcAngleTolerance(arcs.First().Radius, epsilon);

            intervals[0] = GetArcAngleInterval(arcs[0]);
            queue.Enqueue(0);

            while (queue.Count > 0)
            {
                var curIndex = queue.Dequeue();
                var curInterval = intervals[curIndex];
                for (int i = 0; i < arcs.Count; i++)
                {
                    if (intervals.ContainsKey(i))
                    {
                        continue;
                    }

                    if (!arcs[curIndex].HasArcOverlap(arcs[i], epsilon))
                    {
                        continue;
                    }

                    if (!TryAlignArcInterval(GetArcAngleInterval(arcs[i]), curInterval, angleEpsilon, out var alignedInterval))
                    {
                        continue;
                    }

                    intervals[i] = alignedInterval;
                    queue.Enqueue(i);
                }
            }

            // When every arc was reached through overlaps, no nearest-midpoint fallback is needed.
            if (intervals.Count == arcs.Count)
            {
                return intervals.Values.ToList();
            }

            var referenceInterval = intervals.Values.First();
            for (int i = 0; i < arcs.Count; i++)
            {
                if (!intervals.ContainsKey(i))
                {
                    intervals[i] = ShiftArcIntervalNear(GetArcAngleInterval(arcs[i]), referenceInterval);
                }
            }

            return intervals.Values.ToList();
        }

        private static bool TryAlignArcInterval(Tuple<double, double> candidateInterval, Tuple<double, double> referenceInterval, double epsilon, out Tuple<double, double> alignedInterval)
        {
            // Shifts of -2 to +2 whole turns are tried in that order, and the first shift that
            // overlaps the reference is returned.
            for (int turns = -2; turns <= 2; turns++)
            {
                var shift = turns * Math.PI * 2;
                var shiftedStart = candidateInterval.Item1 + shift;
                var shiftedEnd = candidateInterval.Item2 + shift;
                if (HasIntervalOverlap(referenceInterval.Item1, referenceInterval.Item2, shiftedStart, shiftedEnd, epsilon))
                {
                    alignedInterval = new Tuple<double, double>(shiftedStart, shiftedEnd);
                    return true;
                }
            }

            alignedInterval = null;
            return false;
        }

        /// <summary>
        /// Chooses the whole-turn shift whose midpoint lies closest to the reference midpoint; the
        /// strict comparison keeps the earliest shift on ties.
        /// </summary>
        private static Tuple<double, double> ShiftArcIntervalNear(Tuple<double, double> candidateInterval, Tuple<double, double> referenceInterval)
        {
            Tuple<double, double> bestInterval = null;
            var refMid = (referenceInterval.Item1 + referenceInterval.Item2) / 2;
            var bestDistance = double.MaxValue;

            for (int turns = -2; turns <= 2; turns++)
            {
                var shift = turns * Math.PI * 2;
                var shiftedInterval = new Tuple<double, double>(candidateInterval.Item1 + shift, candidateInterval.Item2 + shift);
                var distance = Math.Abs((shiftedInterval.Item1 + shiftedInterval.Item2) / 2 - refMid);
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                bestInterval = shiftedInterval;
            }

            return bestInterval ?? candidateInterval;
        }

        /// <summary>
        /// Directed start angle plus the arc's MoveAngle. Example: a counter-clockwise arc starting
        /// at 0.5 with MoveAngle 1 gives (0.5, 1.5).
        /// </summary>
        public static Tuple<double, double> GetArcAngleInterval(Arc2d arc)
        {
            var startAngle = ToDirectedAngle(arc.StartAngle, arc.IsClockwise);
            return new Tuple<double, double>(startAngle, startAngle + arc.MoveAngle);
        }

        /// <summary>
        /// Counter-clockwise angles only get normalised; clockwise ones are mirrored so their sweep
        /// also grows. Example: clockwise π/2 becomes 3π/2.
        /// </summary>
        public static double ToDirectedAngle(double angle, bool isClockwise)
        {
            var normalized = NormalizeRadian(angle);
            if (!isClockwise)
            {
                return normalized;
            }

            var directed = Math.PI * 2 - normalized;
            // A clockwise start of 0 would mirror to 2π, which is snapped back to 0 so both
            // directions share one range.
            return MathEx.FloatEQ(directed, Math.PI * 2) ? 0 : directed;
        }

        /// <summary>
        /// Inverse of ToDirectedAngle: clockwise 3π/2 maps back to π/2, and 0 stays 0.
        /// </summary>
        public static double FromDirectedAngle(double angle, bool isClockwise)
        {
            var normalized = NormalizeRadian(angle);
            if (!isClockwise)
            {
                return normalized;
            }

            if (MathEx.FloatEQ(normalized, 0))
            {
                return 0;
            }

            return NormalizeRadian(Math.PI * 2 - normalized);
        }

        public static double NormalizeRadian(double angle)
        {
            // C# % keeps the sign of the dividend, so a negative result is moved up by one turn.
            // Example: -π/2 gives 3π/2 and 7π/2 gives 3π/2.
            var normalized = angle % (Math.PI * 2);
            if (normalized < 0)
            {
                normalized += Math.PI * 2;
            }

            // Values within FloatEQ of a full turn are snapped to 0, so the result lies in [0,
            // 2π).
            return MathEx.FloatEQ(normalized, Math.PI * 2) ? 0 : normalized;
        }

        public static double GetArcAngleTolerance(double radius, double epsilon)
        {
            // A zero or near-zero radius cannot be divided by, so the distance tolerance is used
            // as the angle tolerance instead.
            if (radius <= 1e-8)
            {
                return epsilon;
            }

            return Math.Max(epsilon / radius, 1e-8);
        }

        /// <summary>
        /// Overlap must be longer than epsilon, so intervals that only touch do not count; B is
        /// also tried shifted by up to two turns either way. Example: A (0,1), B (0.9,2), epsilon
        /// 0.05 gives 1 &gt; 0.95, which is true.
        /// </summary>
        public static bool HasIntervalOverlap(double startA, double endA, double startB, double endB, double epsilon)
        {
            for (int turns = -2; turns <= 2; turns++)
            {
                var shift = turns * Math.PI * 2;
                var shiftedStart = startB + shift;
                var shiftedEnd = endB + shift;
                if (Math.Min(endA, shiftedEnd) > Math.Max(startA, shiftedStart) + epsilon)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only a line with a line or an arc with an arc can match; mixed types never do.
        /// </summary>
        private static bool IsSameCurve(Curve2d curveA, Curve2d curveB, double epsilon = 0.001)
        {
            if (curveA is Line2d lineA && curveB is Line2d lineB)
            {
                return IsSameLine(lineA, lineB, epsilon);
            }

            if (curveA is Arc2d arcA && curveB is Arc2d arcB)
            {
                return IsSameArc(arcA, arcB, epsilon);
            }

            return false;
        }

        /// <summary>
        /// Each line's endpoints must lie on the other, so a short line inside a long one is not
        /// the same, while a reversed copy is.
        /// </summary>
        private static bool IsSameLine(Line2d lineA, Line2d lineB, double epsilon = 0.001)
        {
            return lineA.IsPointOn(lineB.Start, epsilon) && lineA.IsPointOn(lineB.End, epsilon)
                && lineB.IsPointOn(lineA.Start, epsilon) && lineB.IsPointOn(lineA.End, epsilon);
        }

        /// <summary>
        /// Start, middle and end of each arc must lie on the other arc; the middle point tells
        /// apart arcs that share both ends but bulge differently.
        /// </summary>
        private static bool IsSameArc(Arc2d arcA, Arc2d arcB, double epsilon = 0.001)
        {
            return arcA.IsPointOn(arcB.Startp, epsilon) && arcA.IsPointOn(arcB.Midp, epsilon) && arcA.IsPointOn(arcB.Endp, epsilon)
                && arcB.IsPointOn(arcA.Startp, epsilon) && arcB.IsPointOn(arcA.Midp, epsilon) && arcB.IsPointOn(arcA.Endp, epsilon);
        }

        /// <summary>
        /// Extends the loop in smallestAreaEdges one edge at a time: from the current edge's far
        /// end it takes the first unused touching edge in angle order and recurses until that
        /// edge's end Equals the loop's start; it returns false when no unused edge is left.
        /// </summary>
        public static bool FindSmallestArea(Tuple<Curve2d, ListEx<Vector2>> matchEdge, List<Tuple<Curve2d, ListEx<Vector2>>> mathchedEdges, bool isClockWise, ref List<Curve2d> smallestAreaEdges, double es = 0.8)
        {
            var curOutCurve = matchEdge.Item1;
            // The last point of the default sample is where the next edge has to start.
            var initialP = curOutCurve.GetPoints().LastOrDefault();// 初始点是fill头尾颠倒，根据面域线进入方向绘制fill 

            // A candidate needs a recorded endpoint within es + 0.1 (0.9 by default) of that point
            // and must not Equal the current edge.
            var correlatedLines = mathchedEdges.Where(x => !x.Item1.Equals(curOutCurve) && x.Item2.Where(y => (y.DistanceTo(initialP) < es + 0.1)).Count() > 0)
                .ToList();

            List<Tuple<Curve2d, ListEx<Vector2>>> correlatedLinesClone = new List<Tuple<Curve2d, ListEx<Vector2>>>();
            correlatedLinesClone.AddRange(correlatedLines);
            var newdata = CalcuClockwiseAngles(initialP, curOutCurve, ref correlatedLinesClone, es);
            // Sorted ascending by side code, then by angle; the candidates may already have been
            // reversed in place to leave the current point.
            var sortedEdges = newdata.OrderBy(x => x.Item2).ThenBy(x => x.Item3).ToList();
            if (isClockWise)
            {
                // The other direction flips only the side-code order; ties are still broken by the
                // smallest angle.
                sortedEdges = newdata.OrderByDescending(x => x.Item2).ThenBy(x => x.Item3).ToList();
            }

            Tuple<Curve2d, ListEx<Vector2>> smallestEdge = null;
            for (int i = 0; i < sortedEdges.Count(); i++)
            {
                if (!smallestAreaEdges.Contains(sortedEdges[i].Item1))
                {
                    smallestAreaEdges.Add(sortedEdges[i].Item1);
                    smallestEdge = new Tuple<Curve2d, ListEx<Vector2>>(sortedEdges[i].Item1, sortedEdges[i].Item4);
                    break;
                }
            }
            if (smallestEdge == null)
            {
                return false;
            }
            var edgeEndP = smallestEdge.Item2.LastOrDefault();
            // The loop's start is the first point of its first curve.
            var edgeInitialP = smallestAreaEdges.FirstOrDefault().GetPoints(1, 1).FirstOrDefault();

            // Closure is judged with Vector2.Equals, not the es distance used to find candidates.
            if (edgeEndP.Equals(edgeInitialP))
            {
                return true;
            }
            else
            {
                // Recursion depth equals the number of edges in the loop.
                return FindSmallestArea(smallestEdge, mathchedEdges, isClockWise, ref smallestAreaEdges, es);
            }
        }

        /// <summary>
        /// Orients each candidate to leave endP and measures its turn from initialEdge; each result
        /// holds the curve, the side code, the angle in degrees and the oriented endpoints.
        /// </summary>
        private static List<Tuple<Curve2d, int, double, ListEx<Vector2>>> CalcuClockwiseAngles(Vector2 endP, Curve2d initialEdge, ref List<Tuple<Curve2d, ListEx<Vector2>>> correlatedLines, double es = 0.8)
        {
            List<Tuple<Curve2d, int, double, ListEx<Vector2>>> output = new List<Tuple<Curve2d, int, double, ListEx<Vector2>>>();

            for (int i = 0; i < correlatedLines.Count; i++)
            {
                var edge = correlatedLines[i].Item1;

                var edgePoints = edge.GetPoints(1, 1).ToListEx();
                // A curve is flipped only when its end is near endP and its start is not; Reverse
                // must work in place because its return value is dropped, and the shared curve
                // object stays flipped afterwards.
                if (edgePoints.LastOrDefault().DistanceTo(endP) < es && edgePoints.FirstOrDefault().DistanceTo(endP) > es)
                {
                    edge.Reverse();
                    edgePoints.Reverse();
                }
                var angle = CalCuAngle(edge, initialEdge, endP, es);
                output.Add(new Tuple<Curve2d, int, double, ListEx<Vector2>>(edge, angle.Item1, angle.Item2, edgePoints));
            }
            return output;
        }
        /// <summary>
        /// Measures the turn between the incoming edge and a candidate at basicP, in degrees from 0
        /// to 360, and also returns the PointLocation side code of the two directions.
        /// </summary>
        private static Tuple<int, double> CalCuAngle(Curve2d curve, Curve2d initialEdge, Vector2 basicP, double es = 0.8)
        {
            // Direction at basicP: a line's Dir, or an arc's start or end tangent, whichever end
            // lies within es of basicP; any other case gives null.
            Vector2 GetCurveNormal(Curve2d curve, Vector2 basicPoint) //获取法向量
            {
                if (curve is Arc2d arc)
                {
                    var ps = arc.GetPoints(1, 1);
                    if (GeoUtil.Vec2EQ(ps.FirstOrDefault(), basicPoint, es))
                    {
                        return arc.GetStartTangent();
                    }
                    if (GeoUtil.Vec2EQ(ps.LastOrDefault(), basicPoint, es))
                    {
                        return arc.GetEndTangent();
                    }
                }
                else if (curve is Line2d line)
                {
                    return line.Dir;
                }

                return null;
            }

            Vector2 matchedNormal = GetCurveNormal(curve, basicP);
            Vector2 initialNormal = GetCurveNormal(initialEdge, basicP);

            //calculate the angle between two edges, in degree and also let it between 0 to 360
            //sinθ=a×b/ |a||b|
            double cross = initialNormal.Clone().Cross(matchedNormal);
            //cosθ=a⋅b/ |a||b|
            double dot = initialNormal.Clone().Dot(matchedNormal);
            // The unsigned angle from acos of the normalised dot product, 0 to 180 degrees;
            // perpendicular directions give 90 here, which becomes 270 when the cross product is
            // positive.
            double calculatedAngle = Math.Acos(dot / (initialNormal.Length() * matchedNormal.Length())) * 180 / Math.PI;
            double negativeAngle = calculatedAngle;
            // Collinear directions are set explicitly: the same direction counts as 360 and the
            // opposite direction as 180, replacing the acos value.
            if (MathEx.FloatEQ(cross, 0))
            {
                if (MathEx.FloatEQ(dot, 1))
                {
                    negativeAngle = 360;
                }
                else if (MathEx.FloatEQ(dot, -1))
                {
                    negativeAngle = 180;
                }
            }
            else if (cross > 0)
            {
                negativeAngle = 360 - calculatedAngle;
            }

            return new Tuple<int, double>(Line2d.PointLocation(matchedNormal, new Vector2(), initialNormal), negativeAngle);
        }

        /// <summary>
        /// Attaches the use count that DealLoop consumes, 1 for outer edges and 2 for inner ones,
        /// and keeps the curve and endpoint list.
        /// </summary>
        internal static List<Tuple<Curve2d, int, ListEx<Vector2>>> ConvertEdgeStruct(List<Tuple<Curve2d, ListEx<Vector2>>> edges, bool isOuterEdge = true)
        {
            List<Tuple<Curve2d, int, ListEx<Vector2>>> output = new List<Tuple<Curve2d, int, ListEx<Vector2>>>();
            int def = 1;
            if (!isOuterEdge)
            {
                def = 2;
            }
            for (int i = 0; i < edges.Count; i++)
            {
                var item = edges[i];
                output.Add(new Tuple<Curve2d, int, ListEx<Vector2>>(item.Item1, def, item.Item2));//def是面域线的材质，外边为1
            }

            return output;
        }

        /// <summary>
        /// Index of the first profile whose outer-loop polygon contains every point of the loop, or
        /// -1 when none does.
        /// </summary>
        internal static int GetInProfileIndex(List<Profile2d> profiles, List<Curve2d> matchCurves)
        {
            var points = GetCurvePsWithoutSimpleP(matchCurves);

            for (int i = 0; i < profiles.Count; i++)
            {
                var outPoints = GetCurvePsWithoutSimpleP(profiles[i].Outloop);
                Polygon2d polyout = new Polygon2d()
                {
                    Points = outPoints.ToArray()
                };
                if (polyout.ContainPolygon(points.ToArray()))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Appends a new profile whose outer loop is a clone of the traced loop, left not clockwise
        /// by CheckLoop.
        /// </summary>
        internal static void RemoveProfile(ref List<Profile2d> profiles, List<Curve2d> smallestAreaEdges)
        {
            List<Curve2d> matchCurves1 = smallestAreaEdges.Clone();
            CheckLoop(matchCurves1);
            profiles.Add(new Profile2d() { Outloop = matchCurves1 });
        }

        /// <summary>
        /// Prunes edges with a free end: an endpoint with no other endpoint within es is lonely,
        /// and any edge with a lonely end is dropped. It repeats until a pass drops nothing, so a
        /// dangling chain loses one edge per pass.
        /// </summary>
        internal static List<Tuple<Curve2d, ListEx<Vector2>>> second(List<Curve2d> curves, int count, double es = 0.8)
        {
            List<Tuple<Curve2d, ListEx<Vector2>>> result = new List<Tuple<Curve2d, ListEx<Vector2>>>();

            List<Vector2> lonelyPoints = new List<Vector2>();
            List<Vector2> unLonelyPoints = new List<Vector2>();
            // A point near an existing one clears nearby lonely points and is recorded once as
            // connected; a point near nothing becomes lonely.
            void MarkEndPoint(Vector2 p, Curve2d curve)
            {
                if (lonelyPoints.Where(x => x.DistanceTo(p) < es).Count() > 0 || unLonelyPoints.Where(x => x.DistanceTo(p) < es).Count() > 0)
                {
                    List<Vector2> nearLonelyPoints = lonelyPoints.Where(x => x.DistanceTo(p) < es).ToList();
                    List<Vector2> nearUnLonelyPoints = unLonelyPoints.Where(x => x.DistanceTo(p) < es).ToList();
                    if (nearLonelyPoints.Count > 0)
                    {
                        nearLonelyPoints.ForEach(x => { lonelyPoints.Remove(x); });
                    }

                    if (nearUnLonelyPoints.Count <= 0)
                    {
                        unLonelyPoints.Add(p);
                    }
                }
                else
                {
                    lonelyPoints.Add(p);
                }


            }

            for (int i = 0; i < curves.Count; i++)
            {
                // Endpoints come from a clone, so sampling does not change the curve itself.
                var ps = curves[i].Clone().GetPoints(1);

                var sp = ps.FirstOrDefault();
                var ep = ps.LastOrDefault();

                MarkEndPoint(sp, curves[i]);
                MarkEndPoint(ep, curves[i]);

                result.Add(new Tuple<Curve2d, ListEx<Vector2>>(curves[i], new ListEx<Vector2> { sp, ep }));
            }

            // Matching is against the exact endpoints recorded above, so each edge is tested with
            // the same points that marked it.
            result = result.Where(x => !lonelyPoints.Contains(x.Item2.FirstOrDefault()) && !lonelyPoints.Contains(x.Item2.LastOrDefault())).ToList();

            // The first call always repeats once; later calls stop when nothing was removed, and
            // because only count is passed on, those passes use the default es of 0.8.
            if (count == 0 || (count != 0 && (curves.Count != result.Count)))
            {
                count++;
                return second(result.Select(x => x.Item1).ToList(), count);
            }

            return result;
        }


        #endregion

    }



}
