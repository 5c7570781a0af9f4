/*
 * A polyline held as an ordered list of 2D segments (lines and arcs) behind the Curve2d interface.
 * Rotate, mirror, scale, move and matrix operations are passed to each segment in place and return
 * this, while Translate and Reverse rebuild the list from clones. Closure is worked out from
 * geometry by comparing the first segment's start sample with the last segment's end sample, and
 * setting IsClosed to true appends a closing line or arc through MakeClose. Rectangle checks,
 * bounding boxes widened by LineWidths, nearest-point queries, snapping and splitting all walk
 * Curve2ds, so list order defines the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlbeDor.MathLib;

public class Polyline2d : Curve2d
{
    /// <summary>
    /// Sum of segment lengths, so an empty polyline has length 0.
    /// </summary>
    public override double Length => Curve2ds.Sum(c => c.Length);

    public virtual List<Curve2d> Curve2ds { get; set; } = new List<Curve2d>();
    /// <summary>
    /// ComputeBoundingBox reads these only when there is exactly one pair per segment, matched by
    /// index.
    /// </summary>
    public virtual List<(double Start, double End)> LineWidths { get; set; } = new List<(double Start, double End)>(); //绘制多段线的起始宽度，终止宽度
    /// <summary>
    /// Recomputed on every read by IsPLRect, which rebuilds the vertex list each time.
    /// </summary>
    public bool IsRect => IsPLRect();

    [JsonIgnore]
    public override bool IsClosed
    {
        get
        {
            // A null or empty segment list counts as open, and then no points are sampled.
            if ((Curve2ds?.Count ?? 0) == 0)
            {
                return false;
            }
            // GetPoints(1) gives a segment's two end samples, so this compares the polyline's
            // first start with its last end, using Vector2's own equality.
            return object.Equals(Curve2ds[0].GetPoints(1)[0], Curve2ds.Last().GetPoints(1).Last());
        }
        set
        {
            // Setting the value it already has does nothing, so MakeClose is never run twice on a
            // polyline that is already closed.
            if (IsClosed != value)
            {
                if (value)
                {
                    // MakeClose adds the closing segment to the list passed in, and ToList then
                    // makes a fresh list from the result.
                    Curve2ds = MakeClose(Curve2ds).ToList();
                }
                else
                {
                    // Opening drops whatever segment is last, without checking whether a closing
                    // segment was ever added.
                    Curve2ds.RemoveAt(Curve2ds.Count - 1);
                }
                // The getter above recomputes closure from the segments and never reads this
                // field.
                isClosed = value;
            }
        }
    }

    public Polyline2d()
    {
        Type = Curve2dType.Polyline2d;
    }

    public Polygon2d ToPolygon2d()
    {
        List<Vector2> points = Curve2d.GetCurvePsWithoutSimpleP(Curve2ds.ToList());
        // Repeats the first point at the end so the polygon's point ring is explicitly closed.
        points.Add(points.FirstOrDefault());
        return new Polygon2d { Points = points.ToArray() };
    }

    public override Curve2d SetIntEger(int integer)
    {
        foreach (var curve in Curve2ds)
        {
            curve.SetIntEger(integer);
        }
        return this;
    }

    public override void Copy(Curve2d src)
    {
        // src must be a Polyline2d. Each segment is cloned, so the copy can be transformed without
        // moving the source's segments.
        Polyline2d polyline = src as Polyline2d;
        List<Curve2d> newCurve2ds = new List<Curve2d>();
        newCurve2ds.AddRange(polyline.Curve2ds.Select(c => c.Clone()));

        Curve2ds = newCurve2ds;
        Name = polyline.Name;
        LineWidths = polyline.LineWidths.Clone();
    }

    public override Curve2d Clone()
    {
        Polyline2d res = new Polyline2d();
        res.Copy(this);
        return res;
    }

    public override bool Equals(object obj)
    {
        Polyline2d polyline = obj as Polyline2d;
        if (polyline == null)
        {
            return false;
        }
        // Equal only when both have the same number of segments, the segments match pairwise in
        // the same order, and both agree on IsRect. The same shape with a different start segment
        // or direction is therefore unequal.
        bool isEqual = true;
        if (Curve2ds.Count() != polyline.Curve2ds.Count())
        {
            return false;
        }

        for (int i = 0; i < Curve2ds.Count; i++)
        {
            isEqual &= Curve2ds[i].Equals(polyline.Curve2ds[i]);
        }

        isEqual &= IsRect == polyline.IsRect;
        return isEqual;
    }

    public override Curve2d Translate(Vector2 offset)
    {
        // A zero offset returns early without rebuilding the list.
        if (offset.Equals(new Vector2()))
            return this;
        // Each segment is cloned before it is translated, so segment objects that other lists
        // still reference are left where they were.
        List<Curve2d> newCurve2ds = new List<Curve2d>();
        for (int i = 0; i < Curve2ds.Count; i++)
        {
            var newCurve = Curve2ds[i].Clone();
            newCurve.Translate(offset);
            newCurve2ds.Add(newCurve);
        }

        Curve2ds = newCurve2ds;
        return this;
    }

    public override Curve2d RotateAround(Vector2 basePoint, double angle) 
    {
        for (int i = 0; i < Curve2ds.Count; i++)
        {
            Curve2ds[i].RotateAround(basePoint, angle);
        }
        return this;
    }

    public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir) 
    {
        for (int i = 0; i < Curve2ds.Count; i++)
        {
            Curve2ds[i].Mirror(axisStart, axisDir);
        }
        return this;
    }
    public override Curve2d newMirror(Vector2 axisStart, Vector2 axisDir) 
    {
        for (int i = 0; i < Curve2ds.Count; i++)
        {
            Curve2ds[i].newMirror(axisStart, axisDir);
        }
        return this;
    }
    public override Curve2d Rotate(Vector2 basePoint, double rotateAngle) 
    {
        for (int i = 0; i < Curve2ds.Count; i++)
        {
            Curve2ds[i].Rotate(basePoint, rotateAngle);
        }
        return this;
    }

    public override Curve2d Move(Vector2 startPoint, Vector2 endPoint) 
    {
        for (int i = 0; i < Curve2ds.Count; i++)
        {
            Curve2ds[i].Move(startPoint, endPoint);
        }
        return this;
    }

    public override Curve2d Move(Vector2 moveVector) 
    {
        for (int i = 0; i < Curve2ds.Count; i++)
        {
            Curve2ds[i].Move(moveVector);
        }
        return this;
    }

    public override Curve2d Scale(Vector2 basePoint, double scaleFactor) 
    {
        foreach (var curve in Curve2ds)
        {
            curve.Scale(basePoint, scaleFactor);
        }
        return this;
    } 

    public override Curve2d Scale(double scaleFactor, Matrix3 matrix3) 
    {
        foreach (var curve in Curve2ds)
        {
            curve.Scale(scaleFactor, matrix3);
        }
        return this;
    }

    public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVector, Box2 box2) 
    {
        foreach (var curve in Curve2ds)
        {
            curve.Scale(basePoint, scaleVector, box2);
        }
        return this;
    }

    public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVectors) 
    {
        foreach (var curve in Curve2ds)
        {
            curve.Scale(basePoint, scaleVectors);
        }
        return this;
    }

    /// <summary>
    /// The cast holds because ApplyMatrixCore returns this.
    /// </summary>
    public Polyline2d ApplyMatrix(Matrix3 matrix)
    {
        return (Polyline2d)ApplyMatrixCore(matrix);
    }

    protected override Curve2d ApplyMatrixCore(Matrix3 matrix)
    {
        foreach (var curve in Curve2ds)
        {
            curve.ApplyMatrix(matrix);
        }
        return this;
    }

    public override Curve2d TransformBy(Matrix3 matrix)
    {

        foreach (var curve in Curve2ds)
        {
            curve.TransformBy(matrix);
        }
        return this;
    }

    public override Curve2d Reverse()
    {
        // Walks the segments from last to first and reverses a clone of each, so the new path runs
        // from the old end point back to the old start.
        List<Curve2d> newCurves = new List<Curve2d>();
        for (int i = Curve2ds.Count - 1; i >= 0; i--)
        {
            newCurves.Add(Curve2ds[i].Clone().Reverse());

        }
        Curve2ds = newCurves;
        return this;
    }

    public override Vector2[] GetPoints(int div = 5, double scaleInFuture = 1)
    {
        return GetCurvePoints(Curve2ds, div, scaleInFuture).ToArray();
    }

    /// <summary>
    /// Concatenates each segment's samples and drops the first sample of every later segment, since
    /// it repeats the previous segment's end. Example: samples [a,b] and [b,c] give [a,b,c]. This
    /// assumes connected segments; across a gap, the first point after the gap is lost.
    /// </summary>
    public static ListEx<Vector2> GetCurvePoints(List<Curve2d> curves, int div = 5, double scaleInFuture = 1)
    {
        ListEx<Vector2> points = new ListEx<Vector2>();
        for (int i = 0; i < curves.Count; i++)
        {
            Vector2[] pointsTemp = curves[i].GetPoints(div, scaleInFuture);
            if (i != 0)
                points.AddRange(pointsTemp.Skip(1));
            else
                points.AddRange(pointsTemp);
        }
        return points;
    }

    /// <summary>
    /// True as soon as any segment lies within epsilon of the point; an empty polyline gives false.
    /// </summary>
    public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
    {
        foreach (var curve in Curve2ds)
        {
            if (curve.IsPointOn(point, epsilon))
            {
                return true;
            }
        }

        return false;
    }

    public override Curve3d ToCurve3d()
    {
        Polyline3d polyline3d = new Polyline3d();
        polyline3d.Curve3ds = Curve2ds.Select(c => c.ToCurve3d()).ToList();
        return polyline3d;
    }
    /// <summary>
    /// 多段线打成碎片
    /// </summary>
    /// <param name="i">保留打断线Ⅰ</param>
    /// <param name="k">保留打断线Ⅱ</param>
    /// <returns></returns>
    public static List<Curve2d> SpiltPolyline(List<Curve2d> curves, int i, int k, out List<Curve2d> curves2, out List<Curve2d> BreakCurve1, out List<Curve2d> BreakCurve2, out List<Curve2d> curves3)
    {
        // Splits segments around break indices i and k, which are swapped so that i <= k. Result:
        // segments before i; BreakCurve1: segment i; curves3: those strictly between; BreakCurve2:
        // segment k; curves2: those after k. Example: 6 segments, i=4, k=1 becomes i=1, k=4,
        // giving [0], [1], [2,3], [4], [5]. When i equals k, that segment goes into both break
        // lists. An index out of range leaves its break list empty.
        curves2 = new List<Curve2d>();
        curves3 = new List<Curve2d>();
        BreakCurve1 = new List<Curve2d>();
        BreakCurve2 = new List<Curve2d>();
        List<Curve2d> newCurve = new List<Curve2d>(); 
        if (i > k)
        {
            var temp = i;
            i = k;
            k = temp;
        }
        for (int j = 0; j < curves.Count; j++)
        {
            if (j <= i)
            {
                if (j == i)
                {
                    BreakCurve1.Add(curves[j]);
                }
                else
                {
                    newCurve.Add(curves[j]);
                }
            }

            if (j >= k)
            {
                if (j == k)
                {
                    BreakCurve2.Add(curves[j]);
                }
                else
                {
                    curves2.Add(curves[j]);
                }
            }

            if (i < j && j < k)
            {
                curves3.Add(curves[j]);
            }
        }
        return newCurve;
    }
    /// <summary>
    /// 由某些直线及弧线将这些图形进行头尾相连成为多段线
    /// </summary>
    /// <param name="polyline"></param>
    /// <returns>进行处理后的多段线</returns>
    public static ICollection<Curve2d> MakeClose(ICollection<Curve2d> polyline)
    {
        // Works on the collection passed in and adds at most one closing segment to it. The case
        // is chosen by the types of the first and last segments. Any other type, or an empty
        // collection, comes back unchanged, and so does a polyline whose ends already meet.
        Line2d line = new Line2d();
        Arc2d arcClosing = new Arc2d();
        if (polyline.FirstOrDefault() is Line2d) //处理第一个为直线图形的情况
        {
            if (polyline.LastOrDefault() is Line2d) //结尾为直线的情况
            {
                var firstLine = polyline.FirstOrDefault() as Line2d;
                var lastline = polyline.LastOrDefault() as Line2d;
                // Line to line: a straight segment from the last end back to the first start.
                if (firstLine.Start != lastline.End) //首尾不相同需补一线段封闭
                {
                    line.Start = lastline.End;
                    line.End = firstLine.Start;
                    polyline.Add(line);
                }
            }
            else if (polyline.LastOrDefault() is Arc2d) //结尾为弧线的情况
            {
                var lastArc = polyline.LastOrDefault() as Arc2d;
                var fistLine = polyline.FirstOrDefault() as Line2d;
                if (fistLine.Start != lastArc.Endp)
                {
                    // The closing arc should leave the last arc smoothly. A point 5 units back
                    // along the end tangent, the arc end and the target start are passed to
                    // GetCircleBylinePoint. Its Item1 is used as the centre of the new arc, which
                    // copies the last arc's clockwise flag.
                    var arcDirection = Arc2d.ArcTangential(lastArc, lastArc.IsClockwise);
                    var lastPoint = fistLine.Start;
                    var curEndP = lastArc.Endp;
                    if (curEndP == null) return polyline;
                    var closePoint = curEndP + arcDirection * -5;
                    var circle = Circle2d.GetCircleBylinePoint(closePoint, curEndP, lastPoint);
                    if (lastArc.IsClockwise)
                    {
                        arcClosing = Arc2d.CreatePCE(curEndP, circle.Item1, lastPoint, false);
                        arcClosing.IsClockwise = true;
                    }
                    else
                    {
                        arcClosing = Arc2d.CreatePCE(curEndP, circle.Item1, lastPoint, false);
                    }
                    // ChangeArcDirec then corrects the direction so the closing arc's tangent at
                    // its start matches the last arc's tangent.
                    arcClosing = ChangeArcDirec(arcClosing, curEndP, arcDirection, lastPoint);
                    // The mid point is recomputed after ChangeArcDirec, because that call may flip
                    // the direction or replace the arc.
                    arcClosing.Midp = arcClosing.GetMidPoint(arcClosing.IsClockwise);
                    polyline.Add(arcClosing);
                }
            }
        }
        else if (polyline.FirstOrDefault() is Arc2d) //处理第一个为圆弧图形的情况
        {
            if (polyline.LastOrDefault() is Line2d) //结尾为直线
            {
                var firstArc = polyline.FirstOrDefault() as Arc2d;
                var lastline = polyline.LastOrDefault() as Line2d;
                if (firstArc.Startp != lastline.End)
                {
                    line.Start = lastline.End;
                    line.End = firstArc.Startp;
                    polyline.Add(line);
                }
            }
            else if (polyline.LastOrDefault() is Arc2d) //结尾为弧线
            {
                var firstArc = polyline.FirstOrDefault() as Arc2d;
                var lastArc = polyline.LastOrDefault() as Arc2d;
                if (firstArc.Startp != lastArc.Endp)
                {
                    // A single open arc is closed by an arc on its own centre from its end back to
                    // its start, with the same sense, which completes the circle.
                    if (polyline.Count == 1)
                    {
                        if (!lastArc.IsClockwise)
                        {
                            arcClosing = Arc2d.CreatePCE(lastArc.Endp, lastArc.Center, lastArc.Startp, false);
                        }
                        else
                        {
                            arcClosing = Arc2d.CreatePCE(lastArc.Endp, lastArc.Center, lastArc.Startp, false);
                            arcClosing.IsClockwise = true;
                        }
                    }
                    else
                    {
                        // Arc to arc with several segments uses the same tangent-continuing
                        // construction as the line-then-arc case above.
                        var arcDirection = Arc2d.ArcTangential(lastArc, lastArc.IsClockwise);
                        var firstPoint = firstArc.Startp;
                        var lastPoint = lastArc.Endp;
                        var closePoint = lastPoint + arcDirection * -5;
                        var circle = Circle2d.GetCircleBylinePoint(closePoint, lastPoint, firstPoint);
                        if (lastArc.IsClockwise)
                        {
                            arcClosing = Arc2d.CreatePCE(lastPoint, circle.Item1, firstPoint, false);
                            arcClosing.IsClockwise = true;
                        }
                        else
                        {
                            arcClosing = Arc2d.CreatePCE(lastPoint, circle.Item1, firstPoint, false);
                        }
                        arcClosing = ChangeArcDirec(arcClosing, lastPoint, arcDirection, firstPoint);
                    }
                    arcClosing.Midp = arcClosing.GetMidPoint(arcClosing.IsClockwise);
                    polyline.Add(arcClosing);
                }
            }
        }
        return polyline;
    }
    /// <summary>
    /// 没有处理的多段线生成的 关键点集合，如圆弧只有起点与终点
    /// </summary>
    /// <returns></returns>
    public List<Vector2> GetVertexPoints()
    {
        // Takes the start of each segment, plus the end of the last segment only when the polyline
        // is open. Arcs add only their ends. Example: an open chain of 3 lines gives 4 points, and
        // a closed 4-line loop also gives 4.
        List<Vector2> vector2List = new List<Vector2>();
        for (int i = 0; i < Curve2ds.Count; i++)
        {
            vector2List.Add(Curve2ds[i].GetPoints(1)[0]);
            if (i == Curve2ds.Count - 1 && !IsClosed)
            {
                vector2List.Add(Curve2ds[i].GetPoints(1).Last());
            }
        }
        return vector2List;
    }
    /// <summary>
    /// 多段线是否存在有弧线
    /// </summary>
    /// <returns></returns>
    public bool ContainArc()
    {
        return Curve2ds.FirstOrDefault(x => x is Arc2d) != null;
    }

    public Curve2d GetCurveByPointIndex(int pIdx)
    {
        // Maps a vertex index to a segment. The index equal to Count is the extra end vertex of an
        // open polyline and maps to the last segment; any larger index gives null.
        if (pIdx <= Curve2ds.Count)
        {
            if (pIdx == Curve2ds.Count)
            {
                return Curve2ds.Last();
            }
            else
            {
                return Curve2ds[pIdx];
            }
        }
        else
        {
            return null;
        }
    }
    /// <summary>
    /// 计算多段线矩形模型的长和宽
    /// </summary>
    /// <param name="width">宽</param>
    /// <returns>长</returns>
    public double CalRecWidthHeight(out double width)
    {
        // The results are the extents of the axis-aligned box around the four vertices: Width is
        // returned and Height goes to width. They equal side lengths only when the rectangle is
        // axis-aligned. A non-rectangle gives 0 and 0.
        if (IsRect)
        {
            var pointList = GetVertexPoints().ToArray();
            Box2 box2 = new Box2(null, null); 
            box2.SetFromPoints(pointList);
            ShapeUtils.isClockWise(pointList.ToListEx());
            width = box2.Height;
            return box2.Width;
        }
        else
        {
            width = 0;
            return 0;
        }
    }
    /// <summary>
    /// 判断多段线是否为矩形
    /// </summary>
    /// <returns>是则返回true 否则返回false</returns>
    public bool IsPLRect()
    {
        // Needs exactly four vertices, that is a closed 4-segment loop or an open 3-segment chain.
        // Arcs count only by their end points.
        var ponintsArr = GetVertexPoints().ToArray();
        if (ponintsArr.Count() != 4)
        {
            return false;
        }
        byte _ = 0b1;
        Vector2 Bottom_Left = ponintsArr[0];
        Vector2 Bottom_Right = ponintsArr[1];
        Vector2 TOP_right = ponintsArr[2];
        Vector2 Top_Left = ponintsArr[3];

        var normalBlToBr = Bottom_Right.Clone().Sub(Bottom_Left).Normalize();
        var normalBrToTr = TOP_right.Clone().Sub(Bottom_Right).Normalize();
        var normalTrToTL = Top_Left.Clone().Sub(TOP_right).Normalize();
        var normalTLToBL = Bottom_Left.Clone().Sub(Top_Left).Normalize();
        // Dot products of consecutive unit edge directions are compared to exactly 0, with no
        // tolerance. Example: (0,0),(2,0),(2,1),(0,1) gives directions (1,0),(0,1),(-1,0),(0,-1),
        // so all three dots are 0 and the result is true.
        var isVertical1 = normalBlToBr.Clone().Dot(normalBrToTr) == 0 ? 0b1 : 0b0;
        var isVertical2 = normalBrToTr.Clone().Dot(normalTrToTL) == 0 ? 0b1 : 0b0;
        var isVertical3 = normalTrToTL.Clone().Dot(normalTLToBL) == 0 ? 0b1 : 0b0;
        // The constant 1 ANDed with three 0/1 flags is nonzero only when all three checked corners
        // are right angles; the fourth corner is not tested.
        return ((_ & isVertical1 & isVertical2 & isVertical3) != 0);
    }

    public override Box2 ComputeBoundingBox(Box2 target = null)
    {
        // A supplied target is added to rather than reset.
        target = target ?? new Box2(null, null);
        Box2 targetBox = new Box2(null, null);
        double MaxWidthArc = 0;
        for (int i = 0; i < Curve2ds.Count; i++)
        {
            // With one width pair per segment, each box is widened by the larger of that segment's
            // start and end widths. Example: (0.5, 2) widens it by 2. Otherwise the value stays 0.
            if (LineWidths.Count == Curve2ds.Count)
            {
                double leftW = LineWidths[i].Item1;
                double rightW = LineWidths[i].Item2;
                MaxWidthArc = leftW > rightW ? leftW : rightW;
            }
            targetBox = new Box2(null, null);
            // Only Line2d and Arc2d segments add to the box; any other segment type is skipped.
            if (Curve2ds[i] is Line2d)
            {
                Line2d line = Curve2ds[i] as Line2d;
                targetBox = line.ComputeBoundingBox();
                target.Union(targetBox.ExpandByScalar(MaxWidthArc));
            }
            if (Curve2ds[i] is Arc2d)
            {
                Arc2d arc = Curve2ds[i] as Arc2d;
                targetBox = arc.ComputeBoundingBox();
                target.Union(targetBox.ExpandByScalar(MaxWidthArc));
            }
        }
        return target;
    }

    public int GetIndex(Vector2 p)
    {
        // Returns the first segment that contains p under the default epsilon. A vertex shared by
        // two segments gives the lower index, and no match gives -1.
        for (int i = 0; i < Curve2ds.Count; i++)
        {
            if (Curve2ds[i].IsPointOn(p))
                return i;
        }

        return -1;
    }

    public List<Tuple<Vector2, double, int, bool>> PointIndexOfCurve(Vector2 point)
    {
        // Each tuple holds the closest point, its distance, the segment index, and whether that
        // point lies inside the segment (true) or had to be clamped to an endpoint (false). The
        // list is sorted by distance, nearest first.
        List<Tuple<Vector2, double, int, bool>> pIdx_Distance = new List<Tuple<Vector2, double, int, bool>>();
        for (int i = 0; i < Curve2ds.Count; i++)
        {
            if (Curve2ds[i] is Line2d)
            {
                Line2d temp = Curve2ds[i] as Line2d;
                Vector2 closePoint = new Vector2();
                double Distance = 0;
                MathEx.PointToLineDistance(temp.Start, temp.End, point, out closePoint, out Distance);
                // When the perpendicular foot falls outside the line segment, the nearer endpoint
                // is used instead; a tie picks Start.
                if (!(MathEx.GetPointIsInLine(closePoint, temp.Start, temp.End)))
                {
                    if (Vector2.Distance(point, temp.Start) > Vector2.Distance(point, temp.End))
                    {
                        pIdx_Distance.Add(new Tuple<Vector2, double, int, bool>(temp.End, Vector2.Distance(point, temp.End), i, false));
                    }
                    else
                    {
                        pIdx_Distance.Add(new Tuple<Vector2, double, int, bool>(temp.Start, Vector2.Distance(point, temp.Start), i, false));
                    }
                }
                else
                {
                    pIdx_Distance.Add(new Tuple<Vector2, double, int, bool>(closePoint, Distance, i, true));
                }
            }
            else
            {
                // Every non-line segment is handled as an Arc2d, and its closest point is always
                // flagged true.
                Vector2 closePoint = Arc2d.ClosestPointToArc(Curve2ds[i] as Arc2d, point, out double distance);
                pIdx_Distance.Add(new Tuple<Vector2, double, int, bool>(closePoint, distance, i, true));
            }
        }
        return pIdx_Distance.OrderBy(x => x.Item2).ToList();
    }

    public override bool IntersectBox(Polygon2d testPoly)
    {
        // Returns true at the first line or arc that meets the test polygon; other segment types
        // are ignored.
        bool isIntersect = false;
        foreach (var curve in Curve2ds)
        {
            if (curve is Line2d)
            {
                isIntersect = Intersect2d.IsPolygonWithLine(testPoly.Points, (curve as Line2d).Start, (curve as Line2d).End);
                if (!isIntersect)
                {
                    continue;
                }
                else
                {
                    return isIntersect;
                }
            }
            else if (curve is Arc2d)
            {
                isIntersect = Intersect2d.IsPolygonWithArc(testPoly.Points, curve as Arc2d);
                if (isIntersect)
                {
                    return isIntersect;
                }
            }
        }
        return isIntersect;
    }

    public bool IncludedBox(Polygon2d testPoly)
    {
        Box2 box = ComputeBoundingBox();
        // A quick rejection by bounding boxes comes first. After that, the test polygon and the
        // four corners of this polyline's box are passed to Polygon2d.ContainPolygon, and its
        // answer is returned.
        if (!box.IntersectsBox(testPoly.BoundingBox))
        {
            return false;
        }
        else
        {
            Vector2[] pointVector2s = new[] { box.LeftTop, box.LeftBottom, box.RightBottom, box.RightTop };
            return Polygon2d.ContainPolygon(testPoly.Points, pointVector2s);
        }
    }

    public override List<Curve2d> BreakLineByPoints(List<Vector2> ps)
    {
        return Curve2d.BreakOutLoopByPoints(Curve2ds, ps);
    }

    /// <summary>
    /// Cuts the polyline where it crosses the box outline and keeps the pieces whose bounding boxes
    /// lie inside the box. SuturePLByCurves joins them back together, and the result replaces this
    /// polyline's own segments.
    /// </summary>
    public Polyline2d GetNewPLByInterBox(Box2 box)
    {
        var pp = Intersect2d.PolygonWithCurve(box.ToPolygon().Points, this);
        var curves = BreakLineByPoints(pp).Where(x => box.ContainsBox(x.ComputeBoundingBox())).ToList();
        this.Curve2ds = Curve2d.SuturePLByCurves(curves);
        return this;
    }
    public override (SnapPointType, Vector2) SnapPoint(Vector2 curPoint, List<Vector2> prePoints, double maxDistance, SnapPointType snapPointType, Polygon2d testPoly = null)
    {
        // Collects each segment's snap result keyed by point. A closed polyline may also offer the
        // centre of the box around its sampled points, if that centre is within maxDistance. The
        // candidate nearest curPoint wins, and the base implementation is used only when nothing
        // was collected.
        CustomDictionary<Vector2, SnapPointType> snapPoints = new CustomDictionary<Vector2, SnapPointType>();
        foreach (Curve2d curve2d in Curve2ds)
        {
            var pointType = curve2d.SnapPoint(curPoint, prePoints, maxDistance, snapPointType);
            snapPoints.Add(pointType.Item2, pointType.Item1);
        }
        //闭合多段线则取计算自身固有点和交互点
        if (SnapPointTypeExt.Has(snapPointType, SnapPointType.GeometricCenter) && IsClosed)
        {
            Box2 boundingBox = new Box2(null, null).SetFromPoints(GetPoints());
            if (boundingBox.Center.DistanceTo(curPoint) <= maxDistance)
                snapPoints.Add(boundingBox.Center, SnapPointType.GeometricCenter);
        }

        if (snapPoints.Count > 0)
        {
            var points = snapPoints.OrderBy(k => k.Key.DistanceTo(curPoint));
            return (points.First().Value, points.First().Key);
        }

        return base.SnapPoint(curPoint, prePoints, maxDistance, snapPointType);
    }

    /// <summary>
    /// Makes the arc's tangent at arcEndP point along direction, taking a dot product of about 1 as
    /// a match. If it does not match, the clockwise flag is flipped. The arc is then rebuilt
    /// through a circle from a point 5 units forward along direction, arcEndP and firstCurSp, and
    /// that rebuilt arc's flag is flipped once more if its tangent still disagrees.
    /// </summary>
    static Arc2d ChangeArcDirec(Arc2d arc, Vector2 arcEndP, Vector2 direction, Vector2 firstCurSp)
    {
        var tangentDir = Arc2d.ArcTangential1(arc, arcEndP, arc.IsClockwise).Clone();
        if (!MathEx.FloatEQ(tangentDir.Dot(direction), 1))
        {
            arc.IsClockwise = !arc.IsClockwise;
            var tt = Arc2d.ArcTangential1(arc, arcEndP, arc.IsClockwise).Clone();
            if (!MathEx.FloatEQ(tangentDir.Dot(direction), 1))
            {
                var tempDir = arcEndP + direction * 5d;
                var circ = Circle2d.GetCircleBylinePoint(tempDir, arcEndP, firstCurSp);
                arc = Arc2d.CreatePCE(arcEndP, circ.Item1, firstCurSp, false);

                if (!MathEx.FloatEQ(Arc2d.ArcTangential1(arc, arcEndP, arc.IsClockwise).Dot(direction), 1))
                {
                    arc.IsClockwise = !arc.IsClockwise;
                }
            }
        }
        return arc;
    }
}
