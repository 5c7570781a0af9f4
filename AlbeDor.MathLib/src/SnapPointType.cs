/*
 * Bit flags naming the kinds of snap point, one bit each from Endpoint (1) to LineExtend (1 <<
 * 24), so a single mask can enable several kinds at once.
 */
using System;

 
namespace AlbeDor.MathLib
{
    [Flags]
    public enum SnapPointType
    {
        None = 0,
        Endpoint = 1 << 0,
        Midpoint = 1 << 1,
        Perpendicular = 1 << 2,
        Center = 1 << 3,
        Node = 1 << 4,
        Quadrant = 1 << 5,
        GeometricCenter = 1 << 6,//几何中心
        Intersection = 1 << 7,// 交点
        Insertion = 1 << 8,//插入点
        Tangent = 1 << 9,//切点
        Nearest = 1 << 10,// 最近点
        ExtensionLine = 1 << 11,//延伸线
        ParallelLine = 1 << 12,//平行线

        TangentLine = 1 << 13,//切线
        PerpendicularAndExtension = 1 << 14,//垂足和延伸线交点
        HorzVert = 1 << 15,//水平垂直
        APParentIntersect = 1 << 16,//视觉交点
        ExtensionPoint = 1 << 17,//端点的延伸点
        OrthogonalBringFoot = 1 << 18,//正交垂足
        ShortCutPoint = 1 << 19,//上一点引出的追踪线
        GridLine = 1 << 20,//网格线
        GridPoint = 1 << 21,//网格点
        NearestPer = 1 << 22,//最近点的垂足
        Extension2 = 1 << 23,//基点的延伸
        LineExtend = 1 << 24,//直线延长线
        /// <summary>
        /// All is 98047: it leaves out Insertion, HorzVert and every flag from ExtensionPoint
        /// upward, so those must be ORed in separately when wanted.
        /// </summary>
        All = Endpoint | Midpoint | Perpendicular | Center | Node | Quadrant | GeometricCenter 
               | Intersection | Tangent | Nearest | ExtensionLine | ParallelLine | TangentLine
               | PerpendicularAndExtension | APParentIntersect,
    }
}
