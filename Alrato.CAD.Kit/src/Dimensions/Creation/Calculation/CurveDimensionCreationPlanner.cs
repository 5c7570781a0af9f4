/*
 * Plans one radius, diameter or linear dimension for a picked curve. Line geometry is passed to
 * DimensionCreationPlanner.Build and is refused for radial kinds, while circles and arcs require
 * Radius or Diameter. For circles and arcs the placement point fixes a radial direction from the
 * center in the working frame. On an arc, a direction outside the swept range snaps to the nearer
 * endpoint and the plan is marked corrected. Failures return a zeroed plan with a reason.
 */
using System;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Calculation
{
    public static class CurveDimensionCreationPlanner
    {
        private const double FullTurn = Math.PI * 2;
        public static CurveDimensionCreationPlan Build(
            CurveCreationGeometry geometry, CurveDimensionCreationOptions options, double measurementFactor = 1.0d)
        {
            if (geometry is null) throw new ArgumentNullException(nameof(geometry));
            if (options is null) throw new ArgumentNullException(nameof(options));
            if (!Enum.IsDefined(typeof(CurveDimensionKind), options.Kind) ||
                !Enum.IsDefined(typeof(CurveCreationGeometryKind), geometry.Kind)) return Plan("未知的曲线或尺寸类型。");
            if (DimensionCreationPlanner.ValidateOptions(options.Common) is { } common) return Plan(common);
            if (!CreationPoint.Finite(measurementFactor) || measurementFactor <= 0) return Plan("测量因子必须为有限正数。");
            if (geometry.Kind == CurveCreationGeometryKind.Line)
            {
                // Do not emit a CAD DIMDIAMETER/DIMRADIUS for a linear distance, which would be semantically false.
                if (options.Kind is CurveDimensionKind.Radius or CurveDimensionKind.Diameter)
                    return Plan("直线段应选择线性标注，不能作为圆半径/直径。");
                // The line's two endpoints go through the linear planner, and the plan takes the
                // first item's geometric value and expected measurement.
                var linear = DimensionCreationPlanner.Build(new[] { geometry.First, geometry.Second }, options.Common, measurementFactor);
                return linear.CanApply
                    ? new CurveDimensionCreationPlan(options.Kind, linear.Items[0], null, null, null, linear.Items[0].GeometricValue, linear.Items[0].ExpectedNativeMeasurement, false)
                    : Plan(linear.Reason);
            }
            if (options.Kind is not (CurveDimensionKind.Radius or CurveDimensionKind.Diameter))
                return Plan("圆或圆弧应选择半径/直径；不以弦长代替弧长。");
            var tolerance = options.LengthTolerance;
            var frame = options.Frame;
            if (!geometry.Center.IsFinite || !CreationPoint.Finite(geometry.Radius) || geometry.Radius <= tolerance) return Plan("圆心或半径无效。");
            if (Math.Abs(frame.ToLocal(geometry.Center).Z) > tolerance) return Plan("圆心不在工作平面上。");
            if (options.Placement is not { } placedValue || !placedValue.IsFinite || Math.Abs(frame.ToLocal(placedValue).Z) > tolerance)
                return Plan("请在工作平面内指定有效放置点。");
            var placed = placedValue;
            var centerLocal = frame.ToLocal(geometry.Center);
            var placedLocal = frame.ToLocal(placed);
            var rawRadial = placedLocal - centerLocal;
            // This is the in-plane distance from the center, ignoring Z; it later sets how far the
            // extension point lies along the radial direction.
            var distanceUnits = Math.Sqrt(rawRadial.X * rawRadial.X + rawRadial.Y * rawRadial.Y);
            if (!CreationPoint.Finite(distanceUnits) || distanceUnits <= tolerance) return Plan("放置点不能与圆心重合。");
            var radial = new CreationVector(rawRadial.X / distanceUnits, rawRadial.Y / distanceUnits, 0);
            var corrected = false;
            if (geometry.Kind == CurveCreationGeometryKind.Arc)
            {
                // The signed sweep must be larger than the angular tolerance and at most one full
                // turn plus tolerance; its sign gives the direction.
                if (!geometry.First.IsFinite || !geometry.Second.IsFinite || !CreationPoint.Finite(geometry.SweepRadians) ||
                    Math.Abs(geometry.SweepRadians) <= options.AngularTolerance || Math.Abs(geometry.SweepRadians) > FullTurn + options.AngularTolerance)
                    return Plan("圆弧端点或扫角无效。");
                var firstLocal = frame.ToLocal(geometry.First);
                var secondLocal = frame.ToLocal(geometry.Second);
                // Both endpoints must be in plane and on the circle within tolerance. The radius
                // check measures distance in world coordinates.
                if (Math.Abs(firstLocal.Z) > tolerance || Math.Abs(secondLocal.Z) > tolerance ||
                    Math.Abs(geometry.First.DistanceTo(geometry.Center) - geometry.Radius) > tolerance ||
                    Math.Abs(geometry.Second.DistanceTo(geometry.Center) - geometry.Radius) > tolerance)
                    return Plan("圆弧端点、圆心、半径和工作平面不一致。");
                // The second endpoint is rebuilt from the first plus the signed sweep. For center
                // (0,0), radius 1, first (1,0) and sweep π/2, Second must lie near (0,1).
                var start = Math.Atan2(firstLocal.Y - centerLocal.Y, firstLocal.X - centerLocal.X);
                var end = start + geometry.SweepRadians;
                var endPoint = new CreationPoint(centerLocal.X + geometry.Radius * Math.Cos(end), centerLocal.Y + geometry.Radius * Math.Sin(end), centerLocal.Z);
                if (endPoint.DistanceTo(secondLocal) > tolerance) return Plan("圆弧端点与有向扫角不一致。");
                var target = Math.Atan2(radial.Y, radial.X);
                var sign = Math.Sign(geometry.SweepRadians);
                // Multiplying by the sign measures the angle from start to target in the sweep's
                // direction. For start 0, sweep −π/2 and target −π/4 this gives π/4, which is
                // inside the arc.
                if (PositiveAngle((target - start) * sign) > Math.Abs(geometry.SweepRadians) + options.AngularTolerance)
                {
                    // The nearer endpoint is chosen by world distance to the placement, and a tie
                    // goes to First.
                    var anchor = placed.DistanceTo(geometry.First) <= placed.DistanceTo(geometry.Second) ? firstLocal : secondLocal;
                    CreationVector correctedRaw = anchor - centerLocal;
                    var length = Math.Sqrt(correctedRaw.X * correctedRaw.X + correctedRaw.Y * correctedRaw.Y);
                    radial = new CreationVector(correctedRaw.X / length, correctedRaw.Y / length, 0);
                    corrected = true;
                }
            }
            // The offset point lies on the curve. For Diameter, the second point is the opposite
            // end of the diameter. The extension keeps the picked radial distance along the
            // direction, even when that direction was snapped.
            var offset = frame.ToWorld(centerLocal + radial * geometry.Radius);
            var second = options.Kind == CurveDimensionKind.Diameter ? frame.ToWorld(centerLocal + radial * -geometry.Radius) : (CreationPoint?)null;
            var extension = frame.ToWorld(centerLocal + radial * distanceUnits);
            // The native value is the radius, or twice it for Diameter, before scaling by the
            // measurement factor.
            var native = geometry.Radius * (options.Kind == CurveDimensionKind.Diameter ? 2 : 1);
            var measurement = native * measurementFactor;
            return !offset.IsFinite || !extension.IsFinite || second is { IsFinite: false } || !CreationPoint.Finite(measurement)
                ? Plan("输出不是有限坐标或测量。")
                : new CurveDimensionCreationPlan(options.Kind, null, offset, second, extension, native, measurement, corrected);
            // A failed plan keeps the requested kind but has no points, zero values and no
            // correction.
            CurveDimensionCreationPlan Plan(string reason) => new(options.Kind, null, null, null, null, 0, 0, false, reason);
        }
        /// <summary>
        /// C#'s % keeps the dividend's sign, so negative results are shifted up; for example −π/2
        /// becomes 3π/2.
        /// </summary>
        private static double PositiveAngle(double angle) { var v = angle % FullTurn; return v < 0 ? v + FullTurn : v; }
    }
}
