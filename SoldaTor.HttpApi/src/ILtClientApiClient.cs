using SoldaTor.HttpApi.Models;
using SoldaTor.PublicLibrary.Contracts;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaTor.HttpApi;

/// <summary>
/// 云客户端 API 请求服务接口
/// </summary>
public interface ILtClientApiClient
{
    /// <summary>
    /// 注册令牌
    /// </summary>
    /// <param name="token"></param>
    ILtClientApiClient RegisterToken(string token);

    /// <summary>
    /// 注册基础地址
    /// </summary>
    /// <param name="baseUrl"></param>
    ILtClientApiClient RegisterBaseUrl(string baseUrl);

    /// <summary>
    /// 查询当前登录者可进入的共有库分组编码。
    /// </summary>
    /// <param name="cancellationToken">取消标记。</param>
    /// <returns>分组编码列表。</returns>
    Task<List<string>> GetAuthorizedGroupsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 查询共有库库空间列表。
    /// </summary>
    Task<List<CloudLibrarySpaceInfo>> GetCloudLibrarySpacesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 查询 SQLite 库空间业务态信息。
    /// </summary>
    Task<CloudLibraryFormatStatus> GetCloudLibraryFormatStatusAsync(string librarySpaceId, CancellationToken cancellationToken = default);


    /// <summary>
    /// 查询库空间 manifest。
    /// </summary>
    Task<CloudLibraryManifest> GetCloudLibraryManifestAsync(string librarySpaceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 申请公共库资源下载地址。
    /// </summary>
    /// <param name="librarySpaceId">库空间 ID。</param>
    /// <param name="paths">待下载的 Windows 相对路径集合。</param>
    /// <param name="cancellationToken">取消标记。</param>
    /// <param name="snapshotPublishId">正式库快照发布 ID，可选。传入时由 client-api 服务端直接构造正式库快照下载地址。</param>
    Task<CloudLibraryDownloadBatch> CreateCloudLibraryDownloadUrlsAsync(string librarySpaceId, IReadOnlyCollection<string> paths, CancellationToken cancellationToken = default, string? snapshotPublishId = null);

    /// <summary>
    /// 申请公共库发布凭据。
    /// </summary>
    Task<CloudLibraryPublishPreparation> PrepareCloudLibraryPublishAsync(CloudLibraryPublishPrepareRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// 提交公共库发布。
    /// </summary>
    Task<CloudLibraryPublishCommitResult> CommitCloudLibraryPublishAsync(CloudLibraryPublishCommitRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// 查询公共库发布状态。
    /// </summary>
    Task<CloudLibraryPublishStatusResult> GetCloudLibraryPublishResultAsync(string librarySpaceId, string publishId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取验证码
    /// </summary>
    /// <param name="cancellationToken"></param>
    Task<Response<CaptchaResponse>> GetCaptchaAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 登录
    /// </summary>
    /// <param name="request">参数</param>
    /// <param name="loginMethod">登录类型</param>
    /// <param name="clientVersion">客户端版本</param>
    /// <param name="cadVersion">CAD 版本</param>
    /// <param name="cadProductType">CAD 产品类型</param>
    /// <param name="cancellationToken"></param>
    Task<LoginResponse> LoginAsync(LoginRequest request,
        LoginMethodEnum loginMethod = LoginMethodEnum.Client,
        string clientVersion = "",
        string cadVersion = "",
        string cadProductType = "",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 刷新令牌
    /// </summary>
    /// <param name="accessToken">原登录令牌</param>
    /// <param name="loginMethod">登录类型</param>
    /// <param name="clientVersion">客户端版本</param>
    /// <param name="cadVersion">CAD 版本</param>
    /// <param name="cadProductType">CAD 产品类型</param>
    /// <param name="cancellationToken"></param>
    Task<LoginResponse> RefreshTokenAsync(string accessToken,
        LoginMethodEnum loginMethod = LoginMethodEnum.Client,
        string clientVersion = "",
        string cadVersion = "",
        string cadProductType = "",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 微信登录
    /// </summary>
    /// <param name="cancellationToken"></param>
    Task<LoginResponse> LoginByWeChatAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 客户端心跳保持
    /// </summary>
    /// <param name="cancellationToken"></param>
    Task<Response<HeartbeatResponse>> HeartbeatAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取当前登录用户资料
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    Task<Response<UserInfoResponse>> GetUserInfoAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 更新用户资料
    /// </summary>
    /// <param name="request">用户资料请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task<Response<object>> UpdateUserProfileAsync(UserProfileRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// 修改密码
    /// </summary>
    /// <param name="request">修改密码请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task<Response<object>> ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// 上传头像
    /// </summary>
    /// <param name="fileStream">头像文件流</param>
    /// <param name="fileName">文件名</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task<Response<UploadAvatarResponse>> UploadAvatarAsync(Stream fileStream, string fileName, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送更换邮箱验证码（发送到新邮箱）
    /// </summary>
    /// <param name="newEmail">新邮箱地址</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task<Response<object>> SendChangeEmailCodeAsync(string newEmail, CancellationToken cancellationToken = default);

    /// <summary>
    /// 更换邮箱
    /// </summary>
    /// <param name="request">更换邮箱请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task<Response<object>> ChangeEmailAsync(ChangeEmailRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送注册验证码
    /// </summary>
    /// <param name="email">邮箱地址</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task<Response<object>> SendRegisterCodeAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>
    /// 用户注册
    /// </summary>
    /// <param name="request">注册请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task<Response<RegisterResponse>> RegisterAsync(RegisterRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送重置密码验证码
    /// </summary>
    /// <param name="request">发送重置密码验证码请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task<Response<object>> SendResetCodeAsync(SendResetCodeRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// 重置密码
    /// </summary>
    /// <param name="request">重置密码请求</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task<Response<bool>> ResetPasswordAsync(ResetPasswordRequest request, CancellationToken cancellationToken = default);
}
