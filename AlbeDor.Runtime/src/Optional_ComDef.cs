using AlbeDor.Core;

/// <summary>
/// Row type for the optional-component table read through LocalDbInfo.OptionalComEleRepos.
/// </summary>
public class Optional_ComDef
{
    /// <summary>
    /// 这个uuid是侧边选项栏的ID，也就是自定义组织出来的侧边选项ID
    /// UUId 是可选构件的ID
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

    public Optional_ComDef() { }
}
