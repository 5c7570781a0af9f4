using AlbeDor.Core;
using System;


/// <summary>
/// Row type for the commonly used table; RecentUseTime records when the component was last used.
/// </summary>
public class CommonlyUsed_Com_Cate
{
    /// <summary>
    /// 这个uuid是侧边选项栏的ID，也就是自定义组织出来的侧边选项ID
    /// UUId 是构件的ID
    /// </summary>
    public string ComDefUUId { get; set; }
    /// <summary>
    /// 构件ID
    /// </summary>
    public string Id { get; set; }
    /// <summary>
    /// 构件名称
    /// </summary>
    public string ComDefName { get; set; }
    /// <summary>
    /// 最近使用的时间
    /// </summary>
    public DateTime RecentUseTime { get; set; }

    public CommonlyUsed_Com_Cate() { }
}
