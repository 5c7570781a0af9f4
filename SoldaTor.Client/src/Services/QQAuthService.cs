/*
 * Decides whether a QQ login may proceed. It reads the user's group list locally with the login
 * cookie, fetches the allowed group numbers from the API, and passes if any number appears in
 * both. Every outcome, exceptions included, is returned as a QQAuthResult with a user-facing
 * message rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alrato.Core.StdDot.Qqun;
using Alrato.Core.StdDot.Qqun.Models;
using SoldaTor.Client.Models;
using SoldaTor.HttpApi;
using Serilog;

namespace SoldaTor.Client.Services;

/// <summary>
/// QQ 群验证服务
/// 本地读取 QQ 群列表 → 从服务端获取授权群号列表 → 在本地完成授权群匹配
/// 不向服务端上传用户 Cookie 或用户群列表
/// </summary>
public class QQAuthService
{
    private readonly ILtClientApiClient _apiClient;
    private readonly ILogger _logger;

    public QQAuthService(ILtClientApiClient apiClient, ILogger logger)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    /// <summary>
    /// 执行 QQ 群验证
    /// 1. 本地读取当前 QQ 群列表
    /// 2. 从服务端获取授权群号列表
    /// 3. 本地求两者交集，命中任一授权群即验证通过
    /// </summary>
    public async Task<QQAuthResult> AuthenticateAsync(string cookieStr)
    {
        // A blank cookie fails before any network call.
        if (string.IsNullOrWhiteSpace(cookieStr))
            return QQAuthResult.Fail("Cookie 为空，无法验证。请重新扫码登录。");

        try
        {
            // ===== 第一阶段：本地获取用户 QQ 群列表 =====
            var client = new QqMemberClient();
            client.Login(cookieStr);

            _logger.Information("正在验证QQ登录状态...");
            List<QunMsg> userGroups;
            try
            {
                userGroups = await client.GetGroupListAsync();
            }
            catch (Exception apiEx) when (
                apiEx.Message?.IndexOf("error code", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _logger.Warning("QQ API 返回错误（Cookie 可能已失效）: {Message}", apiEx.Message);
                return QQAuthResult.Fail("QQ登录已失效，请关闭窗口后重新扫码登录。");
            }

            // An empty group list fails before the API is called.
            if (userGroups == null || !userGroups.Any())
            {
                return QQAuthResult.Fail("未能获取到您的QQ群列表。请确认您已加入至少一个群。");
            }

            _logger.Information("获取到 {Count} 个群", userGroups.Count);

            // ===== 第二阶段：获取授权群号 =====
            List<string> authorizedGroups;
            try
            {
                authorizedGroups = await _apiClient.GetAuthorizedGroupsAsync();
            }
            catch (SoldaTor.HttpApi.HttpApiClientException ex)
            {
                _logger.Warning(ex, "获取授权群号列表失败");
                return QQAuthResult.Fail("网络连接失败，无法获取授权群列表。请检查网络后重试。");
            }

            if (authorizedGroups == null || !authorizedGroups.Any())
            {
                return QQAuthResult.Fail("无法获取授权群列表。请检查网络连接后重试。");
            }

            _logger.Information("授权群号: {Groups}", string.Join(",", authorizedGroups));

            // ===== 第三阶段：本地匹配授权群 =====
            var matchedGroups = userGroups.Where(g => authorizedGroups.Contains(g.Number)).ToList();

            // Group numbers match by exact string equality, and the first match in the user's own
            // list order is the one reported.
            if (matchedGroups.Any())
            {
                var matchedGroup = matchedGroups.First(); // 取第一个匹配的群
                _logger.Information("验证通过: 群 {GroupName}({GroupNumber})",
                    matchedGroup.Name, matchedGroup.Number);
                return QQAuthResult.Success(matchedGroup.Number, matchedGroup.Name);
            }

            // Only the number of the user's groups is logged, not their names or numbers.
            _logger.Warning("验证失败: 用户不在授权群内。用户群数量: {GroupCount}", userGroups.Count);
            return QQAuthResult.Fail(
                "您不在任何授权群中，无法登录。\n" +
                "系统已在本机读取群列表并完成授权群匹配，不会展示您的群列表。\n" +
                "请先加入授权QQ群后重试。");
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from any step is reported as an expired login and asks
            // the user to scan again.
            _logger.Warning(ex, "QQ登录 Cookie 无效");
            return QQAuthResult.Fail("QQ登录已过期，请重新扫码。");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "QQ群验证异常");
            return QQAuthResult.Fail("验证过程出错：" + ex.Message);
        }
    }
}
