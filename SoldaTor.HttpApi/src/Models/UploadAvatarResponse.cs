namespace SoldaTor.HttpApi.Models;

/// <summary>
/// 头像上传响应
/// </summary>
public sealed class UploadAvatarResponse
{
    /// <summary>
    /// 头像访问地址（相对路径）
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// 文件名
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// 文件后缀
    /// </summary>
    public string Suffix { get; set; }

    /// <summary>
    /// 文件大小（KB）
    /// </summary>
    public long SizeKb { get; set; }

    /// <summary>
    /// 附件记录ID
    /// </summary>
    public long Id { get; set; }
}
