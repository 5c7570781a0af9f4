/*
 * Computes how to move a target reference onto a reference and returns the move as an
 * AlignOperation2d rather than applying it. Solve dispatches on the four point/line pairings.
 * Three of them are pure translations built by MoveWhole, and line-to-line may add a rotation
 * about a pivot. The endpoint variants compute the same translation but label it as stretching a
 * single endpoint. IsAligned tests the same pairings against tolerances without building an
 * operation, and invalid input yields a Fail result instead of an exception.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Align
{
    public sealed class AlignSolver2d
    {
        /// <summary>
        /// Default distance tolerance for IsAligned.
        /// </summary>
        public const double DefaultLinearTolerance = 1E-06;
        /// <summary>
        /// Threshold for treating line directions as parallel. It is applied both to the signed
        /// angle in SolveLineToLine and to the cross product in IsAligned.
        /// </summary>
        public const double DefaultAngularTolerance = 1E-08;

        public AlignOperation2d Solve(AlignGeometry2d reference, AlignGeometry2d target)
        {
            // Null or invalid geometry on either side returns a failed operation carrying a
            // DegenerateGeometry error.
            if (reference == null || !reference.IsValid() || target == null || !target.IsValid())
                return Fail(reference, target, AlignDiagnosticCode.DegenerateGeometry, "对齐引用几何无效。");

            if (target.Kind == AlignGeometryKind2d.Point && reference.Kind == AlignGeometryKind2d.Point)
            {
                // Example: reference (5, 2) and target (1, 1) give translation (4, 1) and residual
                // √17 ≈ 4.12.
                Vector2 translation = reference.Point - target.Point;
                return MoveWhole(reference, target, translation, translation.Length());
            }

            if (target.Kind == AlignGeometryKind2d.Point && reference.Kind == AlignGeometryKind2d.Line)
            {
                // Moves the target point onto its PointProjection on the reference line, so the
                // residual is that offset's length.
                Vector2 translation = reference.Line.PointProjection(target.Point) - target.Point;
                return MoveWhole(reference, target, translation, translation.Length());
            }

            if (target.Kind == AlignGeometryKind2d.Line && reference.Kind == AlignGeometryKind2d.Point)
            {
                // The target line is anchored at the projection of the picked point, or at its
                // start if nothing was picked. That anchor is then moved onto the reference point,
                // and the line keeps its direction.
                Vector2 projected = PickAnchorOnLine(target.Line, target.PickedPoint);
                Vector2 translation = reference.Point - projected;
                return MoveWhole(reference, target, translation, translation.Length());
            }

            if (target.Kind == AlignGeometryKind2d.Line && reference.Kind == AlignGeometryKind2d.Line)
                return SolveLineToLine(reference, target);

            return Fail(reference, target, AlignDiagnosticCode.UnsupportedReferencePair, "当前引用组合无法求解对齐。");
        }

        /// <summary>
        /// Moves only the target endpoint onto the reference line. Any other pairing falls back to
        /// Solve, so the result may then be a whole move or a failure.
        /// </summary>
        public AlignOperation2d SolveEndpointToLine(AlignGeometry2d reference, AlignGeometry2d target)
        {
            if (reference?.Kind != AlignGeometryKind2d.Line || target?.Kind != AlignGeometryKind2d.Point)
                return Solve(reference, target);

            Vector2 translation = reference.Line.PointProjection(target.Point) - target.Point;
            List<AlignDiagnostic> diagnostics = new List<AlignDiagnostic>();
            // Pivot records the endpoint's position before the move. Rotation is always zero here.
            return new AlignOperation2d(AlignOperationMode2d.StretchEndpoint,
                Matrix3.GetTranslate(translation),
                translation,
                target.Point.Clone(),
                0.0,
                reference,
                target,
                translation.Length(),
                AlignOperationCapability2d.StretchEndpoint,
                diagnostics);
        }

        /// <summary>
        /// Same as SolveEndpointToLine, except that the endpoint goes straight onto a reference
        /// point.
        /// </summary>
        public AlignOperation2d SolveEndpointToPoint(AlignGeometry2d reference, AlignGeometry2d target)
        {
            if (reference?.Kind != AlignGeometryKind2d.Point || target?.Kind != AlignGeometryKind2d.Point)
                return Solve(reference, target);

            Vector2 translation = reference.Point - target.Point;
            return new AlignOperation2d(AlignOperationMode2d.StretchEndpoint,
                Matrix3.GetTranslate(translation),
                translation,
                target.Point.Clone(),
                0.0,
                reference,
                target,
                translation.Length(),
                AlignOperationCapability2d.StretchEndpoint,
                new List<AlignDiagnostic>());
        }

        /// <summary>
        /// Uses the same pairings as Solve to test whether the target already sits on the
        /// reference. Null or invalid input counts as not aligned.
        /// </summary>
        public bool IsAligned(AlignGeometry2d reference, AlignGeometry2d target, double linearTolerance = DefaultLinearTolerance)
        {
            if (reference == null || target == null || !reference.IsValid() || !target.IsValid())
                return false;

            if (target.Kind == AlignGeometryKind2d.Point && reference.Kind == AlignGeometryKind2d.Point)
                return target.Point.DistanceTo(reference.Point) <= linearTolerance;

            if (target.Kind == AlignGeometryKind2d.Point && reference.Kind == AlignGeometryKind2d.Line)
                return DistancePointToLine(target.Point, reference.Line) <= linearTolerance;

            // The reference point must lie within tolerance of its projection onto the target
            // line.
            if (target.Kind == AlignGeometryKind2d.Line && reference.Kind == AlignGeometryKind2d.Point)
                return DistancePointToLine(reference.Point, target.Line) <= linearTolerance;

            if (target.Kind == AlignGeometryKind2d.Line && reference.Kind == AlignGeometryKind2d.Line)
            {
                // Directions must be parallel, meaning their cross product lies within
                // DefaultAngularTolerance.
                if (Math.Abs(Vector2.Cross(target.Line.Dir, reference.Line.Dir)) > DefaultAngularTolerance)
                    return false;
                // Reversed lines fail. Example: directions (1,0) and (-1,0) have a cross product
                // of 0 but a dot product of -1, so they are not aligned.
                if (Vector2.Dot(target.Line.Dir, reference.Line.Dir) < 0.0)
                    return false;
                // Once the directions agree, the target start must lie within linearTolerance of
                // the reference line.
                return DistancePointToLine(target.Line.Start, reference.Line) <= linearTolerance;
            }

            return false;
        }

        /// <summary>
        /// Turns the target line to the reference direction about a pivot, then translates the
        /// rotated start onto the reference line.
        /// </summary>
        private AlignOperation2d SolveLineToLine(AlignGeometry2d reference, AlignGeometry2d target)
        {
            Vector2 targetDir = target.Line.Dir;
            Vector2 referenceDir = reference.Line.Dir;
            double angle = Vector2.SignedAngleInRadian(targetDir, referenceDir);
            // Only an angle near zero takes this branch: the start is simply translated onto the
            // reference line as a MoveWhole. Reversed directions do not count as near zero, so
            // they take the rotating path.
            if (Math.Abs(angle) <= DefaultAngularTolerance)
            {
                Vector2 translation = reference.Line.PointProjection(target.Line.Start) - target.Line.Start;
                return MoveWhole(reference, target, translation, translation.Length());
            }

            // Pivot is the picked point if there is one, else the line start. The pivot stays
            // fixed while rotating, so the pick changes where the line sits before the
            // translation.
            Vector2 pivot = target.PickedPoint ?? target.Line.Start;
            Matrix3 rotation = Matrix3.RotateInRadian(angle, pivot);
            Vector2 rotatedStart = rotation.MultiplyPoint(target.Line.Start);
            Vector2 projected = reference.Line.PointProjection(rotatedStart);
            // The translation is measured from the rotated start, so it only fits after the
            // rotation. The residual reports this translation's length and ignores the rotation.
            Vector2 translate = projected - rotatedStart;
            // Merges the rotation and the follow-up translation into the single transform that the
            // RotateThenMove result carries.
            Matrix3 transform = Matrix3.GetTranslate(translate) * rotation;
            List<AlignDiagnostic> diagnostics = new List<AlignDiagnostic>();
            return new AlignOperation2d(AlignOperationMode2d.RotateThenMove,
                transform,
                translate,
                pivot.Clone(),
                angle,
                reference,
                target,
                translate.Length(),
                AlignOperationCapability2d.RotateThenMove,
                diagnostics);
        }

        /// <summary>
        /// Builds a translation-only result with zero rotation. Its pivot is the target's picked
        /// point, which may be null.
        /// </summary>
        private static AlignOperation2d MoveWhole(AlignGeometry2d reference,
            AlignGeometry2d target,
            Vector2 translation,
            double residual)
        {
            return new AlignOperation2d(AlignOperationMode2d.MoveWhole,
                Matrix3.GetTranslate(translation),
                translation,
                target?.PickedPoint?.Clone(),
                0.0,
                reference,
                target,
                residual,
                AlignOperationCapability2d.MoveWhole,
                new List<AlignDiagnostic>());
        }

        /// <summary>
        /// Failed result: identity transform, zero translation, null pivot, NaN residual and
        /// capability None, plus one error diagnostic with the given code and message. Mode is
        /// still MoveWhole, so check capability, residual or diagnostics to detect failure.
        /// </summary>
        private static AlignOperation2d Fail(AlignGeometry2d reference,
            AlignGeometry2d target,
            AlignDiagnosticCode code,
            string message)
        {
            List<AlignDiagnostic> diagnostics = new List<AlignDiagnostic>
            {
                AlignDiagnostic.Error(code, message)
            };
            return new AlignOperation2d(AlignOperationMode2d.MoveWhole,
                Matrix3.Identity,
                Vector2.Zero,
                null,
                0.0,
                reference,
                target,
                double.NaN,
                AlignOperationCapability2d.None,
                diagnostics);
        }

        /// <summary>
        /// Anchor for the line-to-point case: the picked point's projection onto the line, or a
        /// Clone() of the start when nothing was picked.
        /// </summary>
        private static Vector2 PickAnchorOnLine(Line2d line, Vector2 pickedPoint)
        {
            return pickedPoint == null ? line.Start.Clone() : line.PointProjection(pickedPoint);
        }

        /// <summary>
        /// Distance from a point to its PointProjection on the line. IsAligned uses this measure
        /// for every point/line test.
        /// </summary>
        private static double DistancePointToLine(Vector2 point, Line2d line)
        {
            return point.DistanceTo(line.PointProjection(point));
        }
    }
}
