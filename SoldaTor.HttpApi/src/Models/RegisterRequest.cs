namespace SoldaTor.HttpApi.Models;

/// <summary>
/// 用户注册请求
/// </summary>
public sealed class RegisterRequest
{
    /// <summary>
    /// 邮箱 （必填）
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// 邮箱验证码 （必填）
    /// </summary>
    public string EmailCode { get; set; } = string.Empty;

    /// <summary>
    /// 密码 （必填）
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// 用户昵称
    /// </summary>
    public string? NickName { get; set; }

    /// <summary>
    /// 租户ID （可选，填入表示邀请码注册）
    /// </summary>
    public long? TenantId { get; set; }

    /// <summary>
    /// 团队ID （可选，填入表示邀请码注册）
    /// </summary>
    public long? WayId { get; set; }
}
