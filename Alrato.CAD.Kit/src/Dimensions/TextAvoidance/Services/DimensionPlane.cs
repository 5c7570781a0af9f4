/*
 * Builds a 2-D frame on the plane of a rotated or aligned dimension. The origin is the
 * dimension-line point, x runs along the dimension line, and y is the normal crossed with x.
 * Validate rejects another dimension whose normal, direction or key points leave this frame.
 * Project turns world points into frame coordinates, and Move turns a change in frame coordinates
 * back into a world point. Any other dimension type throws NotSupportedException from the
 * constructor onward.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Dimensions.TextAvoidance.Models;

namespace Alrato.CAD.Kit.Dimensions.TextAvoidance.Services;

/// <summary>Maps the supported dimension's selected-plane 2-D coordinates.</summary>
internal sealed class DimensionPlane {
    private const double AngularTolerance = 1e-8;
    private const double RelativePlaneTolerance = 1e-8;
    /// <summary>
    /// Scaled by the origin's distance from the world origin, so the plane check still allows
    /// rounding error far from it.
    /// </summary>
    private const double FloatingPrecisionMargin = 7.105427357601002e-15;
    private readonly Point3d _origin;
    private readonly Vector3d _normal;
    private readonly Vector3d _xAxis;
    private readonly Vector3d _yAxis;

    internal DimensionPlane(Dimension dimension) {
        _origin = GetDimensionLinePoint(dimension);
        _normal = dimension.Normal.GetNormal();
        _xAxis = GetDirection(dimension);
        // Normal × x makes (x, y, normal) right-handed.
        _yAxis = _normal.CrossProduct(_xAxis).GetNormal();
    }

    internal void Validate(Dimension dimension, double textHeight) {
        var normal = dimension.Normal.GetNormal();
        var normalCross = normal.CrossProduct(_normal);
        // A cross length near zero allows parallel or opposite normals, and the dot test then
        // rejects opposite ones; the direction test compares directions that GetDirection has
        // already given a consistent sign.
        if (normalCross.Length > AngularTolerance || normal.DotProduct(_normal) < 0 ||
            GetDirection(dimension).CrossProduct(_xAxis).Length > AngularTolerance)
            throw new NotSupportedException("选中标注必须位于同一平面、法向一致且尺寸线方向平行。");
        // Example: text height 2.5 gives 2.5e-8, and an origin 1e6 from the world origin gives
        // about 7.1e-9, so the tolerance is 2.5e-8.
        var absoluteTolerance = Math.Max(
            textHeight * RelativePlaneTolerance, _origin.GetAsVector().Length * FloatingPrecisionMargin);
        CheckPoint(GetDimensionLinePoint(dimension), absoluteTolerance);
        CheckPoint(dimension.TextPosition, absoluteTolerance);
        var definition = GetDefinitionPoints(dimension);
        CheckPoint(definition.XLine1, absoluteTolerance);
        CheckPoint(definition.XLine2, absoluteTolerance);
    }

    internal void CheckPoint(Point3d point, double tolerance) {
        // Signed distance from the plane through the origin, measured along the unit normal.
        if (Math.Abs((point - _origin).DotProduct(_normal)) > tolerance)
            throw new NotSupportedException("标注或文字框不在同一工作平面内。");
    }

    internal TextPoint Project(Point3d point) {
        var vector = point - _origin;
        // The axes are orthonormal, so each dot product gives one in-plane coordinate.
        return new TextPoint(vector.DotProduct(_xAxis), vector.DotProduct(_yAxis));
    }

    /// <summary>
    /// Only the in-plane difference is added, so the original point keeps its offset along the
    /// normal.
    /// </summary>
    internal Point3d Move(Point3d original, TextPoint before, TextPoint after) =>
        original + _xAxis * (after.X - before.X) + _yAxis * (after.Y - before.Y);

    internal static Point3d GetDimensionLinePoint(Dimension dimension) => dimension switch {
        RotatedDimension rotated => rotated.DimLinePoint,
        AlignedDimension aligned => aligned.DimLinePoint,
        _ => throw new NotSupportedException("首版仅支持旋转标注和对齐标注。")
    };

    internal static (Point3d XLine1, Point3d XLine2) GetDefinitionPoints(Dimension dimension) => dimension switch {
        RotatedDimension rotated => (rotated.XLine1Point, rotated.XLine2Point),
        AlignedDimension aligned => (aligned.XLine1Point, aligned.XLine2Point),
        _ => throw new NotSupportedException("首版仅支持旋转标注和对齐标注。")
    };

    private static Vector3d GetDirection(Dimension dimension) {
        var normal = dimension.Normal.GetNormal();
        var definition = GetDefinitionPoints(dimension);
        // A rotation angle is measured in the dimension's own plane, so the vector is mapped to
        // world space; aligned dimensions use the span between their extension-line points.
        var raw = dimension is RotatedDimension r
            ? new Vector3d(Math.Cos(r.Rotation), Math.Sin(r.Rotation), 0)
                .TransformBy(Matrix3d.PlaneToWorld(normal))
            : definition.XLine2 - definition.XLine1;
        // Removes any component along the normal before normalizing.
        raw = (raw - normal * raw.DotProduct(normal)).GetNormal();
        // The component with the largest magnitude, checked X first, then Y, then Z on ties, is
        // forced positive, so opposite directions give one axis; (-0.8, 0.6, 0) becomes (0.8,
        // -0.6, 0).
        var axis = (Math.Abs(raw.X) >= Math.Abs(raw.Y) && Math.Abs(raw.X) >= Math.Abs(raw.Z))
            ? raw.X
            : (Math.Abs(raw.Y) >= Math.Abs(raw.Z) ? raw.Y : raw.Z);
        return axis < 0 ? -raw : raw;
    }
}
