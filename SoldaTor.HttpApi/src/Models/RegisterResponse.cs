namespace SoldaTor.HttpApi.Models;

/// <summary>
/// 用户注册响应
/// </summary>
public sealed class RegisterResponse
{
    /// <summary>
    /// 注册成功的用户ID
    /// </summary>
    public long Id { get; set; }
}
