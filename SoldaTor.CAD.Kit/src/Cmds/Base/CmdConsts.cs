/*
 * Holds the display names of the command groups as string constants, plus a GroupOrder list that
 * sets the order of all ten groups, from BasicInfo first to Toolbox last.
 */
namespace SoldaTor.CAD.Kit.Cmds.Base;

public static class CmdConsts
{
    /// <summary>
    /// Changing a value here also changes the matching GroupOrder entry, because the list refers to
    /// these constants.
    /// </summary>
    public const string BasicInfo = "基础信息";
    public const string Boundary = "轮廓";
    public const string DoorWindowOpening = "门窗洞口";
    public const string NodeLine = "节点线";
    public const string Accessory = "辅配件";
    public const string ColumnBeam = "柱梁轴线";
    public const string Panel = "板";
    public const string ShouBian = "收边";
    public const string Upload = "上传到DMS";
    public const string Toolbox = "辅助工具";

    /// <summary>
    /// 命令分组排序列表
    /// </summary>
    public static readonly IReadOnlyList<string> GroupOrder =
    [
        BasicInfo,
        Boundary,
        DoorWindowOpening,
        NodeLine,
        Accessory,
        ColumnBeam,
        Panel,
        ShouBian,
        Upload,
        Toolbox,
    ];
}
