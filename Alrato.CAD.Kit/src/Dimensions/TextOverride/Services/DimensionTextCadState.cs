/*
 * Captures a rotated or aligned dimension's geometry, text placement, measurement settings and
 * style references as plain values. Read builds the whole snapshot in one call. It picks the
 * defining points by runtime type, rejects non-finite measurement data, and passes the same
 * transaction to DimensionTextPropertyState.Read for the text properties.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Dimensions.TextOverride.Models;

namespace Alrato.CAD.Kit.Dimensions.TextOverride.Services;

internal sealed record DimensionTextCadState(
    global::System.Type RuntimeType,
    ObjectId OwnerId,
    ObjectId LayerId,
    ObjectId StyleId,
    (double X, double Y, double Z) FirstPoint,
    (double X, double Y, double Z) SecondPoint,
    (double X, double Y, double Z) LinePoint,
    (double X, double Y, double Z) Normal,
    (double X, double Y, double Z) TextPosition,
    bool UsingDefaultTextPosition,
    int MovementRule,
    double TextRotation,
    double? DimensionRotation,
    double Measurement,
    double LinearScaleFactor,
    int DecimalPlaces,
    DimensionTextPropertyState Properties)
{
    internal static DimensionTextCadState Read(Dimension dimension, Transaction transaction)
    {
        // Only rotated and aligned dimensions supply the three points; any other Dimension subtype
        // throws NotSupportedException before measurement or properties are read.
        var dimensionPoints = dimension switch
        {
            RotatedDimension rotated => (rotated.XLine1Point, rotated.XLine2Point, rotated.DimLinePoint),
            AlignedDimension aligned => (aligned.XLine1Point, aligned.XLine2Point, aligned.DimLinePoint),
            _ => throw new NotSupportedException("仅支持普通旋转和对齐标注。"),
        };
        var (firstPoint, secondPoint, linePoint) = dimensionPoints;
        var measurement = dimension.Measurement;
        var scale = dimension.Dimlfac;
        // A NaN or infinite measurement or DIMLFAC aborts the snapshot, so any returned state
        // holds finite values for both.
        if (double.IsNaN(measurement) || double.IsInfinity(measurement) || double.IsNaN(scale) || double.IsInfinity(scale))
        {
            throw new InvalidOperationException("测量信息不是有限数值，未能完整检查该对象。");
        }

        // Points become plain double tuples, and Normal, a vector, is unpacked the same way inline
        // below.
        static (double X, double Y, double Z) Coordinates(Point3d point) => (point.X, point.Y, point.Z);
        var normal = dimension.Normal;
        // DimensionRotation is filled only for RotatedDimension; an aligned dimension leaves it
        // null.
        return new(
            dimension.GetType(),
            dimension.OwnerId,
            dimension.LayerId,
            dimension.DimensionStyle,
            Coordinates(firstPoint),
            Coordinates(secondPoint),
            Coordinates(linePoint),
            (normal.X, normal.Y, normal.Z),
            Coordinates(dimension.TextPosition),
            dimension.UsingDefaultTextPosition,
            dimension.Dimtmove,
            dimension.TextRotation,
            (dimension as RotatedDimension)?.Rotation,
            measurement,
            scale,
            dimension.Dimdec,
            DimensionTextPropertyState.Read(dimension, transaction));
    }
}
