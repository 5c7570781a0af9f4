using System.Text.Json.Serialization;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.HttpApi.Models;

#region 验证码
/// <summary>
/// 验证码响应模型
/// </summary>
public sealed class CaptchaResponse
{
    /// <summary>
    /// 验证码 ID
    /// </summary>
    [JsonPropertyName("id")]
    public string CodeId { get; set; } = string.Empty;


    /// <summary>
    /// 验证码图片展示数据
    /// </summary>
    [JsonPropertyName("img")]
    public string ImageData { get; set; } = string.Empty;
}

#endregion

#region 客户端登录模型

/// <summary>
/// 登录请求模型
/// </summary>
public sealed class LoginRequest
{
    /// <summary>
    /// 企业ID
    /// </summary>
    public long? TenantId { get; set; }

    /// <summary>
    /// 验证码 ID
    /// </summary>
    public long CodeId { get; set; }

    /// <summary>
    /// 账号
    /// </summary>
    public string Account { get; set; } = string.Empty;

    /// <summary>
    /// 密码
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// 验证码
    /// </summary>
    public string? Code { get; set; }
}

#endregion

#region 云端公共库模型

/// <summary>
/// 云端公共库下载地址请求模型
/// </summary>
public sealed class CloudLibraryDownloadUrlsRequest
{
    /// <summary>
    /// These fields are serialised as the JSON body of the download-urls request.
    /// </summary>
    public string LibrarySpaceId { get; set; } = string.Empty;
    public List<string> Paths { get; set; } = [];
    /// <summary>
    /// The client sets both schema versions to 2 before sending.
    /// </summary>
    public int ClientResourceSchemaVersion { get; set; }
    public int ClientManifestSchemaVersion { get; set; }
    /// <summary>
    /// When null, the request carries no snapshot pin.
    /// </summary>
    public string? SnapshotPublishId { get; set; }
}
#endregion

#region 找回密码模型
/// <summary>
/// Request body for sending a password-reset code. The channel defaults to "Email" unless the
/// caller sets another.
/// </summary>
public sealed class SendResetCodeRequest
{
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// This default must match a channel name the server accepts for sending codes.
    /// </summary>
    public string Channel { get; set; } = "Email";
}

/// <summary>
/// 重置密码请求
/// </summary>
public sealed class ResetPasswordRequest
{
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// This should name the same channel used to send the code, since it is checked together with
    /// the code.
    /// </summary>
    public string Channel { get; set; } = "Email";
    public string Code { get; set; } = string.Empty;
    public string PasswordNew { get; set; } = string.Empty;
}
#endregion

#region 个人中心模型

/// <summary>
/// 修改密码请求
/// </summary>
public sealed class ChangePasswordRequest
{
    /// <summary>
    /// The old password is sent with the new one so the server can confirm the user before the
    /// change.
    /// </summary>
    public string PasswordOld { get; set; } = string.Empty;
    public string PasswordNew { get; set; } = string.Empty;
}

#endregion

#region 换绑邮箱相关

/// <summary>
/// 登录状态换绑邮箱请求模型
/// </summary>
public sealed class ChangeEmailRequest
{
    /// <summary>
    /// The account password is required together with the code sent to the new address.
    /// </summary>
    public string Password { get; set; } = string.Empty;
    public string NewEmail { get; set; } = string.Empty;
    public string NewEmailCode { get; set; } = string.Empty;
}

#endregion
#region 心跳相关模型

/// <summary>
/// 心跳响应模型
/// 包含心跳状态和在线状态信息
/// </summary>
public sealed class HeartbeatResponse
{
    /// <summary>
    /// 用户ID
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// 是否在线
    /// </summary>
    public bool IsOnline { get; set; }

    /// <summary>
    /// 服务器时间戳（ISO格式）
    /// </summary>
    public string ServerTime { get; set; } = string.Empty;

    /// <summary>
    /// 最后心跳时间（ISO格式）
    /// </summary>
    public string LastHeartbeatTime { get; set; } = string.Empty;
}

#endregion
