using System;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 布尔运算类型枚举
    /// </summary>
    public enum BoolOpType
    {
        /// <summary>
        /// 无布尔运算
        /// </summary>
        NoClip,

        /// <summary>
        /// 交集运算（Intersection）
        /// 两个多边形重叠的区域
        /// 对应 AutoCAD 中的 Intersect 命令
        /// </summary>
        Intersection,

        /// <summary>
        /// 并集运算（Union）
        /// 两个多边形的合并区域
        /// 对应 AutoCAD 中的 Union 命令
        /// </summary>
        Union,

        /// <summary>
        /// 差集运算（Difference）
        /// 从第一个多边形中减去第二个多边形的区域
        /// 对应 AutoCAD 中的 Subtract 命令
        /// </summary>
        Difference,

        /// <summary>
        /// 异或运算（Xor）
        /// 两个多边形的非重叠区域
        /// 对应 AutoCAD 中的 Xor 命令
        /// </summary>
        Xor
    }

    /// <summary>
    /// 裁剪类型枚举
    /// </summary>
    public enum ClipType
    {
        /// <summary>
        /// Unlike BoolOpType, this enum has no NoClip member, so the same operation has a different
        /// numeric value here.
        /// </summary>
        ctIntersection,
        ctUnion,
        ctDifference,
        ctXor
    }

    /// <summary>
    /// 端点类型枚举
    /// </summary>
    public enum EndType
    {
        etClosedPolygon,
        etClosedLine,
        etOpenButt,
        etOpenSquare,
        etOpenRound
    }

    public enum ExPolygonType
    {
        Tree,
        EvenOdd
    }

    /// <summary>
    /// Start and Count are read as an offset and a length in the converter's group handling.
    /// </summary>
    public struct FaceRange
    {
        public int Start;
        public int Count;
    }

    /// <summary>
    /// 填充规则枚举
    /// </summary>
    public enum FillRule
    {
        EvenOdd,
        NonZero,
        Positive,
        Negative,
    }

    /// <summary>
    /// Clipper2Lib 数据类型枚举
    /// </summary>
    public enum ClipperDataType
    {
        /// <summary>
        /// Selects whether clipping works on integer or floating-point coordinates.
        /// </summary>
        Int64,
        Double,
    }

    /// <summary>
    /// 包围盒接口
    /// </summary>
    public interface IBoundingBox
    {
        /// <summary>
        /// 包围盒
        /// </summary>
        Box2 BoundingBox { get; }

        /// <summary>
        /// 重置包围盒
        /// </summary>
        void ResetBoundingBox();
    }

    /// <summary>
    /// 带锁的集合接口
    /// </summary>
    public interface ICollectionWithLock
    {
        /// <summary>
        /// 等待解锁的委托
        /// </summary>
        WaitForUnLockDelegate WaitForUnlock { get; }

        /// <summary>
        /// 锁管理器
        /// </summary>
        CollectionLockManager LockManager { get; }

    }
    public enum Curve2dType
    {
        None,
        Point2d,
        Line2d,
        Line = Line2d,
        Rect2d,
        Arc2d,
        Circle2d,
        Spline2d,
        Polyline2d,
        Polygon2d,
        Path2d,
        Ellipse2d,
        Ray2d,
        XLine2d,
        PointLine2d,
        PCircle2d,
    }

    public enum Curve3dType
    {
        None,
        Line3d,
        Arc3d,
        Circle3d,
        CylindricalHelix3d,
        Ellipse3d,
        EllipseArc3d,
        HermiteSpline3d,
        NurbSpline3d,
        PointLine3d,
        Polyline3d,
        XLine3d
    }

    public enum ColorSpace
    {
        None,
        SRGB,
        LinearSRGB,
        /// <summary>
        /// Alpha given on a 0~255 scale.
        /// </summary>
        RGB_255,
        sRGB = SRGB,
        AlbeDor,
    }

    internal enum Direction
    {
        dRightToLeft,
        dLeftToRight
    }

    internal enum EdgeSide
    {
        esLeft,
        esRight,
    }
}
