using System;

namespace AlbeDor.Core
{
    public enum LcValueType
    {
        /// <summary>
        /// Kinds of stored values.
        /// </summary>
        Boolean,
        Integer,
        Float,
        String,
        Json,
        Xml,
        DateTime,
        ByteArray,
    }
    //参数类型
    public enum RevitParameterType
    {
        //无效 
        Invalid = -1,
        //文本
        Text = 1,
        /// <summary>
        /// 多行文字
        /// </summary>
        MultilineText = 2,
        /// <summary>
        /// 表示任意整数（没有单位）的参数类型
        /// </summary>
        Integer = 3,
        /// <summary>
        /// 数字
        /// </summary>
        Number = 4,
        /// <summary>
        /// 表示任意长度的参数类型
        /// </summary>
        Length = 5,
        /// <summary>
        /// 表示任意区域的参数类型
        /// </summary>
        Area = 6,
        /// <summary>
        /// 表示任意容量的参数类型
        /// </summary>
        Volume = 7,
        /// <summary>
        /// 表示任意角度的参数类型
        /// </summary>
        Angle = 8,
        /// <summary>
        /// 表示任意斜度的参数类型
        /// </summary>
        Slope = 9,
        /// <summary>
        /// 表示任意货币的参数类型
        /// </summary>
        Currency = 10,
        /// <summary>
        /// 表示任意 URL 的参数类型
        /// </summary>
        URL = 11,
        /// <summary>
        /// 表示任意材料的参数类型
        /// </summary>
        Material = 12,
        /// <summary>
        /// 表示任意图像的参数类型
        /// </summary>
        Image = 13,
        /// <summary>
        /// 表示“是/否”值的参数类型
        /// </summary>
        YesNo = 14,
        /// <summary>
        /// 表示家族类型参数的类型。 对于此参数类型，ParameterEntry.AsElementId 将返回 ElementId。
        /// </summary>
        FamilyType = 15,

        /// <summary>
        /// 单位部分（力）
        /// </summary>
        Force = 100,
        /// <summary>
        /// 表示力矩的参数类型
        /// </summary>
        Moment = 101,
        /// <summary>
        /// 表示应力的参数类型
        /// </summary>
        Stress = 102,
        /// <summary>
        /// 表示单位重量的参数类型
        /// </summary>
        UnitWeight = 103,
        /// <summary>
        /// 表示任意质量密度的参数类型
        /// </summary>
        MassDensity = 104,
        /// <summary>
        /// 暖通空调（风量）
        /// </summary>
        HVACAirflow = 200,
        /// <summary>
        /// 表示暖通空调功率的参数类型
        /// </summary>
        HVACPower = 201,
        /// <summary>
        /// 表示暖通空调压力的参数类型
        /// </summary>
        HVACPressure = 202,
        /// <summary>
        /// 表示暖通空调温度的参数类型
        /// </summary>
        HVACTemperature = 203,
        /// <summary>
        /// 表示暖通空调粗糙度的参数类型
        /// </summary>
        HVACRoughness = 204,
        /// <summary>
        /// 表示暖通空调传热系数的参数类型
        /// </summary>
        HVACCoefficientOfHeatTransfer = 205,
        /// <summary>
        /// 表示暖通空调热阻的参数类型
        /// </summary>
        HVACThermalResistance = 206,
        /// <summary>
        /// 表示暖通空调粘度的参数类型
        /// </summary>
        HVACViscosity = 207,
        /// <summary>
        /// 表示暖通空调得热的参数类型
        /// </summary>
        HVACHeatGain = 208,
        /// <summary>
        /// 表示暖通空调风管尺寸的参数类型
        /// </summary>

        HVACDuctSize = 209,
        /// <summary>
        /// 表示暖通截面的参数类型
        /// </summary>
        HVACCrossSection = 210,
        /// <summary>
        /// 表示暖通导热系数的参数类型
        /// </summary>
        HVACThermalConductivity = 211,
        /// <summary>
        /// 表示暖通比热的参数类型
        /// </summary>
        HVACSpecificHeat = 212,
        /// <summary>
        /// 表示暖通导磁率因子的参数类型
        /// </summary>
        HVACPermeability = 213,
        /// <summary>
        /// 表示暖通电阻率的参数类型
        /// </summary>
        HVACElectricalResistivity =214,

        /// <summary>
        /// 电器参数（电器电力）
        /// </summary>
        ElectricalPower= 300,
        /// <summary>
        /// 表示电气电流的参数类型
        /// </summary>
        ElectricalCurrent = 301,
        /// <summary>
        /// 表示电气电动势的参数类型
        /// </summary>
        ElectricalVoltage = 302,
        /// <summary>
        /// 表示电气频率的参数类型
        /// </summary>
        ElectricalFrequency = 303,
        /// <summary>
        /// 表示电气照度的参数类型
        /// </summary>
        ElectricalIlluminance = 304,
        /// <summary>
        /// 表示电气光通量的参数类型
        /// </summary>
        ElectricalLuminousFlux = 305,
        /// <summary>
        /// 表示电气瓦数的参数类型
        /// </summary>
        ElectricalWattage = 306,
        /// <summary>
        /// 表示电气视在功率的参数类型
        /// </summary>
        ElectricalApparentPower = 307,
        /// <summary>
        /// 表示电气功率密度的参数类型
        /// </summary>
        ElectricalPowerDensity = 308,

        /// <summary>
        /// 管道参数（管道流量）
        /// </summary>
        PipingFlow= 400,
        /// <summary>
        /// 表示管压力的参数类型
        /// </summary>
        PipingPressure = 401,
        /// <summary>
        /// 表示管温度的参数类型
        /// </summary>
        PipingTemperature = 402,
        /// <summary>
        /// 表示管尺寸的参数类型
        /// </summary>
        PipingSize = 403,
        /// <summary>
        /// 表示管速度的参数类型
        /// </summary>
        PipingVelocity = 404,
        /// <summary>
        /// 表示管绝缘厚度的参数类型
        /// </summary>
        PipingInsulationThickness = 405,
        /// <summary>
        /// 表示管密度的参数类型
        /// </summary>
        PipingDensity = 406,
        /// <summary>
        /// 表示管粘度的参数类型
        /// </summary>
        PipingViscosity = 407,

        /// <summary>
        /// Energy and thermal quantities.
        /// </summary>
        Energy= 500,
        ThermalConductivity = 501,
        SpecificHeat = 502,
        ThermalResistance = 503,
        Permeability = 504,

        /// <summary>
        /// Electrical and reinforcement quantities.
        /// </summary>
        NumberOfPoles = 600,
        NumberOfPhases = 601,
        LoadClassification = 602,
        ReinforcementVolume = 603,
        ReinforcementLength = 604,
        ReinforcementArea = 605,

        /// <summary>
        ///模型文本
        /// </summary>
        ModelText = 700,
        /// <summary>
        /// 标签
        /// </summary>
        Label = 701,
        /// <summary>
        /// 图纸名称
        /// </summary>
        SheetName = 702,
        /// <summary>
        /// 图纸编号
        /// </summary>
        SheetNumber = 703
    }

    /// <summary>
    /// 楼层类型
    /// </summary>
    public enum LcLevelType
    {
        /// <summary>
        /// Kinds of floor level.
        /// </summary>
        RFloor = 0,
        Floor = 1,
        BFloor = 2,
        /// <summary>The site (场地) level.</summary>
        Site = 3,
    }

    /// <summary>
    /// 线宽
    /// </summary>
    public enum LineWeight
    {
        /// <summary>
        /// Line weights; ByLayer, ByBlock and Default come first, then the widths in ascending
        /// order, with each index 3 above ByLayer.
        /// </summary>
        ByLayer = 0,
        ByBlock = 1,
        Default = 2,
        LW000 = 3,
        LW005 = 4,
        LW009 = 5,
        LW013 = 6,
        LW015 = 7,
        LW018 = 8,
        LW020 = 9,
        LW025 = 10,
        LW030 = 11,
        LW035 = 12,
        LW040 = 13,
        LW050 = 14,
        LW053 = 15,
        LW060 = 16,
        LW070 = 17,
        LW080 = 18,
        LW090 = 19,
        LW100 = 20,
        LW106 = 21,
        LW120 = 22,
        LW140 = 23,
        LW158 = 24,
        LW200 = 25,
        LW211 = 26,
    }

    /// <summary>
    /// 日志类型
    /// </summary>
    public enum LogType
    {
        /// <summary>
        /// Error is 0, and lower values are more severe.
        /// </summary>
        Error = 0,
        Warn = 1,
        Info = 2,
    }

    /// <summary>
    /// Normal is 0, the default.
    /// </summary>
    public enum Masstype
    {
        Normal = 0,
        ClearHeightControl = 1,
    }

    /// <summary>
    /// 节点状态
    /// </summary>
    [Flags]
    public enum NodeStatus : byte
    {
        /// <summary>
        /// Bit flags, so a node can be both Visible and Selected at once, e.g. 1|2 = 3; stored in
        /// one byte.
        /// </summary>
        None = 0,
        Visible = 1,
        Selected = 2,
        Highlight = 4,
        GrayShow = 8,
    }

    /// <summary>
    /// 对象变化类型
    /// </summary>
    public enum ObjectChangeType
    {
        /// <summary>
        /// Kind of change; it matches the insert, remove and set of the collection record.
        /// </summary>
        Insert = 0,
        Remove = 1,
        Set = 2,
    }

    /// <summary>
    /// 打开方式
    /// </summary>
    public enum OpenMode
    {
        /// <summary>
        /// Mode for opening an object.
        /// </summary>
        ForRead = 0,
        ForWrite = 1,
    }

    /// <summary>
    /// 多段线子项类型
    /// </summary>
    public enum PLineItemType
    {
        /// <summary>
        /// Segment kinds of a polyline.
        /// </summary>
        Line = 0,
        Arc = 1,
        RoundArc = 2,
    }

    /// <summary>
    /// 参数化曲线类型
    /// </summary>
    public enum ParamCurveType
    {
        /// <summary>
        /// Parametric curve kinds, named by the inputs they are built from.
        /// </summary>
        ArcCRAA = 0,
        ArcPALRC = 1,
        ArcPPRC = 2,
        Circle = 3,
        LinePAL = 4,
        LinePP = 5,
        PolyLineCArr = 6,
        PolyLinePArr = 7,
        Rect = 8,
    }

    /// <summary>
    /// 更新设置
    /// </summary>
    [Flags]
    public enum UpdateSettings
    {
        /// <summary>
        /// Update settings.
        /// </summary>
        OverrideProps = 0,
        OverrideNewEles = 1,
        OverrideEraseEles = 2,
        ClearGroupNewEles = 3,
        RestoreGroupEraseEles = 4,
    }

    /// <summary>
    /// 外部参照状态
    /// </summary>
    public enum XrefStatus
    {
        /// <summary>
        /// NotAnXref is 0 and means the object is not an external reference.
        /// </summary>
        NotAnXref = 0,
        Resolved = 1,
        Unloaded = 2,
        Unreferenced = 3,
        FileNotFound = 4,
        Unresolved = 5,
    }

    /// <summary>
    /// 外部参照类型
    /// </summary>
    public enum XrefType
    {
        /// <summary>
        /// Kinds of external reference file.
        /// </summary>
        Unknown = 0,
        MainFile = 1,
        DwgFile = 2,
        BitMap = 3,
        PDF = 4,
    }
}
