/*
 * Models one component entry in the library tree, with its category, definition data, library,
 * major, node type and remote package details; the clone methods copy these into a new model.
 */
using AlbeDor.Core;
using System.Runtime.InteropServices.ComTypes;


public class ComLibModel
{
    public Com_Category ComCategory { get; set; }
    public LcComDefJsonDataInfo LcComDefDataInfo { get; set; }
    public string LibName { get; set; }
    public string MajorCode { get; set; }
    public string MajorName { get; set; }
    public string UserType { get; set; }
    public TreeNodeType_Enum TreeNodeType { get; set; }
    /// <summary>
    /// 是否为远端构件占位节点；占位节点不写入构件缓存。
    /// </summary>
    public bool IsRemotePlaceholder { get; set; }
    /// <summary>
    /// 远端构件包信息，仅 TreeNodeType_Enum.RemoteCompLib 节点使用。
    /// </summary>
    public RemoteComponentItemInfo RemoteComponentInfo { get; set; }

    /// <summary>
    /// Clones, then replaces only the node type, so the same component can sit under another tree
    /// node while the source keeps its own type.
    /// </summary>
    public ComLibModel Clone(TreeNodeType_Enum treeNodeType)
    {
        var res = Clone();
        res.TreeNodeType = treeNodeType;
        return res;
    }

    /// <summary>
    /// Shallow copy: the LcComDefDataInfo and RemoteComponentInfo objects are shared between the
    /// clone and the source.
    /// </summary>
    public ComLibModel Clone()
    {
        return new ComLibModel()
        {
            ComCategory = this.ComCategory,
            LcComDefDataInfo = this.LcComDefDataInfo,
            LibName = this.LibName,
            MajorCode = this.MajorCode,
            MajorName = this.MajorName,
            UserType = this.UserType,
            TreeNodeType = this.TreeNodeType,
            IsRemotePlaceholder = this.IsRemotePlaceholder,
            RemoteComponentInfo = this.RemoteComponentInfo,
        };
    }
}
