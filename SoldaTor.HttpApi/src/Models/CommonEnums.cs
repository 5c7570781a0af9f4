using System.ComponentModel;

namespace SoldaTor.HttpApi.Models;

/// <summary>
/// 性别
/// </summary>
public enum GenderEnum
{
    /// <summary>
    /// 未知
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// 男
    /// </summary>
    Male = 1,

    /// <summary>
    /// 女
    /// </summary>
    Female = 2,
}

/// <summary>
/// 账户类型
/// </summary>
public enum AccountTypeEnum
{
    /// <summary>
    /// 会员制用户
    /// </summary>
    Member = 666,
    /// <summary>
    /// 普通成员
    /// </summary>
    NormalUser = 777,
    /// <summary>
    /// 管理员
    /// </summary>
    SysAdmin = 888,
    /// <summary>
    /// 超级管理员
    /// </summary>
    SuperAdmin = 999,

}

/// <summary>
/// 状态
/// </summary>
public enum StatusEnum
{
    /// <summary>
    /// 启用
    /// </summary>
    Enable = 1,

    /// <summary>
    /// 禁用
    /// </summary>
    Disable = 2
}

/// <summary>
/// 证件类型
/// </summary>
public enum CardTypeEnum
{
    /// <summary>
    /// 身份证
    /// </summary>
    IdCard = 0,

    /// <summary>
    /// 军官证
    /// </summary>
    PassportCard = 1,

    /// <summary>
    /// 出生证明
    /// </summary>
    BirthCard = 2,

    /// <summary>
    /// 港澳通行证
    /// </summary>
    GatCard = 3,

    /// <summary>
    /// 外国人永久居留证
    /// </summary>
    ForeignCard = 4,
    /// <summary>
    /// 驾驶证
    /// </summary>
    License = 5
}

/// <summary>
/// 登录方式
/// </summary>
public enum LoginMethodEnum
{
    /// <summary>
    /// Web 登录
    /// </summary>
    [Description("web")]
    Web = 0,
    /// <summary>
    /// 客户端登录
    /// </summary>
    [Description("client")]
    Client = 1,
    /// <summary>
    /// 客户端插件登录
    /// </summary>
    [Description("plugin")]
    Plugin = 2,
}
