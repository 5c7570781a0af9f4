/*
 * Declares the built-in catalog of CAD commands as immutable tools nested in groups, which are
 * nested in pages, and builds them once into a static list. Each tool derives its button size from
 * its large flag, and its tooltip from its title, its command text and an optional disabled
 * reason. Find searches pages, groups and tools in declaration order and returns the first tool
 * with a matching id, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.OperateWizard.Toolsets;

/// <summary>
/// A discoverable command.
/// </summary>
public sealed class CadToolsetTool(string id, string icon, string title, bool large)
{
    /// <summary>
    /// Ids need not be unique: "table" appears in both the Drafting/Text and the Drafting/Table
    /// groups.
    /// </summary>
    public string Id { get; } = id;

    public string Icon { get; } = icon;

    public string Title { get; } = title;

    public bool IsLarge { get; } = large;

    /// <summary>
    /// Large tools get 40-unit buttons and small ones 23, so icons come to 33.6 and 19.32.
    /// </summary>
    public double ButtonSize => IsLarge ? 40 : 23;
    public double IconSize => ButtonSize * 0.84;

    /// <summary>
    /// Only these two ids are disabled, and each of them gains its reason as a third tooltip line.
    /// </summary>
    public string? DisabledReason =>
        Id is "mleaderedit" or "mleaderedit.remove" ? "特殊选项入口尚未接入" : null;

    /// <summary>
    /// The command text: mapped for dotted ids, otherwise the id upper-cased, e.g. "pline" gives
    /// "PLINE".
    /// </summary>
    public string CommandText => Id switch { "point.multiple" => "MULTIPLE → POINT", "zoom.extents" => "ZOOM → Extents", "mleaderedit.remove" => "MLEADEREDIT → Remove", "mleaderedit" => "MLEADEREDIT → Add", _ => Id.ToUpperInvariant() };

    /// <summary>
    /// Tooltip is the title, then the command text, then the disabled reason on a third line if any.
    /// </summary>
    public string Tooltip =>
        $"{Title}\n{CommandText}{(DisabledReason is null ? "" : $"\n{DisabledReason}")}";
}

/// <summary>
/// Tools keep the order given here, and the layout template and the view models carry that order
/// through to display.
/// </summary>
public sealed class CadToolsetGroup(string id, string title, params CadToolsetTool[] tools)
{
    public string Id { get; } = id;
    public string Title { get; } = title;
    public IReadOnlyList<CadToolsetTool> Tools { get; } = tools;
}

/// <summary>
/// Group ids in the catalog start with their page id, e.g. "Drafting/Draw" under "Drafting", though
/// nothing here enforces it.
/// </summary>
public sealed class CadToolsetPage(string id, string title, params CadToolsetGroup[] groups)
{
    public string Id { get; } = id;
    public string Title { get; } = title;
    public IReadOnlyList<CadToolsetGroup> Groups { get; } = groups;
}

public static class CadToolsetsCatalog
{
    /// <summary>
    /// Built once by the static initializer, so every caller shares the same instances.
    /// </summary>
    public static IReadOnlyList<CadToolsetPage> Pages { get; } = CreatePages();

    /// <summary>
    /// Searches linearly on each call; for the duplicated "table" id it returns the Drafting/Text
    /// tool, because that group comes before Drafting/Table.
    /// </summary>
    public static CadToolsetTool? Find(string id) =>
        Pages.SelectMany(p => p.Groups).SelectMany(g => g.Tools).FirstOrDefault(t => t.Id == id);

    private static IReadOnlyList<CadToolsetPage> CreatePages() =>
CatalogData();

 /// <summary>
 /// Tool arguments are id, icon, title and large flag, so the pline entry is a large tool with icon
 /// "Polyline", CommandText "PLINE", and a tooltip of its title followed by "PLINE". Modeling tools
 /// reuse drafting icon names, e.g. cylinder shows "Circle" and union shows "Join". The bare new
 /// expressions resolve to groups inside a page and to tools inside a group from the params
 /// parameter types of those constructors.
 /// </summary>
 private static IReadOnlyList<CadToolsetPage> CatalogData() => new CadToolsetPage[]
        {
            new("Drafting", "绘图",
                new("Drafting/Draw", "绘图",
                    new("line", "Line", "直线", true), new("pline", "Polyline", "多段线", true),
                    new("circle", "Circle", "圆", true), new("rectang", "Rectangle", "矩形", true),
                    new("arc", "Arc", "圆弧", false), new("spline", "Spline", "样条曲线", false),
                    new("xline", "XLine", "构造线", false), new("ray", "Ray", "射线", false),
                    new("ellipse", "Ellipse", "椭圆", false), new("polygon", "Polygon", "多边形", false),
                    new("point.multiple", "Point", "多点", false), new("donut", "Donut", "圆环", false),
                    new("revcloud", "RevCloud", "修订云线", false), new("region", "Region", "面域", false),
                    new("wipeout", "Wipeout", "区域覆盖", false)),
                new("Drafting/Hatch", "填充",
                    new("hatch", "Hatch", "填充", true), new("gradient", "Gradient", "渐变色", true),
                    new("boundary", "Boundary", "边界", true)),
                new("Drafting/Block", "图块",
                    new("block", "BlockCreate", "创建块", true), new("insert", "Insert", "插入块", true),
                    new("bedit", "BlockEdit", "块编辑器", true), new("attdef", "AttDef", "定义属性", true)),
                new("Drafting/Modify", "修改",
                    new("move", "Move", "移动", true), new("copy", "Copy", "复制", false),
                    new("rotate", "Rotate", "旋转", false), new("trim", "Trim", "修剪", false),
                    new("fillet", "Fillet", "圆角", false), new("arrayrect", "ArrayRect", "矩形阵列", false),
                    new("mirror", "Mirror", "镜像", false), new("scale", "Scale", "缩放", false),
                    new("extend", "Extend", "延伸", false), new("offset", "Offset", "偏移", false),
                    new("arraypolar", "ArrayPolar", "环形阵列", false), new("stretch", "Stretch", "拉伸", false),
                    new("chamfer", "Chamfer", "倒角", false), new("explode", "Explode", "分解", false),
                    new("break", "Break", "打断", false), new("join", "Join", "合并", false),
                    new("erase", "Erase", "擦除", false), new("lengthen", "Lengthen", "拉长", false),
                    new("matchprop", "MatchProp", "特性匹配", false)),
                new("Drafting/Text", "文字",
                    new("text", "Text", "单行文字", true), new("mtext", "MText", "多行文字", true),
                    new("table", "Table", "表格", false), new("find", "Search", "查找和替换", false)),
                new("Drafting/Dimension", "标注",
                    new("dimlinear", "DimLinear", "线性", true), new("dimaligned", "DimAligned", "对齐", true),
                    new("dimradius", "DimRadius", "半径", false), new("dimdiameter", "DimDiameter", "直径", false),
                    new("dimangular", "DimAngular", "角度", false), new("dimarc", "DimArc", "弧长", false),
                    new("dimordinate", "DimOrdinate", "坐标标注", false), new("dimbaseline", "DimBaseline", "基线", false),
                    new("dimcontinue", "DimContinue", "继续", false), new("qdim", "QDim", "快速标注", false)),
                new("Drafting/Leader", "引线",
                    new("mleader", "MLeader", "多重引线", true), new("mleaderedit", "AddLeader", "添加引线", false),
                    new("mleaderedit.remove", "RemoveLeader", "删除引线", false), new("mleaderalign", "AlignLeaders", "对齐", false)),
                new("Drafting/Table", "表格",
                    new CadToolsetTool("table", "Table", "表格", true)),
                new("Drafting/Parametric", "参数化",
                    new("autoconstrain", "Constraint", "自动约束", true),
                    new("gccoincident", "Coincident", "重合", false), new("gcparallel", "Parallel", "平行", false),
                    new("gcperpendicular", "Perpendicular", "垂直", false), new("gchorizontal", "Horizontal", "水平", false),
                    new("gcvertical", "Vertical", "垂直", false), new("gctangent", "Tangent", "相切", false),
                    new("gcconcentric", "Concentric", "同心", false), new("gcequal", "Equal", "相等", false))),
            new("Modeling", "建模",
                new("Modeling/Primitives", "基本体",
                    new("box", "Blocks", "长方体", true), new("cylinder", "Circle", "圆柱体", true),
                    new("pyramid", "Polygon", "棱锥体", true), new("sphere", "Ellipse", "球体", false),
                    new("torus", "Donut", "圆环体", false), new("cone", "Arc", "圆锥体", false)),
                new("Modeling/Solid", "实体操作",
                    new("extrude", "Extend", "拉伸", true), new("revolve", "Rotate", "旋转", true),
                    new("sweep", "Spline", "扫掠", false), new("loft", "Offset", "放样", false)),
                new("Modeling/Boolean", "布尔运算",
                    new("union", "Join", "并集", true), new("subtract", "Trim", "差集", true),
                    new("intersect", "Region", "相交", true)),
                new("Modeling/View", "视图",
                    new("3dorbit", "Orbit", "三维动态观察", true), new("zoom.extents", "ZoomExtents", "范围缩放", true))),
        };
}
