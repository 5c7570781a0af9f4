/*
 * Reads a native rotated or aligned dimension into an immutable snapshot, and compares two
 * snapshots. Read first calls ValidateSupported, which throws NotSupportedException for anything
 * out of scope. It then takes the definition points and an in-plane direction, and property
 * signatures for the effective style, text style, font, appearance and presentation. These are
 * packed into a DimensionChainInput together with the object, owner and style ids. Matches
 * compares every captured part, so a re-read snapshot shows whether the dimension changed.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Dimensions.Chain.Models;
using System;

namespace Alrato.CAD.Kit.Dimensions.Chain.Services;

internal sealed partial record DimensionChainCadSnapshot
{
    internal static DimensionChainCadSnapshot Read(Dimension dimension,
        Transaction transaction, ObjectId currentSpace)
    {
        // Validation comes before any reading, so an unsupported dimension fails before style or
        // text style records are opened.
        ValidateSupported(dimension, transaction, currentSpace);
        var handle = dimension.Handle.ToString();
        var (ordered, secondPoint, dimensionLine) = GetPoints(dimension);
        var normal = dimension.Normal.GetNormal();
        var rotated = dimension as RotatedDimension;
        // An aligned dimension takes its direction from the first to the second extension point. A
        // rotated one builds a unit vector from Rotation in the plane's local XY and maps it to
        // world with PlaneToWorld(normal); for example, rotation 0 with normal +Z gives (1,0,0).
        Vector3d direction = rotated is null ? secondPoint - ordered
            : new Vector3d(Math.Cos(rotated.Rotation), Math.Sin(rotated.Rotation), 0)
                .TransformBy(Matrix3d.PlaneToWorld(normal));
        // Removes the component along the normal and normalizes, so the direction lies in the
        // dimension plane; for example, (1,0,1) with normal (0,0,1) becomes (1,0,0).
        direction = (direction - normal * direction.DotProduct(normal)).GetNormal();
        var variables = ChainPropertySnapshot.DimensionVariables;
        if (variables.Length == 0) throw new NotSupportedException("SDK 未提供有效样式变量。");
        using var style = dimension.GetDimstyleData();
        // The effective style data and the named style record are read over the same variable
        // list, so their snapshots can be compared.
        var styleSnapshot = ChainPropertySnapshot.Read(style, variables);
        var styleRecord = (DimStyleTableRecord)transaction.GetObject(dimension.DimensionStyle,
            OpenMode.ForRead);
        var styleOverride = ChainPropertySnapshot.Read(styleRecord, variables);
        // Any mismatch means the object carries its own style override, which this code does not
        // rebuild.
        if (!styleSnapshot.Matches(styleOverride))
            throw new NotSupportedException("存在个体尺寸样式覆盖，首版不重建该附加状态。");
        // The text style comes from the effective style data's Dimtxsty, not from the record.
        var textStyle = (TextStyleTableRecord)transaction.GetObject(style.Dimtxsty, OpenMode.ForRead);
        var textSnapshot = ChainPropertySnapshot.ReadNamed(textStyle, "FileName", "BigFontFileName",
            "TextSize", "XScale", "ObliquingAngle", "IsVertical", "IsShapeFile", "FlagBits");
        var font = textStyle.Font;
        var typeface = font.TypeFace ?? string.Empty;
        // The length prefix keeps the identity unambiguous if the typeface contains '|'; for
        // example, "Arial" starts "5:Arial|". Invariant formatting keeps the flags
        // culture-independent.
        var fontIdentity = $"{typeface.Length}:{typeface}"
            + FormattableString.Invariant($"|{font.Bold}|{font.Italic}|{font.CharacterSet}|{font.PitchAndFamily}");
        var appearance = ChainPropertySnapshot.ReadNamed(dimension, "LayerId", "Color", "LinetypeId",
            "LinetypeScale", "LineWeight", "Transparency", "Visible", "MaterialId", "PlotStyleNameId");
        var presentation = ChainPropertySnapshot.ReadNamed(dimension, "TextRotation",
            "TextAttachment", "TextLineSpacingStyle", "TextLineSpacingFactor",
            "HorizontalRotation", "TextDefinedSize", "Oblique");
        // The identity ties the input to its style handle plus the style, text style and font
        // signatures. The last input argument does the same for the appearance and presentation
        // signatures.
        var identity = $"{dimension.DimensionStyle.Handle}:{styleSnapshot.Signature}:{
            textSnapshot.Signature}:{fontIdentity}";
        var input = new DimensionChainInput(handle,
            rotated is null ? DimensionChainKind.Aligned : DimensionChainKind.Rotated,
            Point(ordered), Point(secondPoint), Point(dimensionLine), Point(normal),
            Point(direction), Point(dimension.TextPosition), dimension.UsingDefaultTextPosition,
            dimension.Measurement, identity,
            $"{appearance.Signature}:{presentation.Signature}");
        // Rotation is null for aligned dimensions, so Matches can also tell the two kinds apart.
        return new(dimension.ObjectId, dimension.OwnerId, dimension.DimensionStyle, input,
            (dimension as RotatedDimension)?.Rotation, dimension.Elevation,
            styleSnapshot, textSnapshot, appearance, presentation);
    }

    /// <summary>
    /// Input uses record equality, Rotation and Elevation use exact double equality, and the
    /// property snapshots use their own Matches.
    /// </summary>
    internal bool Matches(DimensionChainCadSnapshot other)
        => Id == other.Id && OwnerId == other.OwnerId && StyleId == other.StyleId
            && Input == other.Input && Rotation == other.Rotation
            && Elevation == other.Elevation && Style.Matches(other.Style)
            && TextStyle.Matches(other.TextStyle) && Appearance.Matches(other.Appearance)
            && Presentation.Matches(other.Presentation);

    internal static void ValidateSupported(Dimension dimension, Transaction transaction,
        ObjectId currentSpace)
    {
        // This reflection check rejects every dimension when the loaded SDK's Dimension type has
        // no TextDefinedSize property, because presentation reading names it.
        if (typeof(Dimension).GetProperty("TextDefinedSize") is null)
            throw new NotSupportedException(
                "当前 SDK 缺少 TextDefinedSize，无法完整读取和保留文字框约束；本平台暂不执行尺寸链重建。");
        var runtimeType = dimension.GetType();
        // && binds tighter than ||, so either check throws on its own. The exact type test
        // excludes subclasses. The RX class name test rejects objects whose runtime class differs
        // from the managed wrapper's class.
        if (runtimeType != typeof(RotatedDimension) && runtimeType != typeof(AlignedDimension)
            || dimension.GetRXClass().Name != RXObject.GetClass(runtimeType)?.Name)
            throw new NotSupportedException("仅支持原生普通旋转标注和对齐标注；不支持自定义/代理或其他类型。");
        if (dimension.OwnerId != currentSpace)
            throw new NotSupportedException("不是当前空间顶层标注。");
        if (dimension.Annotative == AnnotativeStates.True || dimension.DynamicDimension)
            throw new NotSupportedException("注释性或动态标注不在首版范围。");
        // Null or empty text passes. Any other text throws, including "<>" or whitespace. Escape
        // makes that text visible in the message.
        if (!string.IsNullOrEmpty(dimension.DimensionText))
            throw new NotSupportedException($"存在非空覆盖文字（包含 <>、空格和说明），不能自动清除覆盖再合并。原文：{Escape(dimension.DimensionText)}");
        if (dimension.HasFields)
            throw new NotSupportedException("含字段，不能重建并删除原标注。");
        using var reactors = dimension.GetPersistentReactorIds();
        if (reactors.Count > 0)
            throw new NotSupportedException("存在持久反应器或关联关系，首版不重建该关系。");
        if (!dimension.ExtensionDictionary.IsNull)
            throw new NotSupportedException("存在扩展字典或关联状态，首版保留原对象并拒绝合并。");
        using var xData = dimension.XData;
        // A null XData buffer passes the check, and so does an empty one.
        if (xData is not null && xData.AsArray().Length > 0)
            throw new NotSupportedException("存在 XData（包括 DSTYLE 个体覆盖），首版不重建该附加状态。");
        var layer = (LayerTableRecord)transaction.GetObject(dimension.LayerId, OpenMode.ForRead);
        if (layer.IsLocked)
            throw new NotSupportedException("标注所在图层已锁定，不解锁或部分合并。");
    }

    internal static (Point3d First, Point3d Second, Point3d DimensionLine) GetPoints(Dimension dimension)
        => dimension switch
        {
            RotatedDimension rotated => (rotated.XLine1Point, rotated.XLine2Point, rotated.DimLinePoint),
            AlignedDimension aligned => (aligned.XLine1Point, aligned.XLine2Point, aligned.DimLinePoint),
            _ => throw new NotSupportedException("不支持的标注类型。")
        };

    internal static ChainPoint Point(Point3d point) => new(point.X, point.Y, point.Z);
    internal static ChainPoint Point(Vector3d vector) => new(vector.X, vector.Y, vector.Z);
    internal static Point3d NativePoint(ChainPoint point) => new(point.X, point.Y, point.Z);
    private static string Escape(string value) => value
        .Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n")
        .Replace("\t", "\\t").Replace(" ", "\\u0020");
}
