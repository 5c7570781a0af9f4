using System;

namespace SoldaTor.HttpApi.Models;

/// <summary>
/// 用户信息返回结果
/// </summary>
public sealed class UserInfoResponse
{
    /// <summary>
    /// ID
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// 账户
    /// </summary>
    public string Account { get; set; }

    /// <summary>
    /// 真实名
    /// </summary>
    public string RealName { get; set; }

    /// <summary>
    /// 昵称
    /// </summary>
    public string NickName { get; set; }

    /// <summary>
    /// 头像
    /// </summary>
    public string Avatar { get; set; }

    /// <summary>
    /// 手机
    /// </summary>
    public string Phone { get; set; }

    /// <summary>
    /// 邮箱
    /// </summary>
    public string Email { get; set; }

    /// <summary>
    /// 性别
    /// </summary>
    public GenderEnum Sex { get; set; }

    /// <summary>
    /// 年龄
    /// </summary>
    public int Age { get; set; }

    /// <summary>
    /// 生日
    /// </summary>
    public DateTime? Birthday { get; set; }

    /// <summary>
    /// 账号 888管理员 999超级管理员 777普通成员 666会员制用户
    /// </summary>
    public AccountTypeEnum AccountType { get; set; }

    /// <summary>
    /// 状态
    /// </summary>
    public StatusEnum Status { get; set; }

    /// <summary>
    /// 组织机构 ID
    /// </summary>
    public long OrgId { get; set; }

    /// <summary>
    /// 组织机构名称
    /// </summary>
    public string OrgName { get; set; }

    /// <summary>
    /// 职务名称
    /// </summary>
    public string PosName { get; set; }

    /// <summary>
    /// 角色名称集合
    /// </summary>
    public string RoleName { get; set; }

    /// <summary>
    /// 工号
    /// </summary>
    public string JobNum { get; set; }

    /// <summary>
    /// 办公电话
    /// </summary>
    public string OfficePhone { get; set; }

    /// <summary>
    /// 详细地址
    /// </summary>
    public string Address { get; set; }

    /// <summary>
    /// 个人简介
    /// </summary>
    public string Introduction { get; set; }

    /// <summary>
    /// 个性签名
    /// </summary>
    public string Signature { get; set; }

    /// <summary>
    /// 语言
    /// </summary>
    public string LangCode { get; set; }

    /// <summary>
    /// 用户系统首页
    /// </summary>
    public string Homepage { get; set; }

    /// <summary>
    /// 租户ID
    /// </summary>
    public long? TenantId { get; set; }

    /// <summary>
    /// 最后登录IP
    /// </summary>
    public string LastLoginIp { get; set; }

    /// <summary>
    /// 最后登录地址
    /// </summary>
    public string LastLoginAddress { get; set; }

    /// <summary>
    /// 最后登录时间
    /// </summary>
    public DateTime? LastLoginTime { get; set; }

    /// <summary>
    /// 最后登录设备
    /// </summary>
    public string LastLoginDevice { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreateTime { get; set; }
}
