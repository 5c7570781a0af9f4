/*
 * Builds finite hatch geometry. HatchPatternLine describes one line family of a pattern: an angle,
 * a base point, a row offset and a dash list. MakePatterns turns the families into Line2d dashes
 * by laying out rows along x and then rotating them. HatchSweepLine finds where a horizontal line
 * crosses the boundary curves and pairs the crossings as (0,1), (2,3). EvaluateDashes cuts those
 * spans into dash start and end points, and EvaluateSolidHatchByEng stores crossings taken just
 * above and below each sampled vertex height as TrapezoidEdge items in a SweepLineSet.
 * SweepLineSet.EvaluatePolygons then joins neighbouring edges into quadrilaterals, while
 * HatchSimpleSegment and UniqueQueueY supply slope-based segment tests and height sets with
 * tolerance.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Security.Policy;
using AlbeDor.MathLib.Hatch;

namespace AlbeDor.MathLib.Hatch
{
    public partial class HatchPatternData
    {
        /// <summary>
        /// Returns PatternName, so a pattern shows by its name wherever it is turned into text,
        /// such as in a list.
        /// </summary>
        public override string ToString()
        {
            return PatternName;
        }

        public enum hatchReadType
        {
            predefined,
            customed,
            Pat
        }
    }

    /// <summary>
    /// One line family of a hatch pattern: rows of dashes at LineAngle through the base point, each
    /// next row shifted by the pattern offset. In Dashes a non-negative entry is a drawn length,
    /// with zero meaning a dot of PointSize, and a negative entry is a gap of its absolute length;
    /// an empty list gives solid lines.
    /// </summary>
    public class HatchPatternLine
    {
        public double LineAngle;
        public double BasePoint_X;
        public double BasePoint_Y;
        public double PatternOffset_X;
        public double PatternOffset_Y;
        public List<double> Dashes = new List<double>();
        /// <summary>
        /// Length used for a zero-length dash, both when drawing and when measuring the period.
        /// Being a float literal, it holds the float nearest 0.1 widened to double rather than
        /// exactly 0.1.
        /// </summary>
        public const double PointSize = 0.1f;

        public HatchPatternLine()
        {

        }

        /// <summary>
        /// Dashes are copied into a new list, so later changes to the caller's list do not reach
        /// this line.
        /// </summary>
        public HatchPatternLine(double lineAngle, double basePointx, double basePointy, double patternOffsetx, double patternOffsety, List<double> dashes)
        {
            this.LineAngle = lineAngle;
            this.BasePoint_X = basePointx;
            this.BasePoint_Y = basePointy;
            this.PatternOffset_X = patternOffsetx;
            this.PatternOffset_Y = patternOffsety;
            this.Dashes = new List<double>(dashes);
        }

        /// <summary>
        /// Copy constructor that also builds its own dash list, so scaling the copy leaves src as
        /// it was.
        /// </summary>
        public HatchPatternLine(HatchPatternLine src)
        {
            this.LineAngle = src.LineAngle;
            this.BasePoint_X = src.BasePoint_X;
            this.BasePoint_Y = src.BasePoint_Y;
            this.PatternOffset_X = src.PatternOffset_X;
            this.PatternOffset_Y = src.PatternOffset_Y;
            this.Dashes = new List<double>(src.Dashes);
        }

        /// <summary>
        /// Multiplies the base point, the offset and each dash by scale in place; the angle is not
        /// touched by scaling. Example: scale 2 turns dashes [0.5, -0.25] into [1, -0.5], keeping
        /// the sign that marks a gap.
        /// </summary>
        public static void ScalePatternLine(ref double BasePoint_X, ref double BasePoint_Y, ref  double PatternOffset_X, ref double patternOffsety, ref List<double> dashs, double scale)
        {
            BasePoint_X = BasePoint_X * scale;
            BasePoint_Y = BasePoint_Y * scale;
            PatternOffset_X = PatternOffset_X * scale;
            patternOffsety = patternOffsety * scale;
            // dash
            for (int i = 0; i < dashs.Count; i++)
            {
                dashs[i] *= scale;
            }
        }
        /// <summary>
        /// Passes the X and Y fields of both vectors by reference, so origin and offset are scaled
        /// in place like the dash list.
        /// </summary>
        public static void ScalePatternLine(ref Vector2 origin, ref Vector2 offset, ref List<double> dashs, double scale)
        {
            ScalePatternLine(ref origin.X, ref origin.Y, ref offset.X, ref offset.Y, ref dashs, scale);
        }
        /// <summary>
        /// Scales a copy made with the copy constructor and returns it; line itself is unchanged.
        /// </summary>
        public static HatchPatternLine ScalePatternLine(HatchPatternLine line, double scale)
        {
            HatchPatternLine result = new HatchPatternLine(line);
            ScalePatternLine(ref  result.BasePoint_X, ref result.BasePoint_Y, ref result.PatternOffset_X, ref result.PatternOffset_Y, ref result.Dashes, scale);
            return result;
        }
        /// <summary>
        /// Period of one dash cycle: the sum of absolute dash lengths, with a zero dash counted as
        /// PointSize. Example: [0.5, -0.25, 0] gives 0.5 + 0.25 + 0.1 = 0.85. When the total is 0,
        /// as for an empty list, infiline is returned instead; MakePatterns passes 10.
        /// </summary>
        public static double PatternLineLength(List<double> dashes, double infiline = 10.0f)
        {
            double length = 0.0f;
            if (dashes.Count > 0)
            {
                for (int i = 0; i < dashes.Count; ++i)
                {
                    double dl = dashes[i];
                    double len;
                    if (dl >= 0)
                    {
                        len = dl;
                        if (len == 0.0f)
                            len = HatchPatternLine.PointSize;
                    }
                    else
                        len = -dl;
                    length += len;
                }
            }

            if (length == 0.0f)
                length = infiline;
            return length;
        }
        public double PatternLineLength(double infilength = 10.0f) { return PatternLineLength(this.Dashes, infilength); }
        /// <summary>
        /// Lays one cycle of the dash list along x from startpoint, adding a Line2d for each
        /// non-negative dash and stepping over gaps, and returns where the cycle ends; y never
        /// changes. Forward walks the list in order toward +x; backward walks it in reverse toward
        /// -x. Example: start (0,0) with dashes [0.5, -0.25]: forward adds 0→0.5 and returns
        /// (0.75,0); backward passes the gap first, adds -0.25→-0.75 and returns (-0.75,0).
        /// </summary>
        public static Vector2 MakeUnroatedRepeat(Vector2 startpoint, double linelength, bool forward, List<double> dashes, ref List<Line2d> rst)
        {
            Vector2 end = new Vector2(startpoint.X, startpoint.Y);
            if (dashes.Count > 0)
            {
                if (forward)
                {
                    for (int i = 0; i < dashes.Count; ++i)
                    {
                        double dl = dashes[i];
                        double len;
                        if (dl >= 0)
                        {
                            len = dl;
                            if (len == 0.0f)
                                len = HatchPatternLine.PointSize;
                            rst.Add(new Line2d(new Vector2(end.X, end.Y), new Vector2(end.X + len, end.Y)));
                        }
                        else
                            len = -dl;
                        end.X += len;
                    }
                }
                else
                {
                    for (int i = dashes.Count - 1; i >= 0; --i)
                    {
                        double dl = dashes[i];
                        double len;
                        if (dl >= 0)
                        {
                            len = dl;
                            if (len == 0.0f)
                                len = HatchPatternLine.PointSize;
                            rst.Add(new Line2d(new Vector2(end.X, end.Y), new Vector2(end.X - len, end.Y)));
                        }
                        else
                            len = -dl;
                        end.X -= len;
                    }
                }
            }
            else
            {
                // With no dashes, one solid line of linelength is drawn in the chosen direction,
                // so a caller can cover a whole remaining stretch in a single call.
                double dirc = (forward) ? 1.0f : -1.0f;
                Vector2 one = new Vector2(end.X + dirc * linelength, end.Y);
                rst.Add(new Line2d(new Vector2(end.X, end.Y), one));
                end = one;
            }

            return end;
        }
        /// <summary>
        /// Fills the stretch from start to end with dash cycles that pass through x = offset, after
        /// shifting offset by whole stretch lengths so that it lies in the stretch. Cycles are laid
        /// forward from the offset until one ends at or past end.X, then backward until one ends at
        /// or before start.X. They are not clipped, so the last cycle on each side may reach past
        /// the stretch ends.
        /// </summary>
        public static void MakeUnroatedPatternLine(Vector2 start, Vector2 end, double offset, List<double> dashes, ref List<Line2d> rst)
        {
            double length = Vector2.Distance(start, end);
            // Example: start.X = 0, end.X = 10 and offset 23 drop by 10 twice to 3, while offset
            // -4 rises once to 6. The step is the start-to-end distance, which equals end.X -
            // start.X when both points share y.
            while (offset > end.X)
                offset -= length;
            while (offset < start.X)
                offset += length;
            Vector2 endpoint = new Vector2(offset, end.Y);
            // Only matters when dashes is empty: the single forward line then runs exactly from
            // the offset point to end, and linelength2 below does the same backward to start.
            double linelength = Vector2.Distance(endpoint, end);
            Vector2 nextpoint;
            while (true)
            {
                // Each call appends to rst; the loop keeps the returned end, so the next cycle
                // begins exactly where the previous one stopped.
                nextpoint = MakeUnroatedRepeat(endpoint, linelength, true, dashes, ref rst);
                if (nextpoint.X >= end.X) break;
                endpoint = nextpoint;
            }
            // The backward pass starts again from the offset point, at start's height, so both
            // passes share one phase and meet without a seam.
            Vector2 ss2 = new Vector2(offset, start.Y);
            double linelength2 = Vector2.Distance(start, ss2);
            while (true)
            {
                Vector2 nextpt2 = MakeUnroatedRepeat(ss2, linelength2, false, dashes, ref rst);
                if (nextpt2.X <= start.X) break;
                ss2 = nextpt2;
            }
        }

        /// <summary>
        /// Turns each line definition into Line2d dashes covering at least radius on every side of
        /// its row origin, measured in the family's own unrotated frame. For each definition it
        /// scales a copy and lays out a base row through axispoint plus the base point. It then
        /// adds numbatchesy rows upward and as many downward, each stepped by the pattern offset.
        /// Finally every segment is rotated about the row origin by LineAngle and then about
        /// axispoint by globalangle. The segments of all definitions are appended in order to one
        /// list.
        /// </summary>
        public static List<Line2d> MakePatterns(List<HatchPatternLine> LineDefinitions, Vector2 axispoint, double globalangle, double radius, double scale = 1.0f)
        {
            List<Line2d> pattList = new List<Line2d>();
            foreach (var line in LineDefinitions)
            {
                var newline = line.MakeScaleCopy(scale);
                List<Line2d> linelist = new List<Line2d>();
                double length = newline.PatternLineLength(10.0f);
                double pofy = System.Math.Abs(newline.PatternOffset_Y);
                // Whole periods needed to reach radius each way along a row, and whole rows needed
                // to reach it above and below. Example: radius 5 and period 0.75 give ceil(6.67) =
                // 7 periods, so a row spans 5.25 each way; a row spacing of 1 gives 5 rows above
                // and 5 below the base row, 11 in all.
                int numbatches = (int)System.Math.Ceiling(radius / length);
                int numbatchesy = (int)System.Math.Ceiling(radius / pofy);
                // World position of this family's row origin, which is also the pivot for the
                // LineAngle rotation below.
                Vector2 four = new Vector2(axispoint.X + newline.BasePoint_X, axispoint.Y + newline.BasePoint_Y);
                double xOffsetStart = four.X - numbatches * length;
                double xOffsetEnd = four.X + numbatches * length;
                double offsetx = xOffsetStart;
                Vector2 start = new Vector2(xOffsetStart, four.Y);
                Vector2 end = new Vector2(xOffsetEnd, four.Y);
                // Passing xOffsetStart as the offset anchors the base row's phase at its left end,
                // which lies a whole number of periods from the origin, so a cycle also starts at
                // the origin.
                MakeUnroatedPatternLine(start, end, offsetx, newline.Dashes, ref linelist);
                // moving up
                double offx = xOffsetStart + newline.PatternOffset_X;
                double offy = four.Y + newline.PatternOffset_Y;

                for (int i = 0; i < numbatchesy; i++)
                {
                    start = new Vector2(xOffsetStart, offy);
                    end = new Vector2(xOffsetEnd, offy);
                    MakeUnroatedPatternLine(start, end, offx, newline.Dashes, ref linelist);
                    offx += newline.PatternOffset_X;
                    offy += newline.PatternOffset_Y;
                }

                // moving down
                offx = xOffsetStart - newline.PatternOffset_X;
                offy = four.Y - newline.PatternOffset_Y;
                for (int i = 0; i < numbatchesy; i++)
                {
                    start = new Vector2(xOffsetStart, offy);
                    end = new Vector2(xOffsetEnd, offy);
                    MakeUnroatedPatternLine(start, end, offx, newline.Dashes, ref linelist);

                    offx -= newline.PatternOffset_X;
                    offy -= newline.PatternOffset_Y;
                }

                // Rows are built unrotated along x. Rotating about four applies the family angle,
                // then the global rotation, when not zero, turns the whole pattern about
                // axispoint; Rotate is called on each segment in the list.
                foreach (Line2d lline in linelist)
                {
                    lline.Rotate(four, newline.LineAngle);
                    if (globalangle != 0.0f)
                        lline.Rotate(axispoint, globalangle);
                }
                pattList.AddRange(linelist);
            }

            return pattList;
        }

        /// <summary>
        /// Instance form of the static ScalePatternLine: returns a scaled copy and leaves this line
        /// unchanged.
        /// </summary>
        public HatchPatternLine MakeScaleCopy(double scale)
        {
            return HatchPatternLine.ScalePatternLine(this, scale);
        }
    }

    /// <summary>
    /// Straight segment with a cached slope r, used for slope and intercept colinearity, clamped
    /// ordinate lookup and intersection tests with tolerance; stroke_index is only stored.
    /// </summary>
    class HatchSimpleSegment
    {
        public Vector2 p1 = new Vector2();
        public Vector2 p2 = new Vector2();
        /// <summary>
        /// Slope dy/dx; a vertical segment gets 1e25 instead of an infinite quotient, so
        /// comparisons and intercepts stay finite.
        /// </summary>
        public double r;
        public int stroke_index;

        public HatchSimpleSegment()
        {
            r = 0.0f;
        }

        public HatchSimpleSegment(double _x1, double _y1, double _x2, double _y2)
        {
            p1.X = _x1;
            p1.Y = _y1;

            p2.X = _x2;
            p2.Y = _y2;

            // Uses exact equality, so only truly vertical segments get 1e25; near-vertical ones
            // get a large computed quotient.
            if (_x2 == _x1)
            {
                r = 1e25;
                return;
            }

            r = (_y2 - _y1) / (_x2 - _x1);
        }

        public void set(double _x1, double _y1, double _x2, double _y2)
        {
            p1.X = _x1;
            p1.Y = _y1;

            p2.X = _x2;
            p2.Y = _y2;

            if (_x2 == _x1)
            {
                r = 1e25;
                return;
            }

            r = (_y2 - _y1) / (_x2 - _x1);
        }

        /// <summary>
        /// Swaps the endpoints when needed so p1 is the left one (p1.X &lt;= p2.X), which
        /// getOrdinate relies on; the slope is the same either way.
        /// </summary>
        public void setCorrect(double _x1, double _y1, double _x2, double _y2)
        {
            if (_x1 > _x2)
            {
                double temp = _x1;
                _x1 = _x2;
                _x2 = temp;

                temp = _y1;
                _y1 = _y2;
                _y2 = temp;
            }

            set(_x1, _y1, _x2, _y2);
        }

        /// <summary>
        /// Colinear when the slopes and the y-intercepts b = y - x·r each differ by no more than
        /// the vector tolerance. Example: (0,1)-(2,3) and (5,6)-(6,7) both have r = 1 and b = 1, so
        /// they count as colinear although they do not overlap.
        /// </summary>
        public bool isColinear(HatchSimpleSegment s, CommonTol tol)
        {
            double tolerance = tol.equalVector();

            if (System.Math.Abs(r - s.r) > tolerance)
                return false;

            double b = p1.Y - p1.X * r;
            double b2 = s.p1.Y - s.p1.X * s.r;

            if (System.Math.Abs(b - b2) > tolerance)
                return false;

            return true;
        }

        /// <summary>
        /// Height of the segment's line at x, clamped to the endpoint heights outside [p1.X, p2.X];
        /// p1 is expected to be the left end. Example: for (0,0)-(4,2), x = 2 gives 1, x = 9 gives
        /// 2 and x = -3 gives 0.
        /// </summary>
        public double getOrdinate(double x)
        {
            if (x > p2.X)
                return p2.Y;

            if (x < p1.X)
                return p1.Y;

            return p1.Y + (x - p1.X) * r;
        }

        /// <summary>
        /// True when b lies between a and c in either order, as judged by CommonTol.LessDouble with
        /// the point tolerance, or when all three are equal within it. The intersection tests apply
        /// it per axis to a computed point.
        /// </summary>
        public bool between(double a, double b, double c, CommonTol tol)
        {
            if (
                CommonTol.EqualDouble(a, c, tol.equalPoint())
                && CommonTol.EqualDouble(a, b, tol.equalPoint())
                )
                return true;

            if (CommonTol.LessDouble(a, b, tol.equalPoint()))
            {
                if (CommonTol.LessDouble(b, c, tol.equalPoint()))
                    return true;
            }

            if (CommonTol.LessDouble(b, a, tol.equalPoint()))
            {
                if (CommonTol.LessDouble(c, b, tol.equalPoint()))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Solves p1 + t·v1 = s.p1 + u·v2 for t using the 2D cross product det, then checks the
        /// point against both segments' x and y ranges. Example: (0,0)-(2,0) and (1,-1)-(1,1) give
        /// v1 = (2,0), v2 = (0,2) and det = -4; t = (0·(-1) - 1·2) / -4 = 0.5, so intPnt = (1,0),
        /// which lies in both.
        /// </summary>
        public bool intersects(HatchSimpleSegment s, ref Vector2 intPnt, CommonTol tol)
        {
            Vector2 v1 = p2 - p1;
            Vector2 v2 = s.p2 - s.p1;

            double det = v2.X * v1.Y - v1.X * v2.Y;

            if (det == 0)
                return false;

            // det² / (|v1|²·|v2|²) is the squared sine of the angle between the segments, so
            // nearly parallel pairs are rejected here and not only exactly parallel ones.
            if (CommonTol.isZero((det * det) / (v2.X * v2.X + v2.Y * v2.Y) / (v1.X * v1.X + v1.Y * v1.Y), tol.equalVector() * tol.equalVector()))
                return false;

            double t = (v2.X * (s.p1.Y - p1.Y) - (s.p1.X - p1.X) * v2.Y) / det;

            // intPnt is written before the range checks, so it holds the crossing of the two lines
            // even when false is returned.
            intPnt.X = p1.X + v1.X * t;
            intPnt.Y = p1.Y + v1.Y * t;

            if (between(p1.X, intPnt.X, p2.X, tol) && between(p1.Y, intPnt.Y, p2.Y, tol)
                && between(s.p1.X, intPnt.X, s.p2.X, tol) && between(s.p1.Y, intPnt.Y, s.p2.Y, tol))
                return true;

            return false;
        }

        /// <summary>
        /// Same crossing computation as intersects, but a point is accepted when it lies in s's y
        /// range and in this segment's x range only.
        /// </summary>
        public bool intersectsCallFromStroke(HatchSimpleSegment s, ref Vector2 intPnt, CommonTol tol)
        {
            Vector2 v1 = p2 - p1;
            Vector2 v2 = s.p2 - s.p1;

            double det = v2.X * v1.Y - v1.X * v2.Y;

            if (det == 0)
                return false;

            if (CommonTol.isZero((det * det) / (v2.X * v2.X + v2.Y * v2.Y) / (v1.X * v1.X + v1.Y * v1.Y), tol.equalVector() * tol.equalVector()))
                return false;

            double t = (v2.X * (s.p1.Y - p1.Y) - (s.p1.X - p1.X) * v2.Y) / det;

            intPnt.X = p1.X + v1.X * t;
            intPnt.Y = p1.Y + v1.Y * t;

            if (between(s.p1.Y, intPnt.Y, s.p2.Y, tol) && between(p1.X, intPnt.X, p2.X, tol))
                return true;

            return false;
        }

        /// <summary>
        /// Counterpart of intersectsCallFromStroke: checks s's x range and this segment's y range
        /// instead.
        /// </summary>
        public bool intersectsCallFromBoundarySeg(HatchSimpleSegment s, ref Vector2 intPnt, CommonTol tol)
        {
            Vector2 v1 = p2 - p1;
            Vector2 v2 = s.p2 - s.p1;

            double det = v2.X * v1.Y - v1.X * v2.Y;

            if (det == 0)
                return false;

            if (CommonTol.isZero((det * det) / (v2.X * v2.X + v2.Y * v2.Y) / (v1.X * v1.X + v1.Y * v1.Y), tol.equalVector() * tol.equalVector()))
                return false;

            double t = (v2.X * (s.p1.Y - p1.Y) - (s.p1.X - p1.X) * v2.Y) / det;

            intPnt.X = p1.X + v1.X * t;
            intPnt.Y = p1.Y + v1.Y * t;

            if (between(s.p1.X, intPnt.X, s.p2.X, tol) && between(p1.Y, intPnt.Y, p2.Y, tol))
                return true;

            return false;
        }
    }// end of class HatchSimpleSegment

    /// <summary>
    /// Sorted set of heights in which values equal within the tolerance compare as the same, so a
    /// near-duplicate is not added. The comparer returns -1 when lhs is the greater, so iteration
    /// runs from the highest to the lowest value.
    /// </summary>
    class UniqueQueueY : SortedSet<double>
    {
        internal class UniqueQueueYComparer : IComparer<double>
        {
            double tolerance = 1e-6;
            public UniqueQueueYComparer(double tol)
            {
                tolerance = tol;
            }
            public int Compare(double lhs, double rhs)
            {
                if (CommonTol.EqualDouble(lhs, rhs, tolerance))
                    return (0);
                if (CommonTol.LessDouble(rhs, lhs, tolerance))
                    return (-1);
                if (CommonTol.LessDouble(lhs, rhs, tolerance))
                    return (+1);

                return (0);
            }
        }

        public UniqueQueueY(double tolerance) : base(new UniqueQueueYComparer(tolerance)) { }
    }


    /// <summary>
    /// Crossing x values of a horizontal line at height y. XList holds that line's crossings. Once
    /// CombineEdge sets isCombined, AnotherXList holds a second line's crossings and the Below
    /// accessors read it in place of XList. EvaluatePolygons reads an edge's top list when the edge
    /// is the lower side of a quadrilateral and its below list when it is the upper side.
    /// </summary>
    class TrapezoidEdge
    {
        public List<double> XList = new List<double>();
        public List<double> AnotherXList = new List<double>();
        public bool isCombined = false;
        public double y;

        public void AddBelow(double e)
        {
            AnotherXList.Add(e);
        }

        public void AddTop(double e)
        {
            XList.Add(e);
        }

        public double GetTop(int i)
        {
            return XList[i];
        }

        /// <summary>
        /// Without isCombined, top and below are the same list, so one line serves both
        /// neighbouring quadrilaterals.
        /// </summary>
        public double GetBelow(int i)
        {
            if (isCombined)
            {
                return AnotherXList[i];
            }
            return XList[i];
        }

        public int CountTop()
        {
            return XList.Count;
        }

        public int CountBelow()
        {
            if (isCombined)
            {
                return AnotherXList.Count;
            }
            return XList.Count;
        }
    }

    /// <summary>
    /// Trapezoid edges in ascending y. The comparer uses exact equality, so an edge at a height
    /// already present is not added and Add returns false.
    /// </summary>
    class SweepLineSet : SortedSet<TrapezoidEdge>
    {
        internal class SweepLineSetComparer : IComparer<TrapezoidEdge>
        {
            double tolerance = 1e-6;
            public SweepLineSetComparer(double tol)
            {
                tolerance = tol;
            }
            public int Compare(TrapezoidEdge lhs, TrapezoidEdge rhs)
            {
                if (lhs == null || rhs == null)
                    throw new NullReferenceException();

                if (lhs.y == rhs.y)
                    return (0);
                if (lhs.y > rhs.y)
                    return (1);
                if (lhs.y < rhs.y)
                    return (-1);

                return (0);
            }
        }

        public SweepLineSet(double tol = 1e-6)
            : base(new SweepLineSetComparer(tol))
        { }

        /// <summary>
        /// Builds one quadrilateral per crossing pair between each edge and the next one up: the
        /// upper edge gives its below list and the lower edge its top list, with pair j being
        /// entries 2j and 2j+1. The number of pairs comes from the upper edge. Example: a lower
        /// edge at y = 0 with top [1, 4] and an upper edge at y = 2 with below [1.5, 3.5] give
        /// (1.5,2), (3.5,2), (4,0), (1,0). An edge that has no crossings on the facing side adds
        /// nothing and still becomes the next lower edge.
        /// </summary>
        public void EvaluatePolygons(ref List<List<Vector2>> polygons)
        {
            polygons.Clear();
            if (this.Count < 2)
                return;

            var firstEdge = this.ElementAt(0);
            for (int i = 1; i < this.Count; ++i)
            {
                var lastEdge = this.ElementAt(i);
                var count = lastEdge.CountBelow() / 2;
                if (lastEdge.CountBelow() == 0 || firstEdge.CountTop() == 0)
                {
                    firstEdge = lastEdge;
                    continue;
                }
                for (int j = 0; j < count; ++j)
                {
                    var ss = new List<Vector2>();
                    ss.Add(new Vector2(lastEdge.GetBelow(j * 2), lastEdge.y));
                    ss.Add(new Vector2(lastEdge.GetBelow(j * 2 + 1), lastEdge.y));
                    ss.Add(new Vector2(firstEdge.GetTop(j * 2 + 1), firstEdge.y));
                    ss.Add(new Vector2(firstEdge.GetTop(j * 2), firstEdge.y));
                    polygons.Add(ss);

                }
                firstEdge = lastEdge;
            }
        }
    }




    /// <summary>
    /// Horizontal line at the start point's height that records where it crosses boundary curves
    /// and turns the crossings into dash end points or trapezoid edges. Each CalIntersectionWithExt
    /// call replaces m_IntPoints; EvaluateDashes reads the list and moves m_StartPoint.x.
    /// </summary>
    class HatchSweepLine
    {
        private RegionLine m_Line = new RegionLine();
        private RegionPoint2D m_StartPoint = new RegionPoint2D();
        public List<RegionPoint2D> m_IntPoints = new List<RegionPoint2D>();

        // profiler
        // time check
        public static DebugTimer sw_step1 = new DebugTimer("EvaluateDashes step1");
        public static DebugTimer sw_step2 = new DebugTimer("EvaluateDashes step2");
        public static DebugTimer sw_step3 = new DebugTimer("EvaluateDashes step3");
        public static DebugTimer sw_stepTotal = new DebugTimer("EvaluateDashes Total");

        public static DebugTimer int_step1 = new DebugTimer("CalIntersection step1");
        public static DebugTimer int_step2 = new DebugTimer("CalIntersection step2");
        public static DebugTimer int_step3 = new DebugTimer("CalIntersection step3");
        public static DebugTimer int_stepTotal = new DebugTimer("CalIntersection Total");

        public HatchSweepLine(RegionPoint2D startPoint)
        {
            m_Line = new RegionLine(startPoint, RegionVector2D.kXAxis());
            m_StartPoint = new RegionPoint2D(startPoint);
        }
        /// <summary>
        /// Line at half the height between two lines, keeping lhs's x; EvaluateEdge uses it to
        /// split a band.
        /// </summary>
        private static HatchSweepLine Midline(HatchSweepLine lhs, HatchSweepLine rhs)
        {
            return new HatchSweepLine(new RegionPoint2D(lhs.m_StartPoint.x, (lhs.m_StartPoint.y + rhs.m_StartPoint.y) / 2));
        }

        /// <summary>
        /// Edge at this line's height whose top list is the current crossings in m_IntPoints order;
        /// it is not combined, so it reads the same list above and below.
        /// </summary>
        public TrapezoidEdge ConvertToEdge()
        {
            TrapezoidEdge rst = new TrapezoidEdge();
            rst.y = m_StartPoint.y;
            foreach (var p in m_IntPoints)
            {
                rst.AddTop(p.x);
            }
            return rst;
        }

        /// <summary>
        /// Edge at this line's height with this line's crossings as its top list and other's as its
        /// below list.
        /// </summary>
        public TrapezoidEdge CombineEdge(HatchSweepLine other)
        {
            TrapezoidEdge rst = ConvertToEdge();
            foreach (var p in other.m_IntPoints)
            {
                rst.AddBelow(p.x);
            }

            rst.isCombined = true;
            return rst;
        }

        /// <summary>
        /// Pairs the crossings as (0,1), (2,3), and so on, and for each pair appends the start and
        /// end of what is drawn between them at the line's height; an odd last crossing is left
        /// unpaired. Fewer than two crossings add nothing. Start and end points go to the two lists
        /// at matching indexes, after whatever they already hold.
        /// </summary>
        public void EvaluateDashes(List<double> dashes, double dashperiod, double pointsize, ref List<RegionPoint2D> evalStartPoint, ref List<RegionPoint2D> evalEndPoint)
        {
            if (m_IntPoints.Count < 2)
                return;

            sw_stepTotal.Start();

            // A non-positive period or an empty dash list means a solid line, so each crossing
            // pair becomes one full segment at the sweep-line height.
            if (dashperiod > 0 && dashes.Count > 0)
            {
                sw_step1.Start();
                // Moves m_StartPoint.x by whole periods to the phase position nearest at or left
                // of the first crossing, which keeps the phase while starting the walk near the
                // first span. Example with period 3 and first crossing 2: a start of 7 gives
                // startoffset 5 and moves left by ceil(5/3)·3 = 6 to 1; a start of -5 gives -7 and
                // moves right by floor(7/3)·3 = 6 to 1. The new value stays in m_StartPoint, and a
                // repeat call leaves it unchanged.
                double ofx = dashperiod;
                double startoffset = m_StartPoint.x - m_IntPoints.First().x;
                if (startoffset > 0)
                {
                    m_StartPoint.x -= System.Math.Ceiling(startoffset / ofx) * ofx;
                }
                else
                {
                    m_StartPoint.x += System.Math.Floor(-startoffset / ofx) * ofx;
                }

                sw_step1.Stop();

                sw_step2.Start();
                int itemcount = m_IntPoints.Count / 2;
                for (int i = 0; i < itemcount; ++i)
                {
                    int idx = i * 2;
                    double fromx = m_IntPoints.ElementAt(idx).x;
                    double tox = m_IntPoints.ElementAt(idx + 1).x;

                    EvaluateDashlines(dashes, fromx, tox, pointsize, ref evalStartPoint, ref evalEndPoint);
                }

                sw_step2.Stop();

            }
            else
            {
                sw_step3.Start();
                int itemcount = m_IntPoints.Count / 2;
                for (int i = 0; i < itemcount; ++i)
                {
                    int idx = i * 2;
                    double fromx = m_IntPoints.ElementAt(idx).x;
                    double tox = m_IntPoints.ElementAt(idx + 1).x;
                    double bry = m_StartPoint.y;
                    evalStartPoint.Add(new RegionPoint2D(fromx, bry));
                    evalEndPoint.Add(new RegionPoint2D(tox, bry));
                }
                sw_step3.Stop();
            }

            sw_stepTotal.Stop();
        }

        /// <summary>
        /// Walks dash cycles from the aligned m_StartPoint.x and appends each drawn dash clipped to
        /// [fromx, tox]; gaps only advance the offset. Every span restarts from the same start, so
        /// dashes stay in phase across all spans of the line. Example: start 0, dashes [1, -1] and
        /// span 0.5 to 2.5 emit 0.5–1 and 2–2.5.
        /// </summary>
        private void EvaluateDashlines(List<double> dashes, double fromx, double tox, double pointsize, ref List<RegionPoint2D> evalStartPoint, ref List<RegionPoint2D> evalEndPoint)
        {
            double Yofst = m_StartPoint.y;
            double offsetx = m_StartPoint.x;
            double start, end;
            start = end = 0f;
            bool bIn = false;
            double dlval = 0.0f;
            // Repeats the whole dash list until the running offset passes the right end. A dash
            // list that sums to zero never advances the offset, so this loop would not end (an
            // empty list does not get here: EvaluateDashes draws it solid).
            while (offsetx < tox)
            {
                foreach (double dl in dashes)
                {
                    bIn = true;
                    if (dl >= 0)
                    {
                        dlval = dl;
                        if (dlval == 0.0f)
                            dlval = pointsize;
                        start = offsetx;
                        end = offsetx + dlval;
                        // A dash lying wholly right of tox or wholly left of fromx is skipped; any
                        // other dash is kept and clipped to the span.
                        if ((start > tox) || (end < fromx))
                        {
                            bIn = false;
                        }
                        else
                        {
                            if ((start > fromx) && (end < tox))
                            {
                                bIn = true;
                            }
                            else
                            {
                                bIn = true;
                                if (start < fromx)
                                    start = fromx;
                                if (end > tox)
                                    end = tox;
                            }
                        }
                    }
                    else
                    {
                        bIn = false;
                        dlval = -dl;
                    }

                    if (bIn)
                    {
                        evalStartPoint.Add(new Vector2(start, Yofst));
                        evalEndPoint.Add(new Vector2(end, Yofst));
                    }
                    offsetx += dlval;
                }
            }
        }

        public static void EvaluateSolidHatchByEng(List<RegionCurve> boundaryloops, List<RegionExtents> extents, ref SweepLineSet rst)
        {
            CommonArray<RegionPoint2D> pts = new CommonArray<RegionPoint2D>();
            UniqueQueueY yPoints = new UniqueQueueY(1e-6);

            foreach (var boundary in boundaryloops)
            {
                pts.clear();
                if (boundary.isKindOf(RegionEntity.Type.kLinearEnt))
                {
                    boundary.getSamplePoints(2, ref pts);
                }
                else if (boundary.isKindOf(RegionEntity.Type.kPolyline))
                {
                    var polyline = boundary as RegionPolyline;
                    polyline.getSamplePoints(polyline.startParam(), polyline.endParam(), 1e-9, ref pts);
                }
                else
                {
                    boundary.getSamplePoints(10, ref pts);
                }

                for (int j = 0; j < pts.Count; j++)
                {
                    RegionPoint2D p = pts[j];
                    yPoints.Add(p.y);
                }
            }

            foreach (var ss in yPoints)
            {
                double topY, bottomY;
                // The 1e-6 shifts take the crossings on each side of the sampled height instead of
                // at it, so an edge's top list describes the band above that height and its below
                // list the band beneath it.
                topY = ss + 1e-6;
                bottomY = ss - 1e-6;
                // x = 0 only fixes a point on the line; only the height affects the crossings.
                HatchSweepLine top = new HatchSweepLine(new RegionPoint2D(0, topY));
                HatchSweepLine bottom = new HatchSweepLine(new RegionPoint2D(0, bottomY));
                top.CalIntersectionWithExt(boundaryloops, extents, CommonTol.GTol);
                bottom.CalIntersectionWithExt(boundaryloops, extents, CommonTol.GTol);
                TrapezoidEdge sw = top.CombineEdge(bottom);
                rst.Add(sw);
            }
        }

        /// <summary>
        /// Adds edges between top and bottom by bisection; both lines must already have their
        /// crossings. If neither line has crossings, both add empty edges; if their crossings match
        /// within conformtol, nothing is added. If the lines are closer than heightTol, one edge is
        /// added, combined when both have crossings. Otherwise the band is split at its midline,
        /// whose crossings are computed without extents, and each half is handled the same way.
        /// </summary>
        private static void EvaluateEdge(List<RegionCurve> boundaryloops, HatchSweepLine top, HatchSweepLine bottom, ref SweepLineSet rst, double conformtol, double heightTol, CommonTol intersecTol = null)
        {
            if (intersecTol == null)
                intersecTol = CommonTol.GTol;

            int i_top = top.IntersectionNum();
            int i_bottom = bottom.IntersectionNum();
            if (i_top == 0 && i_bottom == 0)
            {
                rst.Add(top.ConvertToEdge());
                rst.Add(bottom.ConvertToEdge());
                return;
            }

            if (top.IsConform(bottom, conformtol))
            {
                return;
            }

            if (top.IsTooClose(bottom, heightTol))
            {
                if (i_top != 0 && i_bottom != 0)
                {
                    rst.Add(top.CombineEdge(bottom));
                }
                else if (i_top != 0 && i_bottom == 0)
                {
                    rst.Add(top.ConvertToEdge());
                }
                else if (i_top == 0 && i_bottom != 0)
                {
                    rst.Add(bottom.ConvertToEdge());
                }
                return;
            }

            var mid = Midline(top, bottom);
            mid.CalIntersectionWithExt(boundaryloops, null, intersecTol);
            EvaluateEdge(boundaryloops, top, mid, ref rst, conformtol, heightTol, intersecTol);
            EvaluateEdge(boundaryloops, mid, bottom, ref rst, conformtol, heightTol, intersecTol);
        }

        /// <summary>
        /// Equal when both lines have the same number of crossings and each x, taken in list order,
        /// matches within tol.
        /// </summary>
        public bool IsConform(HatchSweepLine target, double tol)
        {
            if (target.m_IntPoints.Count != m_IntPoints.Count)
                return false;
            for (int i = 0; i < m_IntPoints.Count; ++i)
            {
                if (!CommonTol.EqualDouble(target.m_IntPoints[i].x, m_IntPoints[i].x, tol))
                {
                    return false;
                }
            }
            return true;
        }

        public bool IsHigher(HatchSweepLine target)
        {
            return m_StartPoint.y > target.m_StartPoint.y;
        }

        public bool IsLower(HatchSweepLine target)
        {
            return m_StartPoint.y < target.m_StartPoint.y;
        }

        /// <summary>
        /// True when the heights differ by less than tol; x is not compared.
        /// </summary>
        public bool IsTooClose(HatchSweepLine target, double tol)
        {
            return System.Math.Abs(m_StartPoint.y - target.m_StartPoint.y) < tol;
        }

        public int IntersectionNum()
        {
            return m_IntPoints.Count();
        }

        /// <summary>
        /// Runs the segment overload and reports whether any crossing was found; m_IntPoints is
        /// replaced along the way.
        /// </summary>
        public bool IntersectionsWithExt(List<RegionSegment> boundarys, List<RegionExtents> ext, CommonTol tol = null)
        {
            return CalIntersectionWithExt(boundarys, ext, tol) > 0 ? true : false;
        }

        /// <summary>
        /// Intersects the line with each boundary segment whose extents span its height and keeps
        /// only hits that isOutOfBound accepts for the segment. The line parameters go into a
        /// RegionDoubleSet built with the real tolerance and are turned back into points. Here exts
        /// is required and must be indexed like boundarys; a null segment throws
        /// InvalidOperationException.
        /// </summary>
        public int CalIntersectionWithExt(List<RegionSegment> boundarys, List<RegionExtents> exts, CommonTol tol = null)
        {
            if (tol == null)
                tol = CommonTol.GTol;

            m_IntPoints.Clear();

            var ds = new RegionDoubleSet(tol.equalReal());
            for (int i = 0; i < boundarys.Count; ++i)
            {
                var bd = boundarys[i];
                if (bd == null) throw new InvalidOperationException();
                var ex = exts[i];

                try
                {
                    // A boundary lying wholly above or below this height cannot be crossed, so the
                    // curve-curve intersection is skipped for it.
                    if (m_StartPoint.y > ex.maxPointRef().y || m_StartPoint.y < ex.minPointRef().y)
                    {
                        continue;
                    }
                    var rs = new RegionCurveCurveInt(bd.geometry(), m_Line, new RegionInterval(bd.start(), bd.end(), 1e-9), null, tol);
                    int npts = rs.numIntPoints();
                    if (npts != 0)
                    {
                        double tempStart = 0.0f;
                        double tempEnd = 0.0f;
                        for (int j = 0; j < npts; ++j)
                        {
                            // tempStart is the parameter on the boundary and tempEnd the parameter
                            // on the sweep line; only tempEnd is stored, as every crossing lies on
                            // this line.
                            rs.getIntParams(j, ref tempStart, ref tempEnd);

                            if (bd.isOutOfBound(ref tempStart, true))
                                continue;
                            ds.insert(tempEnd);
                        }
                    }
                }
                catch { throw; }
            }
            var rt = new CommonArray<double>();
            ds.getArray(ref rt);
            for (int i = 0; i < rt.size(); i++)
            {
                m_IntPoints.Add(m_Line.evalPoint(rt[i]));
            }

            return m_IntPoints.Count();
        }
        /// <summary>
        /// Curve overload of the check above: reports whether any crossing was found and replaces
        /// m_IntPoints.
        /// </summary>
        public bool IntersectionsWithExt(List<RegionCurve> boundarys, List<RegionExtents> ext, CommonTol tol = null)
        {
            return CalIntersectionWithExt(boundarys, ext, tol) > 0 ? true : false;
        }

        /// <summary>
        /// Like the segment overload but intersects whole curves, with no check of the boundary
        /// parameter. Extents are optional here: when exts is null, every boundary is intersected.
        /// </summary>
        public int CalIntersectionWithExt(List<RegionCurve> boundarys, List<RegionExtents> exts = null, CommonTol tol = null)
        {
            if (tol == null)
                tol = CommonTol.GTol;

            // profiling data object
            int_stepTotal.Start();

            this.m_IntPoints.Clear();
            RegionDoubleSet intersectionParams = new RegionDoubleSet(tol.equalReal());

            for (int i = 0; i < boundarys.Count; ++i)
            {
                var bd = boundarys[i];
                if (exts != null)
                {
                    var ex = exts[i];
                    if (m_StartPoint.y > ex.maxPointRef().y || m_StartPoint.y < ex.minPointRef().y)
                    {
                        continue;
                    }
                }

                try
                {

                    int_step1.Start();
                    var result = new RegionCurveCurveInt(bd, m_Line, tol);
                    int nPoints = result.numIntPoints();

                    int_step1.Stop();

                    if (nPoints != 0)
                    {
                        double tempStart = 0.0f;
                        double tempEnd = 0.0f;
                        for (int j = 0; j < nPoints; ++j)
                        {
                            int_step2.Start();

                            result.getIntParams(j, ref tempStart, ref tempEnd);
                            intersectionParams.insert(tempEnd);

                            int_step2.Stop();
                        }
                    }
                }
                catch { throw; }
            }

            int_step3.Start();

            // Points are added in the set's iteration order, which is the order ConvertToEdge and
            // IsConform later read them in.
            foreach (var sparam in intersectionParams)
            {
                this.m_IntPoints.Add(m_Line.evalPointOnHatchSweepline(sparam));

            }
            int_step3.Stop();

            int_stepTotal.Stop();

            return m_IntPoints.Count();
        }

    }//class HatchSweepLine

    /// <summary>
    /// Base for callbacks given an event point, the sweep line status, the current queue item and
    /// the queue map, all passed by reference.
    /// </summary>
    abstract class AltEventCatcher
    {
        public abstract void Fire(ref HatchDoublePair eventPoint, ref SweepLineStatus lineStatus, ref HatchQueueItem curEvent, ref HatchQueueMap qMap);
    }

    /// <summary>
    /// Fire ignores all its arguments and only clears m_bFirstEvent, so the flag is true until the
    /// first call and false after it.
    /// </summary>
    class SweepLineEventCatcher : AltEventCatcher
    {
        private bool m_bFirstEvent = true;

        public override void Fire(ref HatchDoublePair eventPoint, ref SweepLineStatus lineStatus, ref HatchQueueItem curEvent, ref HatchQueueMap qMap)
        {
            _ = m_bFirstEvent;

            m_bFirstEvent = false;
        }
    }// end of class SweepLineEventCatcher : AltEventCatcher

    /// <summary>
    /// Two segment indexes and the point where those segments cross; the default constructor sets
    /// both indexes to -1.
    /// </summary>
    class HatchSegmentIntersection
    {
        public int lowerSegment, higherSegment;
        public Vector2 intersection;

        public HatchSegmentIntersection()
        {
            lowerSegment = -1;
            higherSegment = -1;
            intersection = new Vector2();
        }

        /// <summary>
        /// Builds a new Vector2 from _intersection's coordinates, so later changes to the argument
        /// do not reach this object.
        /// </summary>
        public HatchSegmentIntersection(int _lowerSegment, int _higherSegment, Vector2 _intersection)
        {
            lowerSegment = _lowerSegment;
            higherSegment = _higherSegment;
            intersection = new Vector2(_intersection.X, _intersection.Y);
        }
    }// end of class HatchSegmentIntersection
}
