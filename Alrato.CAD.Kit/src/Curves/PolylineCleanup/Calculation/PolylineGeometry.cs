/*
 * Supplies the two-dimensional tests and distances used by the polyline checks. Orientation,
 * projection, point-on-segment and distance tests settle their sign either with a floating filter
 * or with exact arithmetic in the nested BinaryNumber, which holds each finite double as an
 * integer times a power of two so sums, differences and products never round. HasSelfIntersection
 * draws segment pairs from CandidateEdgePairs, a sweep over segment extents along the wider axis,
 * and tests each pair with Orientation and IsWithinSegment. Distance and SegmentDistance return
 * plain doubles and rescale their inputs so squaring does not overflow.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation
{
    /// <summary>短边方向角和相对拐折比例使用的机器浮点容差，非 CAD 制图公差。</summary>
    internal static class PolylineGeometry
    {
        private const double MachineEpsilon = 2.220446049250313e-16;
        /// <summary>
        /// Scales the error bound in Orientation and is also the margin taken off the angular
        /// tolerance in IsRedundantDirection.
        /// </summary>
        private const double PredicateErrorFactor = 16.0 * MachineEpsilon;

        internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Returns the sign of (b−a)×(c−a): +1 when c lies left of a→b, −1 when right, 0 when
        /// collinear; e.g. a=(0,0), b=(1,0), c=(0,1) gives 1·1−0·0=1.
        /// </summary>
        internal static int Orientation(PolylinePoint a, PolylinePoint b, PolylinePoint c)
        {
            // 带误差边界的快速浮点谓词只接受可靠符号；不确定时回退到精确二元浮点有理数。
            var crossProduct = (b.X - a.X) * (c.Y - a.Y);
            var productOfSwap = (b.Y - a.Y) * (c.X - a.X);
            var determinant = crossProduct - productOfSwap;
            var bound = PredicateErrorFactor * (Math.Abs(crossProduct) + Math.Abs(productOfSwap));
            // The float result is used only when it is finite, the bound is nonzero and
            // |determinant| exceeds it; overflow, NaN, underflow to a zero bound and near-zero
            // results all go to the exact Cross.
            if (IsFinite(determinant) && bound > 0 && Math.Abs(determinant) > bound) return Math.Sign(determinant);
            return Cross(a, b, c).Sign;
        }

        /// <summary>
        /// Exact sign of the dot product of (to−from) with (lineEnd−lineStart): positive means the
        /// same general direction, zero means perpendicular or a zero-length vector.
        /// </summary>
        internal static int ProjectionSign(PolylinePoint from, PolylinePoint to, PolylinePoint lineStart, PolylinePoint lineEnd)
            => (Delta(to.X, from.X) * Delta(lineEnd.X, lineStart.X) + Delta(to.Y, from.Y) * Delta(lineEnd.Y, lineStart.Y)).Sign;

        internal static bool IsWithinSegment(PolylinePoint p, PolylinePoint a, PolylinePoint b, double deviation)
        {
            // A zero-length segment reduces to a distance test against its single point.
            if (a.X == b.X && a.Y == b.Y) return IsWithinDistance(p, a, deviation);
            // p must project onto the closed span from a to b; both ends are inclusive.
            if (ProjectionSign(a, p, a, b) < 0 || ProjectionSign(b, p, a, b) > 0) return false;
            var cross = Cross(a, b, p);
            if (cross.Sign == 0) return true;
            // With no deviation allowed, only an exactly collinear p passes.
            if (deviation == 0) return false;

            var segmentX = Delta(b.X, a.X);
            var segmentY = Delta(b.Y, a.Y);
            var allowed = BinaryNumber.FromDouble(deviation);
            // Distance to the line is |cross|/|ab|, so comparing cross² with deviation²·|ab|²
            // avoids root and division; e.g. a=(0,0), b=(2,0), p=(1,0.5), deviation 0.5 gives
            // 1−0.25·4=0, which passes.
            return (cross * cross - allowed * allowed * (segmentX * segmentX + segmentY * segmentY)).Sign <= 0;
        }

        /// <summary>
        /// Decides whether p adds no real turn between the legs a→p and p→b, comparing the turn
        /// angle in radians with angularTolerance.
        /// </summary>
        internal static bool IsRedundantDirection(PolylinePoint a, PolylinePoint p, PolylinePoint b, double angularTolerance)
        {
            // The second leg must continue forward from the first; a reversal, a right angle or a
            // zero-length leg gives a dot product of zero or less and is rejected.
            if (ProjectionSign(a, p, p, b) <= 0) return false;
            if (Orientation(a, p, b) == 0) return true;
            if (angularTolerance == 0) return false;

            // 先做按比例缩放的浮点近似；不确定时用缩放后的精确二元浮点方向重算。
            var firstX = p.X - a.X; var firstY = p.Y - a.Y;
            var secondX = b.X - p.X; var secondY = b.Y - p.Y;
            var firstScale = Math.Max(Math.Abs(firstX), Math.Abs(firstY));
            var secondScale = Math.Max(Math.Abs(secondX), Math.Abs(secondY));
            // Leg differences that overflow to infinity are rejected here.
            if (!IsFinite(firstScale) || !IsFinite(secondScale) || firstScale == 0 || secondScale == 0) return false;
            firstX /= firstScale; firstY /= firstScale; secondX /= secondScale; secondY /= secondScale;

            // Dividing each leg by its largest component keeps the products finite and leaves the
            // angle unchanged; atan2 of |cross| and dot gives the unsigned turn from 0 to π.
            var angle = Math.Atan2(Math.Abs(firstX * secondY - firstY * secondX), firstX * secondX + firstY * secondY);
            // Strict comparison minus a margin rejects turns at or just under the tolerance; e.g.
            // legs (1,0) and (1,1) turn by π/4≈0.785, redundant only if the tolerance exceeds that
            // plus the margin.
            return angle < angularTolerance - PredicateErrorFactor;
        }

        internal static bool HasSelfIntersection(IReadOnlyList<PolylinePoint> points, bool closed, CancellationToken cancellationToken)
        {
            // A closed path also counts the edge from the last point back to the first.
            var segmentCount = closed ? points.Count : points.Count - 1;
            foreach (var (first, second) in CandidateEdgePairs(points, closed, cancellationToken))
            {
                // Pairs can arrive in either index order, hence the absolute difference.
                var indexDistance = Math.Abs(first - second);
                // Neighbouring segments share a vertex and are skipped; when closed, the first and
                // last segments are neighbours too, e.g. 4 closed points give segments 0–3 and the
                // pair (0,3) is skipped.
                if (indexDistance == 1 || (closed && indexDistance == segmentCount - 1)) continue;
                var a = points[first]; var b = points[(first + 1) % points.Count];
                var c = points[second]; var d = points[(second + 1) % points.Count];
                var o1 = Orientation(a, b, c); var o2 = Orientation(a, b, d); var o3 = Orientation(c, d, a); var o4 = Orientation(c, d, b);
                // Proper crossing: each segment's endpoints lie strictly on opposite sides of the
                // other.
                if (o1 * o2 < 0 && o3 * o4 < 0) return true;
                // Touching or collinear overlap: an endpoint lying exactly on a non-adjacent
                // segment counts as an intersection.
                if ((o1 == 0 && IsWithinSegment(c, a, b, 0)) || (o2 == 0 && IsWithinSegment(d, a, b, 0)) ||
                    (o3 == 0 && IsWithinSegment(a, c, d, 0)) || (o4 == 0 && IsWithinSegment(b, c, d, 0))) return true;
            }
            return false;
        }

        /// <summary>
        /// Lazily yields each pair of segments whose bounding boxes overlap, once per pair, with
        /// the earlier sorted segment first.
        /// </summary>
        internal static IEnumerable<(int First, int Second)> CandidateEdgePairs(IReadOnlyList<PolylinePoint> points, bool closed, CancellationToken cancellationToken)
        {
            var segmentCount = closed ? points.Count : points.Count - 1;
            var minimumX = double.PositiveInfinity; var minimumY = double.PositiveInfinity;
            var maximumX = double.NegativeInfinity; var maximumY = double.NegativeInfinity;
            foreach (var point in points)
            {
                minimumX = Math.Min(minimumX, point.X); minimumY = Math.Min(minimumY, point.Y);
                maximumX = Math.Max(maximumX, point.X); maximumY = Math.Max(maximumY, point.Y);
            }
            // Sweeping along the axis with the wider spread tends to separate segments best.
            var useX = maximumX - minimumX >= maximumY - minimumY;
            var ranges = new (int Index, double Minimum, double Maximum)[segmentCount];
            for (var i = 0; i < segmentCount; i++)
            {
                double firstCoordinate = useX ? points[i].X : points[i].Y;
                double secondCoordinate = useX ? points[(i + 1) % points.Count].X : points[(i + 1) % points.Count].Y;
                ranges[i] = (i, Math.Min(firstCoordinate, secondCoordinate), Math.Max(firstCoordinate, secondCoordinate));
            }
            // Segments are ordered by their start along the sweep axis.
            Array.Sort(ranges, (a, b) => a.Minimum.CompareTo(b.Minimum));
            for (var firstPosition = 0; firstPosition < segmentCount; firstPosition++)
            {
                // The iterator is lazy, so cancellation is checked while the caller enumerates.
                cancellationToken.ThrowIfCancellationRequested();
                var first = ranges[firstPosition].Index;
                var a = points[first]; var b = points[(first + 1) % points.Count];
                // Because starts are sorted, once a start exceeds the current segment's end no
                // later segment can overlap on this axis.
                for (var secondPosition = firstPosition + 1; secondPosition < segmentCount && ranges[secondPosition].Minimum <= ranges[firstPosition].Maximum; secondPosition++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var second = ranges[secondPosition].Index;
                    var c = points[second]; var d = points[(second + 1) % points.Count];
                    // Strict comparisons let boxes that only touch through to the exact tests.
                    if (Math.Max(a.X, b.X) < Math.Min(c.X, d.X) || Math.Max(c.X, d.X) < Math.Min(a.X, b.X) ||
                        Math.Max(a.Y, b.Y) < Math.Min(c.Y, d.Y) || Math.Max(c.Y, d.Y) < Math.Min(a.Y, b.Y)) continue;
                    yield return (first, second);
                }
            }
        }

        /// <summary>
        /// Exact, inclusive test of squared distance against the squared maximum.
        /// </summary>
        internal static bool IsWithinDistance(PolylinePoint a, PolylinePoint b, double maximum)
        {
            var x = Delta(a.X, b.X); var y = Delta(a.Y, b.Y); var allowed = BinaryNumber.FromDouble(maximum);
            return (x * x + y * y - allowed * allowed).Sign <= 0;
        }

        /// <summary>
        /// Fans triangles from points[0] and sums their exact cross products; counterclockwise
        /// order is positive, e.g. the unit square (0,0),(1,0),(1,1),(0,1) gives 1+1=2, and fewer
        /// than three points give Zero.
        /// </summary>
        internal static BinaryNumber TwiceSignedArea(IReadOnlyList<PolylinePoint> points)
        {
            var total = BinaryNumber.Zero;
            for (var index = 1; index < points.Count - 1; index++) total += Cross(points[0], points[index], points[index + 1]);
            return total;
        }

        internal static double Distance(PolylinePoint a, PolylinePoint b)
        {
            // 只用于报告展示；微尺度用相对缩放保留浮点精度，异常大值不溢出。
            var xDifference = Math.Abs(a.X - b.X); var yDifference = Math.Abs(a.Y - b.Y);
            var scale = Math.Max(xDifference, yDifference);
            // Hypotenuse scaled by the larger difference: for differences 3 and 4,
            // 4·√(0.5625+1)=5.
            return scale == 0 ? 0.0 : scale * Math.Sqrt(xDifference / scale * (xDifference / scale) + yDifference / scale * (yDifference / scale));
        }

        /// <summary>计算点与线段的最短距离，供拟合曲线偏差诊断使用。</summary>
        internal static double SegmentDistance(PolylinePoint p, PolylinePoint a, PolylinePoint b)
        {
            // The exact on-segment test returns 0 for points that lie on the segment.
            if (IsWithinSegment(p, a, b, 0)) return 0;
            var segmentX = b.X - a.X;
            var segmentY = b.Y - a.Y;
            var segmentScale = Math.Max(Math.Abs(segmentX), Math.Abs(segmentY));
            if (segmentScale == 0) return Distance(p, a);

            // 大坐标下缩放坐标系，避免直接平方造成溢出；微尺度下保留对象的局部分辨率。
            var scaledSegmentX = segmentX / segmentScale; var scaledSegmentY = segmentY / segmentScale;
            var scaledPointX = (p.X - a.X) / segmentScale; var scaledPointY = (p.Y - a.Y) / segmentScale;
            // Projection parameter along the scaled segment; its squared length lies between 1 and
            // 2, so the division stays well scaled.
            var projection = (scaledPointX * scaledSegmentX + scaledPointY * scaledSegmentY) / (scaledSegmentX * scaledSegmentX + scaledSegmentY * scaledSegmentY);
            // Clamping to [0,1] measures to the nearest endpoint when the projection falls
            // outside; e.g. a=(0,0), b=(4,0), p=(6,3) scales to (1.5,0.75), clamps 1.5 to 1 and
            // returns 4·√(0.25+0.5625)=√13.
            projection = Math.Max(0, Math.Min(1, projection));
            return segmentScale * Distance(new PolylinePoint(scaledPointX, scaledPointY), new PolylinePoint(projection * scaledSegmentX, projection * scaledSegmentY));
        }

        /// <summary>
        /// Exact difference of two doubles; throws for NaN or infinity through FromDouble.
        /// </summary>
        private static BinaryNumber Delta(double value, double origin)
            => BinaryNumber.FromDouble(value) - BinaryNumber.FromDouble(origin);
        private static BinaryNumber Cross(PolylinePoint a, PolylinePoint b, PolylinePoint c)
            => Delta(b.X, a.X) * Delta(c.Y, a.Y) - Delta(b.Y, a.Y) * Delta(c.X, a.X);

        // 所有二维谓词都只依赖三行二阶行列式；该类型对有限双精度做精确有理数浮点算术。
        internal readonly struct BinaryNumber
        {
            /// <summary>
            /// Field widths of the IEEE 754 double layout used to decompose and rebuild values.
            /// </summary>
            private const int FractionBits = 52;
            private const int PrecisionBits = 53;
            private const int ExponentBias = 1023;
            private const int BitsPerByte = 8;
            private const long ExponentMask = 0x7ff;
            private const long FractionMask = (1L << FractionBits) - 1;
            private const double FractionScale = 1L << FractionBits;

            /// <summary>
            /// The value is _numerator·2^_exponent; nothing is normalized, so one value can have
            /// several representations, and the callers here read only Sign.
            /// </summary>
            private readonly BigInteger _numerator;
            private readonly int _exponent;

            private BinaryNumber(BigInteger numerator, int exponent)
            {
                _numerator = numerator;
                _exponent = exponent;
            }

            internal static BinaryNumber Zero => new(BigInteger.Zero, 0);
            internal int Sign => _numerator.Sign;

            internal static BinaryNumber FromDouble(double value)
            {
                if (!IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
                var bits = BitConverter.DoubleToInt64Bits(value);
                var exponent = (int)((bits >> FractionBits) & ExponentMask);
                var fraction = bits & FractionMask;
                // Normal numbers get back their implicit leading bit; subnormals keep the raw
                // fraction with the fixed minimum exponent.
                if (exponent != 0) fraction |= 1L << FractionBits;
                var numerator = bits < 0 ? -new BigInteger(fraction) : new BigInteger(fraction);
                // E.g. 1.0 has biased exponent 1023 and fraction 0, giving numerator 2^52 and
                // exponent −52, which is exactly 1.
                var binaryExponent = exponent == 0 ? -(ExponentBias + FractionBits - 1) : exponent - ExponentBias - FractionBits;
                return new BinaryNumber(numerator, binaryExponent);
            }

            public static BinaryNumber operator +(BinaryNumber a, BinaryNumber b)
            {
                if (a.Sign == 0) return b;
                if (b.Sign == 0) return a;
                // Aligns both to the smaller exponent by shifting the other numerator left, so the
                // sum is exact and the numerator may grow.
                var exponent = Math.Min(a._exponent, b._exponent);
                return new BinaryNumber((a._numerator << (a._exponent - exponent)) + (b._numerator << (b._exponent - exponent)), exponent);
            }

            public static BinaryNumber operator -(BinaryNumber a, BinaryNumber b)
                => a + new BinaryNumber(-b._numerator, b._exponent);

            /// <summary>
            /// Exact product: numerators multiply and exponents add.
            /// </summary>
            public static BinaryNumber operator *(BinaryNumber a, BinaryNumber b)
                => new(a._numerator * b._numerator, a._exponent + b._exponent);

            internal double ToDouble()
            {
                if (Sign == 0) return 0;
                var magnitude = BigInteger.Abs(_numerator);
                var byteLength = magnitude.ToByteArray().Length;
                // Keeps roughly the top 53 bits of the magnitude and moves the dropped bits into
                // the exponent; the dropped bits are truncated.
                var shift = Math.Max(0, byteLength * BitsPerByte - PrecisionBits);
                var fraction = (double)(magnitude >> shift) / FractionScale;
                var exponent = _exponent + shift + FractionBits;
                // An exponent of 1024 is split as 2·2^1023 because Math.Pow(2, 1024) alone would
                // be infinity.
                return exponent == ExponentBias + 1
                    ? Sign * (fraction * 2.0) * Math.Pow(2, ExponentBias)
                    : Sign * fraction * Math.Pow(2, exponent);
            }
        }
    }
}
