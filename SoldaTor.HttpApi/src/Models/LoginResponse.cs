using System.Text.Json.Serialization;

namespace SoldaTor.HttpApi.Models;

/// <summary>
/// 登录 Token 响应
/// </summary>
public sealed class LoginResponse
{
    /// <summary>
    /// JWT 访问令牌
    /// </summary>
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; }

    /// <summary>
    /// 刷新令牌
    /// </summary>
    public string RefreshToken { get; set; }

    /// <summary>
    /// 用户系统首页地址
    /// </summary>
    public string Homepage { get; set; }
}
