/*
 * Solves sketch point positions by relaxation, working on the Clone() of each input position.
 * FixedPoint and OnReferencePlane targets are applied first as axis locks, each lock being a
 * "key:axis" entry with a value. The solver then sweeps every constraint in order, moving points,
 * until a sweep changes nothing or the pass budget runs out. The lock map is shared by all
 * helpers: equality rules adopt a locked value, and a second, different value for the same lock
 * fails. Every helper returns false only after marking the result failed and adding a diagnostic,
 * and Solve then stops at once.
 */
namespace AlbeDor.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AlbeDor.MathLib;

    internal sealed class SketchConstraintSolver
    {
        /// <summary>
        /// Values within 1e-6 count as equal: such points are not moved, do not set changed, and
        /// locks that close do not conflict.
        /// </summary>
        private const double Tolerance = 1e-6;

        /// <summary>
        /// Null input, or null or empty PointDofs, gives a failed result with one diagnostic.
        /// Points with a blank key or a null Position are dropped, and constraints naming those
        /// keys simply skip them.
        /// </summary>
        public SketchSolveResult Solve(SketchSolveInput input)
        {
            var result = new SketchSolveResult();
            if (input == null || input.PointDofs == null || input.PointDofs.Count == 0)
            {
                result.Succeeded = false;
                result.Diagnostics.Add("Sketch 求解缺少内部点 DOF 输入。");
                return result;
            }

            // The map compares keys case-insensitively, so "p1" and "P1" name the same point
            // throughout the solve.
            var positions = input.PointDofs
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && pair.Value?.Position != null)
                .ToDictionary(pair => pair.Key, pair => pair.Value.Position.Clone(), StringComparer.OrdinalIgnoreCase);
            var axisLocks = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            // Applying these targets before any sweep means their locks already exist when an
            // equality rule chooses a shared value. A conflict at this stage ends the solve.
            foreach (var constraint in input.Constraints ?? Enumerable.Empty<SketchConstraintSolveState>())
            {
                if (constraint?.ConstraintKind != SketchConstraintKind.FixedPoint &&
                    constraint?.ConstraintKind != SketchConstraintKind.OnReferencePlane)
                    continue;
                if (!ApplyFixedTarget(constraint, positions, axisLocks, result))
                    return result;
            }

            // Bounds the relaxation loop to constraints × points × 3 passes, at least one. For
            // example, 4 constraints and 5 points give 60 passes. If it runs out while still
            // changing, the result reports failure with a diagnostic.
            var maxIterations = Math.Max(1, (input.Constraints?.Count ?? 0) * Math.Max(1, positions.Count) * 3);
            // Records which distance rule first locked each "key:axis", so that rule may move its
            // own lock in a later sweep when its base point has moved.
            var lockOwners = new Dictionary<string, SketchConstraintSolveState>(StringComparer.OrdinalIgnoreCase);
            var changed = true;
            // maxIterations-- is a post-decrement, so a budget of 60 allows at most 60 sweeps.
            while (changed && maxIterations-- > 0)
            {
                changed = false;
                foreach (var constraint in input.Constraints ?? Enumerable.Empty<SketchConstraintSolveState>())
                {
                    // Rules run in list order within a sweep, so a later rule can undo an earlier
                    // one. The next sweep repeats them all until none moves a point.
                    if (!ApplyConstraint(constraint, positions, axisLocks, lockOwners, result, ref changed))
                        return result;
                }
            }

            if (changed)
            {
                result.Succeeded = false;
                result.Diagnostics.Add("Sketch 约束求解未收敛：迭代次数已用尽。");
                return result;
            }

            // PointDofPositions is set only here; a failed result keeps its empty default map.
            result.Succeeded = true;
            result.PointDofPositions = positions;
            return result;
        }

        /// <summary>
        /// Locks each listed point's resolved axis at TargetValue and moves the point there. A
        /// constraint with no TargetValue or no keys is ignored. Unknown keys are skipped, and keys
        /// that differ only in case are handled once. It never sets changed, so re-running it in
        /// every sweep cannot by itself keep the loop going.
        /// </summary>
        private static bool ApplyFixedTarget(
            SketchConstraintSolveState constraint,
            Dictionary<string, Vector3> positions,
            Dictionary<string, double> axisLocks,
            SketchSolveResult result)
        {
            if (constraint == null || constraint.TargetValue == null || constraint.PointDofKeys == null)
                return true;

            var axis = ResolveTargetAxis(constraint);
            foreach (var pointDofKey in constraint.PointDofKeys.Where(key => !string.IsNullOrWhiteSpace(key)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!positions.TryGetValue(pointDofKey, out var point))
                    continue;
                if (!SetLockedAxis(pointDofKey, point, axis, constraint.TargetValue.Value, axisLocks, result, constraint.ConstraintKey))
                    return false;
            }

            return true;
        }

        private static bool ApplyConstraint(
            SketchConstraintSolveState constraint,
            Dictionary<string, Vector3> positions,
            Dictionary<string, double> axisLocks,
            Dictionary<string, SketchConstraintSolveState> lockOwners,
            SketchSolveResult result,
            ref bool changed)
        {
            if (constraint == null)
                return true;
            // Horizontal gives the listed points one shared Y, Vertical one shared X, and
            // Coincident all three axes. Kinds with no case here are ignored and count as success.
            switch (constraint.ConstraintKind)
            {
                case SketchConstraintKind.Horizontal:
                    return EnforceAxisEquality(constraint, "Y", positions, axisLocks, result, ref changed);
                case SketchConstraintKind.Vertical:
                    return EnforceAxisEquality(constraint, "X", positions, axisLocks, result, ref changed);
                case SketchConstraintKind.Coincident:
                    return EnforceCoincident(constraint, positions, axisLocks, result, ref changed);
                case SketchConstraintKind.DistanceX:
                case SketchConstraintKind.DistanceY:
                    return ApplyDistanceConstraint(constraint, positions, axisLocks, lockOwners, result, ref changed);
                case SketchConstraintKind.DistanceAlongDirection:
                    return ApplyDirectionalDistanceConstraint(constraint, positions, result, ref changed);
                case SketchConstraintKind.FixedPoint:
                case SketchConstraintKind.OnReferencePlane:
                    return ApplyFixedTarget(constraint, positions, axisLocks, result);
                default:
                    return true;
            }
        }

        private static bool EnforceCoincident(
            SketchConstraintSolveState constraint,
            Dictionary<string, Vector3> positions,
            Dictionary<string, double> axisLocks,
            SketchSolveResult result,
            ref bool changed)
        {
            // The && chain stops at the first axis that reports a lock conflict, leaving the later
            // axes untouched.
            return EnforceAxisEquality(constraint, "X", positions, axisLocks, result, ref changed)
                && EnforceAxisEquality(constraint, "Y", positions, axisLocks, result, ref changed)
                && EnforceAxisEquality(constraint, "Z", positions, axisLocks, result, ref changed);
        }

        private static bool EnforceAxisEquality(
            SketchConstraintSolveState constraint,
            string axis,
            Dictionary<string, Vector3> positions,
            Dictionary<string, double> axisLocks,
            SketchSolveResult result,
            ref bool changed)
        {
            // Keys must be non-blank and present in positions. With fewer than two such keys there
            // is nothing to equalize, and the call counts as success.
            var pointDofKeys = constraint.PointDofKeys
                ?.Where(key => !string.IsNullOrWhiteSpace(key) && positions.ContainsKey(key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (pointDofKeys == null || pointDofKeys.Count < 2)
                return true;

            if (!TryResolveAxisEqualityValue(pointDofKeys, axis, positions, axisLocks, out var targetValue, result, constraint.ConstraintKey))
                return false;

            foreach (var pointDofKey in pointDofKeys)
            {
                var point = positions[pointDofKey];
                var currentValue = GetAxisValue(point, axis);
                // Points already within Tolerance are left alone, so a settled sweep reports no
                // change. Equality rules move points but never add locks.
                if (Math.Abs(currentValue - targetValue) <= Tolerance)
                    continue;
                SetAxisValue(point, axis, targetValue);
                changed = true;
            }

            return true;
        }

        /// <summary>
        /// If any listed point has a lock on this axis, that lock decides the value, and all such
        /// locks must agree within Tolerance. Otherwise the first point's current coordinate is
        /// used. Example for Y: A=2, B=5 and C locked at 3 gives 3; with no locks the result is 2,
        /// so list order decides.
        /// </summary>
        private static bool TryResolveAxisEqualityValue(
            List<string> pointDofKeys,
            string axis,
            Dictionary<string, Vector3> positions,
            Dictionary<string, double> axisLocks,
            out double targetValue,
            SketchSolveResult result,
            string constraintKey)
        {
            targetValue = 0;
            var lockedValues = pointDofKeys
                .Select(key =>
                {
                    if (!axisLocks.TryGetValue(BuildAxisLockKey(key, axis), out var value))
                        return (double?)null;
                    return value;
                })
                .Where(value => value.HasValue)
                .Select(value => value.Value)
                .ToList();

            if (lockedValues.Count > 0)
            {
                var resolvedValue = lockedValues[0];
                targetValue = resolvedValue;
                if (lockedValues.Any(value => Math.Abs(value - resolvedValue) > Tolerance))
                {
                    result.Succeeded = false;
                    result.Diagnostics.Add($"Sketch 约束冲突：{constraintKey} 在 {axis} 轴存在多个固定值。");
                    return false;
                }
                return true;
            }

            targetValue = GetAxisValue(positions[pointDofKeys[0]], axis);
            return true;
        }

        /// <summary>
        /// Fails only when a lock already exists and differs by more than Tolerance. Otherwise it
        /// stores the value, overwriting a near-equal one, and moves the point. Example: a lock of
        /// 10 followed by 10.0000005 succeeds and keeps 10.0000005.
        /// </summary>
        private static bool SetLockedAxis(
            string pointDofKey,
            Vector3 point,
            string axis,
            double value,
            Dictionary<string, double> axisLocks,
            SketchSolveResult result,
            string constraintKey)
        {
            var lockKey = BuildAxisLockKey(pointDofKey, axis);
            if (axisLocks.TryGetValue(lockKey, out var existingValue) && Math.Abs(existingValue - value) > Tolerance)
            {
                result.Succeeded = false;
                result.Diagnostics.Add($"Sketch 约束冲突：{constraintKey} 试图把 {pointDofKey}.{axis} 同时固定为 {existingValue.ToString(System.Globalization.CultureInfo.InvariantCulture)} 和 {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}。");
                return false;
            }

            axisLocks[lockKey] = value;
            SetAxisValue(point, axis, value);
            return true;
        }

        /// <summary>
        /// An explicit Axis wins. Without one, only DistanceY defaults to Y; every other kind
        /// defaults to X.
        /// </summary>
        private static string ResolveTargetAxis(SketchConstraintSolveState constraint)
        {
            if (!string.IsNullOrWhiteSpace(constraint.Axis))
                return NormalizeAxis(constraint.Axis);
            return constraint.ConstraintKind == SketchConstraintKind.DistanceY ? "Y" : "X";
        }

        /// <summary>
        /// "y"/"Y" and "z"/"Z" map to Y and Z. Any other text, including null or empty, maps to X.
        /// </summary>
        private static string NormalizeAxis(string axis)
        {
            if (string.Equals(axis, "Y", StringComparison.OrdinalIgnoreCase))
                return "Y";
            if (string.Equals(axis, "Z", StringComparison.OrdinalIgnoreCase))
                return "Z";
            return "X";
        }

        /// <summary>
        /// Builds keys such as "P1:Y" from the point key as given plus the normalized axis. The
        /// lock map compares these keys case-insensitively.
        /// </summary>
        private static string BuildAxisLockKey(string pointDofKey, string axis)
        {
            return $"{pointDofKey}:{NormalizeAxis(axis)}";
        }

        /// <summary>
        /// Sets each listed point other than the base to the base coordinate plus DirectionSign
        /// times TargetValue on the resolved axis, and locks it there. Example: base X 4,
        /// TargetValue 3 and DirectionSign -1 give X 1. A DirectionSign within 1e-12 of zero counts
        /// as +1. A BaseAxisValue, when set, replaces the base point's coordinate. A missing or
        /// unknown base key fails the solve.
        /// </summary>
        private static bool ApplyDistanceConstraint(
            SketchConstraintSolveState constraint,
            Dictionary<string, Vector3> positions,
            Dictionary<string, double> axisLocks,
            Dictionary<string, SketchConstraintSolveState> lockOwners,
            SketchSolveResult result,
            ref bool changed)
        {
            if (constraint == null || constraint.TargetValue == null || constraint.PointDofKeys == null || constraint.PointDofKeys.Count == 0)
                return true;

            var axis = ResolveTargetAxis(constraint);
            var magnitude = constraint.TargetValue.Value;
            var direction = Math.Abs(constraint.DirectionSign) > 1e-12 ? constraint.DirectionSign : 1.0;
            if (!string.IsNullOrWhiteSpace(constraint.BasePointDofKey) && positions.TryGetValue(constraint.BasePointDofKey, out var basePoint))
            {
                var baseAxisValue = constraint.BaseAxisValue ?? GetAxisValue(basePoint, axis);
                var targetValue = baseAxisValue + direction * magnitude;

                foreach (var pointDofKey in constraint.PointDofKeys.Where(key =>
                             !string.IsNullOrWhiteSpace(key) &&
                             !string.Equals(key, constraint.BasePointDofKey, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!positions.TryGetValue(pointDofKey, out var point))
                        continue;
                    var currentValue = GetAxisValue(point, axis);
                    // A lock this rule set in an earlier sweep is replaced rather than treated as a
                    // conflict; a lock set first by another rule still conflicts.
                    var lockKey = BuildAxisLockKey(pointDofKey, axis);
                    if (!axisLocks.ContainsKey(lockKey))
                        lockOwners[lockKey] = constraint;
                    else if (lockOwners.TryGetValue(lockKey, out var owner) && owner == constraint)
                        axisLocks.Remove(lockKey);
                    if (!SetLockedAxis(pointDofKey, point, axis, targetValue, axisLocks, result, constraint.ConstraintKey))
                        return false;
                    // changed compares against the coordinate before this call, so a base point
                    // moved earlier in the sweep keeps the loop running.
                    if (Math.Abs(currentValue - targetValue) > Tolerance)
                        changed = true;
                }

                return true;
            }

            result.Succeeded = false;
            result.Diagnostics.Add($"Sketch 距离约束缺少基准内部点 DOF：{constraint.ConstraintKey}");
            return false;
        }

        /// <summary>
        /// Moves each listed point other than the base along the unit direction until its
        /// projection equals the base projection plus TargetValue; DirectionSign is not applied
        /// here. The direction is DirectionVector.Clone(), or the resolved axis's unit vector when
        /// that is null, and a near-zero length fails. This rule neither reads nor writes axis
        /// locks.
        /// </summary>
        private static bool ApplyDirectionalDistanceConstraint(
            SketchConstraintSolveState constraint,
            Dictionary<string, Vector3> positions,
            SketchSolveResult result,
            ref bool changed)
        {
            if (constraint == null || constraint.TargetValue == null || constraint.PointDofKeys == null || constraint.PointDofKeys.Count == 0)
                return true;
            if (string.IsNullOrWhiteSpace(constraint.BasePointDofKey) || !positions.TryGetValue(constraint.BasePointDofKey, out var basePoint))
            {
                result.Succeeded = false;
                result.Diagnostics.Add($"Sketch 方向距离约束缺少基准内部点 DOF：{constraint.ConstraintKey}");
                return false;
            }

            var direction = constraint.DirectionVector?.Clone() ?? ResolveAxisVector(ResolveTargetAxis(constraint));
            if (direction.LengthSq() <= 1e-12)
            {
                result.Succeeded = false;
                result.Diagnostics.Add($"Sketch 方向距离约束缺少有效方向向量：{constraint.ConstraintKey}");
                return false;
            }

            direction.Normalize();
            // A BaseAxisValue, when set, stands in for the base point's projection onto the
            // direction.
            var baseScalar = constraint.BaseAxisValue ?? basePoint.Dot(direction);
            var targetScalar = baseScalar + constraint.TargetValue.Value;
            foreach (var pointDofKey in constraint.PointDofKeys.Where(key =>
                         !string.IsNullOrWhiteSpace(key) &&
                         !string.Equals(key, constraint.BasePointDofKey, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!positions.TryGetValue(pointDofKey, out var point))
                    continue;
                var pointScalar = point.Dot(direction);
                var delta = targetScalar - pointScalar;
                if (Math.Abs(delta) <= Tolerance)
                    continue;
                // Example: DirectionVector (3,4,0) normalizes to (0.6,0.8,0). With the base at the
                // origin and TargetValue 5, the target projection is 5. Point (1,2,0) projects to
                // 2.2, so a delta of 2.8 moves it to (2.68,4.24,0), whose projection is 5. Only
                // the component along the direction changes.
                point.X += direction.X * delta;
                point.Y += direction.Y * delta;
                point.Z += direction.Z * delta;
                changed = true;
            }

            return true;
        }

        /// <summary>
        /// Any axis name other than Y or Z gives the X unit vector.
        /// </summary>
        private static Vector3 ResolveAxisVector(string axis)
        {
            switch (NormalizeAxis(axis))
            {
                case "Y":
                    return new Vector3(0.0, 1.0, 0.0);
                case "Z":
                    return new Vector3(0.0, 0.0, 1.0);
                default:
                    return new Vector3(1.0, 0.0, 0.0);
            }
        }

        /// <summary>
        /// Uses the same normalization as the other axis helpers, so an unrecognized axis reads X.
        /// </summary>
        private static double GetAxisValue(Vector3 point, string axis)
        {
            switch (NormalizeAxis(axis))
            {
                case "Y":
                    return point.Y;
                case "Z":
                    return point.Z;
                default:
                    return point.X;
            }
        }

        /// <summary>
        /// An unrecognized axis writes X, matching GetAxisValue.
        /// </summary>
        private static void SetAxisValue(Vector3 point, string axis, double value)
        {
            switch (NormalizeAxis(axis))
            {
                case "Y":
                    point.Y = value;
                    break;
                case "Z":
                    point.Z = value;
                    break;
                default:
                    point.X = value;
                    break;
            }
        }
    }

    /// <summary>
    /// Both collections start empty, and PointDofs compares keys case-insensitively. Solve treats a
    /// null or empty PointDofs as failure and a null Constraints as no constraints.
    /// </summary>
    internal sealed class SketchSolveInput
    {
        public Dictionary<string, SketchPointDofSolveState> PointDofs { get; set; } = new Dictionary<string, SketchPointDofSolveState>(StringComparer.OrdinalIgnoreCase);
        public List<SketchConstraintSolveState> Constraints { get; set; } = new List<SketchConstraintSolveState>();
    }

    internal sealed class SketchPointDofSolveState
    {
        public string DofKey { get; set; }
        public Vector3 Position { get; set; }
    }

    /// <summary>
    /// TargetValue is the fixed coordinate for fixed and on-plane kinds and the offset for distance
    /// kinds; when it is null, those kinds do nothing. BasePointDofKey and BaseAxisValue are read
    /// only by the distance kinds, DirectionSign only by DistanceX and DistanceY, and
    /// DirectionVector only by DistanceAlongDirection.
    /// </summary>
    internal sealed class SketchConstraintSolveState
    {
        public string ConstraintKey { get; set; }
        public SketchConstraintKind ConstraintKind { get; set; }
        public List<string> PointDofKeys { get; set; } = new List<string>();
        public string Axis { get; set; }
        public double? TargetValue { get; set; }
        public string BasePointDofKey { get; set; }
        public double? BaseAxisValue { get; set; }
        public double DirectionSign { get; set; } = 1.0;
        public Vector3 DirectionVector { get; set; }
    }

    /// <summary>
    /// Succeeded starts false. Each failure sets it false and appends one message to Diagnostics,
    /// and only Solve sets it true.
    /// </summary>
    internal sealed class SketchSolveResult
    {
        public bool Succeeded { get; set; }
        public Dictionary<string, Vector3> PointDofPositions { get; set; } = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
        public List<string> Diagnostics { get; set; } = new List<string>();
    }
}
