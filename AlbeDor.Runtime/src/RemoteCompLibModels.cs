using System.Collections.Generic;


/// <summary>
/// One remote catalog entry with its licensing, download permission and local install state.
/// CanDownload starts as true until set otherwise.
/// </summary>
public class RemoteComponentItemInfo
{
    /// <summary>
    /// 远端构件数据源类型。
    /// </summary>
    public string SourceType { get; set; }
    /// <summary>
    /// 远端用户权限等级。
    /// </summary>
    public string UserType { get; set; }
    /// <summary>
    /// 目录中的稳定构件 id，可对应目录项 Id，也可与下载 relativePath 保持一致。
    /// </summary>
    public string CatalogId { get; set; }
    /// <summary>
    /// 构件归属企业编号；个人或普通构件可为空。
    /// </summary>
    public string CompanyId { get; set; }
    /// <summary>
    /// 远端构件编号，用于查询详情和下载链接。
    /// </summary>
    public string ItemId { get; set; }
    /// <summary>
    /// 当前构件版本编号；历史版本可由详情接口查询。
    /// </summary>
    public string VersionId { get; set; }
    /// <summary>
    /// 构件库内部唯一标识，用于本地映射、收藏和授权记录。
    /// </summary>
    public string ComponentUuid { get; set; }
    /// <summary>
    /// 构件专业编码；为空表示通用构件。
    /// </summary>
    public string MajorCode { get; set; }
    /// <summary>
    /// 构件原始名称。
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// 界面展示名称；为空时回退到 Name。
    /// </summary>
    public string DisplayName { get; set; }
    /// <summary>
    /// 构件描述。
    /// </summary>
    public string Description { get; set; }
    /// <summary>
    /// 构件大类编码。
    /// </summary>
    public string Category { get; set; }
    /// <summary>
    /// 构件大类名称。
    /// </summary>
    public string CategoryName { get; set; }
    /// <summary>
    /// 构件小类名称。
    /// </summary>
    public string SubCategoryName { get; set; }
    /// <summary>
    /// 远端返回的构件文件名。
    /// </summary>
    public string FileName { get; set; }
    /// <summary>
    /// 当前版本号。
    /// </summary>
    public string VersionNo { get; set; }
    /// <summary>
    /// 远端文件哈希，用于判断是否需要重新下载。
    /// </summary>
    public string RemoteHashCode { get; set; }
    /// <summary>
    /// 本地安装文件哈希。
    /// </summary>
    public string LocalHashCode { get; set; }
    /// <summary>
    /// 构件库名称。
    /// </summary>
    public string LibName { get; set; }
    /// <summary>
    /// 本地安装目录。
    /// </summary>
    public string LocalPath { get; set; }
    /// <summary>
    /// 相对于构件根目录的下载路径。
    /// </summary>
    public string RelativePath { get; set; }
    /// <summary>
    /// 本地安装文件路径。
    /// </summary>
    public string LocalFilePath { get; set; }
    /// <summary>
    /// 下载权限标记。
    /// </summary>
    public string DownloadPermission { get; set; }
    /// <summary>
    /// 下载权限说明。
    /// </summary>
    public string AccessMessage { get; set; }
    /// <summary>
    /// 授权状态。
    /// </summary>
    public string EntitlementStatus { get; set; }
    /// <summary>
    /// 授权类型。
    /// </summary>
    public string GrantType { get; set; }
    /// <summary>
    /// 授权说明。
    /// </summary>
    public string EntitlementMessage { get; set; }
    /// <summary>
    /// 是否为公开构件。
    /// </summary>
    public bool IsPublic { get; set; }
    /// <summary>
    /// 是否为免费构件。
    /// </summary>
    public bool IsFree { get; set; }
    /// <summary>
    /// 当前用户是否已有构件授权。
    /// </summary>
    public bool HasEntitlement { get; set; }
    /// <summary>
    /// 当前用户是否已购买构件。
    /// </summary>
    public bool IsPurchased { get; set; }
    /// <summary>
    /// 本地是否已安装。
    /// </summary>
    public bool IsInstalled { get; set; }
    /// <summary>
    /// 远端是否存在可用更新。
    /// </summary>
    public bool IsUpdateAvailable { get; set; }
    /// <summary>
    /// 是否允许下载。
    /// </summary>
    public bool CanDownload { get; set; } = true;

    /// <summary>
    /// 优先返回展示名称，为空时返回原始名称。
    /// </summary>
    public string DisplayNameOrName
    {
        get
        {
            // A whitespace-only DisplayName also falls back. The result is null when both names
            // are unset.
            if (!string.IsNullOrWhiteSpace(DisplayName))
            {
                return DisplayName;
            }

            return Name;
        }
    }
}

/// <summary>
/// Summary of one batch install. The counts are independent properties, and nothing here keeps
/// their sum equal to Total. Messages starts as an empty list, so it can be appended to without a
/// null check.
/// </summary>
public class RemoteComponentBatchInstallResult
{
    /// <summary>
    /// 本次需要安装的远端构件总数。
    /// </summary>
    public int Total { get; set; }
    /// <summary>
    /// 实际下载并写入本地的构件数量。
    /// </summary>
    public int DownloadedCount { get; set; }
    /// <summary>
    /// 本地已存在或不需要重复下载的构件数量。
    /// </summary>
    public int SkippedCount { get; set; }
    /// <summary>
    /// 下载或安装过程中失败的构件数量。
    /// </summary>
    public int FailedCount { get; set; }
    /// <summary>
    /// 因库隔离或授权不足被拒绝的构件数量。
    /// </summary>
    public int DeniedCount { get; set; }
    /// <summary>
    /// 可直接展示给用户的安装结果摘要。
    /// </summary>
    public string Message { get; set; }
    /// <summary>
    /// 详细结果消息列表，适合记录和后续排查。
    /// </summary>
    public List<string> Messages { get; set; } = new List<string>();
}

/// <summary>
/// Identity sent with remote library requests: CompanyId for company users, UserId for individual
/// users.
/// </summary>
public class RemoteRequestContext
{
    /// <summary>
    /// 企业用户请求构件库时传入的企业编号。
    /// </summary>
    public string CompanyId { get; set; }
    /// <summary>
    /// 个人用户请求构件库时传入的用户编号。
    /// </summary>
    public string UserId { get; set; }
    /// <summary>
    /// 账户体系中的账户编号。
    /// </summary>
    public string AccountId { get; set; }
}
