/*
 * Data classes for the component library tree and its filters: a node tag pairs a node type with
 * the component models under it, and the configuration holds recent searches plus per-major
 * filters built from control entries and their values.
 */
using System.Collections.Generic;

public class TreeNodeTagModel
{
    public TreeNodeType_Enum TreeNodeType { get; set; }

    /// <summary>
    /// 远端库中的文件会存储在数据库中，但近端库暂时从磁盘读取
    /// </summary>
    public List<ComLibModel> AllChildComLibModels { get; set; }

    /// <summary>
    /// Stores the given list reference itself, so later changes to that list show through this tag.
    /// </summary>
    public TreeNodeTagModel(TreeNodeType_Enum treeNodeType, List<ComLibModel> allChildComLibModels)
    {
        TreeNodeType = treeNodeType;
        AllChildComLibModels = allChildComLibModels;
    }
}

public class ComLibCfg
{
    /// <summary>
    /// 最近搜索记录
    /// </summary>
    public string RecentSearches { get; set; }

    public List<ComFilterConfig> ComFilterConfigs { get; set; }
}

public class ComFilterConfig
{
    public string MajorName { get; set; }
    public int Index { get; set; }
    public string MajorCode { get; set; }

    public List<ControlInfo> ControlInfos { get; set; }
}

public class ControlInfo
{
    public string ControlType { get; set; }

    public string Text { get; set; }

    public string ControlLableName { get; set; }

    public List<string> FilterValues { get; set; }
}
