/*
 * Defines the public enums, value type, interface and delegates that managed callers share for
 * entity work: anchor and text placement codes, boundary kinds, result and status codes for
 * boundary setting and roof geometry, a panel dimension result, a data-node access contract, and
 * change notification callbacks. Enum members carry explicit values, so the numbers stay fixed
 * even if members are reordered.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using N = SoldaTor.CAD.AecEntity;

namespace FsAecBaseMgd
{
    public delegate void ManagedDoubleClickHandler(ObjectId entityId, string className, Point3d clickPoint);
}

namespace SoldaTor.CAD.AecEntity
{
    /// <summary>
    /// Values run column by column over a 3x3 grid: horizontal index (left 0, mid 1, right 2) times
    /// 3, plus vertical index (top 0, middle 1, bottom 2). For example, eRightMid is 2 * 3 + 1 = 7.
    /// </summary>
    public enum AnchorPosType
    {
        eLeftTop = 0,
        eLeftMid = 1,
        eLeftBottom = 2,
        eMidTop = 3,
        eMidCenter = 4,
        eMidBottom = 5,
        eRightTop = 6,
        eRightMid = 7,
        eRightBottom = 8
    }

    /// <summary>
    /// Values are not contiguous: 2 to 7 are unused, so this enum must not be treated as a dense
    /// range or used as an array index.
    /// </summary>
    public enum LayoutBoundaryTypeEnum
    {
        Wall = 0,
        Roof = 1,
        FloorDeck = 8,
        External = 9,
        NoTrespassing = 10,
        Parcel = 11
    }

    public enum BoundarySetResultMgd
    {
        Success = 0,
        InvalidIndex = 1,
        NullInput = 2,
        EmptyPoints = 3,
        InvalidPointCount = 4,
        BulgeCountMismatch = 5,
        NativeRejected = 6
    }

    public enum TextDirectionMode
    {
        AutoAlongLength = 0,
        AutoAlongWidth = 1,
        FixedAngle = 2
    }

    public enum PredefinedTextPosition
    {
        /// <summary>
        /// Custom is -1, outside the basic positions 0 to 8 and the groups in the 20s and 30s, so
        /// it cannot collide with any predefined placement.
        /// </summary>
        Custom = -1,
        Center = 0,
        TopLeft = 1,
        TopRight = 2,
        BottomLeft = 3,
        BottomRight = 4,
        TopCenter = 5,
        BottomCenter = 6,
        LeftCenter = 7,
        RightCenter = 8,
        InnerBottom = 20,
        InnerTop = 21,
        TopMost = 30,
        BottomMost = 31,
        LeftMost = 32,
        RightMost = 33
    }

    public enum TextLabelType
    {
        Number = 0,
        GeomLength = 1,
        StandardWidth = 2,
        Specification = 3,
        GeomLengthAndWidth = 4,
        UniqueNum = 5,
        ShapeType = 6,
        Tag = 7,
        Remark = 8,
        Color = 9,
        GuiBingWidth = 10,
        RelatedEntityStatus = 11,
        GuiBingLength = 12,
        Slope = 13,
        Custom = 100
    }

    public enum RoofGeometryModeMgd
    {
        Unspecified = 0,
        HorizontalProjection = 1,
        SurfaceTrueSize = 2,
    }

    public enum RoofDirectionRelationMgd
    {
        Unknown = 0,
        AlongSlope = 1,
        AcrossSlope = 2,
    }

    public enum RoofGeometryStatusMgd
    {
        Success = 0,
        NotApplicable = 1,
        UnspecifiedMode = 2,
        UnknownMode = 3,
        MissingSlopeDirection = 4,
        InvalidSlopeDirection = 5,
        InvalidLengthDirection = 6,
        UnsupportedOblique = 7,
        InvalidSlope = 8,
        InvalidGeometry = 9,
        Unrepresentable = 10,
        InvalidData = 11,
        GeometryRejected = 12
    }

    public struct PanelActualDimensionsMgd
    {
        public bool HasDimensions;
        public bool ReviewRequired;
        public RoofGeometryStatusMgd Status;
        public RoofDirectionRelationMgd Relation;
        public double Length;
        public double Width;
    }

    public interface INode
    {
        void LoadFromNode();
        AecDataNodeMgd GetOrCreateNode(string key);
        AecDataNodeMgd AddNode(string name);
        AecDataNodeMgd GetNode(string name);
        bool HasNode(string key);
    }

    namespace Linkage
    {
        /// <summary>
        /// Each member other than Unknown is a single bit, so changes combine with bitwise OR. A
        /// length change and a width change together give 1 | 2 = 3, and Unknown (0) means no bit
        /// is set.
        /// </summary>
        [Flags]
        public enum EntityChangeType : uint
        {
            Unknown = 0,
            PanelLengthChanged = 1 << 0,
            PanelWidthChanged = 1 << 1,
            PanelGripDragEnded = 1 << 2,
            PanelNumberChanged = 1 << 3
        }

        public delegate void ChangeNotificationHandler(ObjectId entityId, EntityChangeDetail detail);
    }
}
