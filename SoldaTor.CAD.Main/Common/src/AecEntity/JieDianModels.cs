using System.ComponentModel;

namespace SoldaTor.CAD.AecEntity.JieDianLine.DataModel
{
    /// <summary>The data of a division (joint) line, kept as JSON parts on the AecDivisionLineMgd entity.</summary>
    public class JieDianLineData
    {
        public JieDianLineBasicInfo JieDianBasicInfo { get; set; }
        public ShouBianInfos ShouBianInfos { get; set; }
    }

    public class JieDianLineBasicInfo
    {
        public string Id { get; set; }
        public string JieDianName { get; set; }
        public string ProductSystem { get; set; }
        public string JieDianSystemType { get; set; }
        public string InstallationPosition { get; set; }
        public string JieDianAlignment { get; set; }
        public string PanelQiKou { get; set; }
        public bool IsModel { get; set; }
        public string ZhongFengType { get; set; }
        public string HengFengType { get; set; }
        public string Revision { get; set; }
        public string Notes { get; set; }
    }

    public class ShouBianInfos
    {
        public List<ShouBianInfo> Items { get; set; } = new List<ShouBianInfo>();
    }

    /// <summary>One edge trim (收边) of a division line: what it is, its cross-section and how it is split.</summary>
    public class ShouBianInfo
    {
        public ShouBianBaseInfo BaseInfo { get; set; }
        public ShouBianGeometryInfo GeometryInfo { get; set; }
        public LengthSplitInfo SplitInfo { get; set; } = new LengthSplitInfo();
    }

    public class ShouBianBaseInfo
    {
        public string ShouBianNumber { get; set; }
        public string ShouBianName { get; set; }
        public string ProductSystem { get; set; }
        public string ShouBianCategory { get; set; }
        public string ShouBianThickness { get; set; }
        public string Material { get; set; }
        public string Color { get; set; }
    }

    public class ShouBianGeometryInfo
    {
        public double? ZhanKuan { get; set; }
        public string ZheWan { get; set; }
        public MinBianType MinBian { get; set; }
    }

    /// <summary>How an edge trim is cut into pieces along the line.</summary>
    public class LengthSplitInfo
    {
        public LayoutMode LayoutMode { get; set; }
        public double ExtensionLength { get; set; }
        public DivisionMode DivisionMode { get; set; }
        public double MaxSegmentLength { get; set; }
        public double SegmentDaJieLength { get; set; }
        public double ItemLength { get; set; }
        public double ItemSpacing { get; set; }
    }

    public enum LayoutMode
    {
        [Description("按长度")] Length,
        [Description("按点位")] Dot
    }

    public enum DivisionMode
    {
        [Description("平均分割")] Average,
        [Description("最大长度优先")] MaxLengthFirst
    }

    public enum MinBianType
    {
        None,
        Single,
        Double
    }

    [Flags]
    public enum JieDianLineDrawOptions
    {
        None = 0,
        ShowCenterLine = 1,
        ShowBoundaryLine = 2
    }
}
