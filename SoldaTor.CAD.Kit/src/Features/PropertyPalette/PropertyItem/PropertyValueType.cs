/*
 * Declares the integer codes that tag which kind of value a property palette item holds, grouped
 * by name into general layout and label fields and then panel, boundary, steel member and other
 * sets. Every member carries an explicit number, with 0 through 122 running without gaps and a
 * second block starting at 10001, so each member's value does not depend on where it sits in the
 * source.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    /// <summary>
    /// Numeric values are explicit, so new members must take unused numbers and existing numbers
    /// must stay as they are.
    /// </summary>
    public enum PropertyValueType
    {
        /// <summary>
        /// Normal is the zero value, so a field of this type that is never assigned, or
        /// default(PropertyValueType), reads as Normal.
        /// </summary>
        Normal = 0,

        AnchorPos = 1,

        AnchorSize = 2,

        Width = 3,

        Height = 4,

        OpeningAnchorPosType = 5,

        LabelContent = 6,

        LabelTextHeight = 7,

        OffsetX = 8,

        OffsetY = 9,

        PanelName = 10,

        BanColor = 11,

        FullPrefix = 12,

        /// <summary>
        /// CustomPrefix_1 through CustomPrefix_5 hold consecutive values 13 to 17, so for n from 1
        /// to 5 the member is (PropertyValueType)(12 + n); for example, n = 3 gives 15, which is
        /// CustomPrefix_3.
        /// </summary>
        CustomPrefix_1 = 13,

        CustomPrefix_2 = 14,

        CustomPrefix_3 = 15,

        CustomPrefix_4 = 16,

        CustomPrefix_5 = 17,

        PanelNumberSequence = 18,

        CustomSuffix = 19,

        MergeSuffix = 20,

        ShapeSuffix = 21,

        FinalDisplayNumber = 22,

        GUID = 23,

        PrimaryAxis = 24,

        BanKuan = 25,

        MaterialWidth = 26,

        BanChang = 27,

        GuiBingBanChang = 28,

        BanHou = 29,

        BanLeiXing = 30,

        PanelInstallationPosition = 31,

        PanelShapeType = 32,

        PanelIsPositivePressure = 33,

        PanelHatchColor = 34,

        PanelHatchScale = 35,

        HatchPatternName = 36,

        PanelSlopeAngle = 37,

        RoofPanelXingShi = 38,

        RoofPanelHand = 39,

        PanelMergeInfo = 40,

        BoundaryType = 41,

        IsShowBoundaryTitleLabel = 42,

        IsShowBoundarySlopeLabel = 43,

        IsShowBoundarySegmentLabel = 44,

        LeftSlope = 45,

        RightSlope = 46,

        HighEaveSlope = 47,

        BoundaryAnchorPoint = 48,

        BoundaryAnchorDimension = 49,

        BoundaryShowAnchor = 50,

        BoundaryShowTitle = 51,

        BoundaryTitleText = 52,

        BoundaryTitlePosition = 53,

        BoundaryTitleTextHeight = 54,

        BoundaryTitleDirection = 55,

        BoundaryTextStyle = 56,

        /// <summary>
        /// Id (57) and GUID (23) are separate members with different numbers, so a comparison
        /// against one never matches the other.
        /// </summary>
        Id = 57,

        JieDianName = 58,

        ProductSystem = 59,

        JieDianSystemType = 60,

        InstallationPosition = 61,

        JieDianAlignment = 62,

        DrawingScale = 63,

        PanelQiKou = 64,

        IsModel = 65,

        ZhongFengType = 66,

        HengFengType = 67,

        ShouBian = 68,

        Accessory = 69,

        ShowCenterLine = 70,

        ShowBoundaryLine = 71,

        ShouBianNumber = 72,

        ShouBianName = 73,

        ShouBianCategory = 74,

        ShouBianThickness = 75,

        Material = 76,

        Color = 77,

        ZhanKuan = 78,

        ZheWan = 79,

        MinBian = 80,

        LayoutMode = 81,

        ExtensionLength = 82,

        DivisionMode = 83,

        MaxSegmentLength = 84,

        SegmentDaJieLength = 85,

        ItemLength = 86,

        ItemSpacing = 87,

        Notes = 88,

        Area = 89,

        EdgeLabel = 90,

        AxisLineNumber = 91,

        PanelSetback = 92,

        Revision = 93,

        SecondaryAxisStart = 94,

        SecondaryAxisEnd = 95,

        OverlapLeft = 96,

        OverlapRight = 97,

        OverlapDirection = 98,

        /// <summary>
        /// The SteelMember members occupy 99 through 105 in one unbroken run.
        /// </summary>
        SteelMemberKind = 99,

        SteelMemberLeftWidth = 100,

        SteelMemberRightWidth = 101,

        SteelMemberTotalWidth = 102,

        SteelMemberDisplayMode = 103,

        SteelMemberShowFill = 104,

        SteelMemberShowWidthLabel = 105,

        /// <summary>
        /// The ShouBianLine members fill 106 to 118 without gaps, thirteen values in all.
        /// </summary>
        ShouBianLineLength = 106,

        ShouBianLineIsClosed = 107,

        ShouBianLineLeftWidth = 108,

        ShouBianLineRightWidth = 109,

        ShouBianLineShowCenterLine = 110,

        ShouBianLineShowBoundaryLine = 111,

        ShouBianLineShowText = 112,

        ShouBianLineLineLayer = 113,

        ShouBianLineTextLayer = 114,

        ShouBianLineLineColor = 115,

        ShouBianLineBoundaryColor = 116,

        ShouBianLineTextColor = 117,

        ShouBianLineSelectSpecification = 118,

        PanelWidth = 119,

        PanelWeightPerSquareMeter = 120,

        SegmentModuleLength = 121,

        /// <summary>
        /// At 122, SegmentModuleSpacing is the highest value in the gap-free run; casting any
        /// integer from 123 to 10000 to this type still compiles but matches no named member.
        /// </summary>
        SegmentModuleSpacing = 122,

        /// <summary>
        /// The values from 10001 on form a separate range from the sequential ones; new sequential
        /// members continue after 118.
        /// </summary>
        PanelActualLength = 10001,

        PanelActualWidth = 10002,

        /// <summary>
        /// RoofDimensionStatus and RoofGeometryMode continue the upper block at 10003 and 10004, so
        /// the next unused number in that block is 10005.
        /// </summary>
        RoofDimensionStatus = 10003,

        RoofGeometryMode = 10004,
    }
}
