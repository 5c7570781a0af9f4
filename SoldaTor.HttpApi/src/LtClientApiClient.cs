/*
 * Wraps the server's HTTP endpoints for account, profile, email, heartbeat, authorized-group and
 * cloud library operations. Most methods pass path segments under "api" to the inherited
 * ExecuteGetAsync, ExecutePostAsync, ExecuteGetByQueryAsync, ExecutePostByQueryAsync or
 * UploadAsync helpers. LoginAsync and RefreshTokenAsync instead build their request with
 * BuildRequest and add client headers themselves. BaseUrl comes from the non-default constructors
 * or RegisterBaseUrl. Token comes from a constructor or RegisterToken, and a successful login or
 * refresh replaces it. The cloud library methods check their arguments locally and call Validate
 * on the wrapped response; all but the space list throw HttpApiClientException when the payload is
 * null.
 */
using Alrato.Core.StdDot;
using SoldaTor.HttpApi.Models;
using SoldaTor.HttpApi.Utils;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.PublicLibrary.Contracts;
using Flurl;
using Flurl.Http;
using Serilog;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;

namespace SoldaTor.HttpApi;

/// <summary>
/// SoldaTor.HttpApi客户端API类
/// </summary>
public sealed class LtClientApiClient : ApiClient, ILtClientApiClient
{
    /// <summary>
    /// Defaults to HardwareUtil.GenerateMachineCode and is replaced only by the internal
    /// constructor. It is invoked on every LoginAsync and RefreshTokenAsync call rather than once,
    /// so each request computes the machine code again.
    /// </summary>
    private readonly Func<string> _getMachineCode = HardwareUtil.GenerateMachineCode;

    #region 构造函数
    /// <summary>
    /// 默认的构造函数
    /// </summary>
    public LtClientApiClient()
    {
    }

    /// <summary>
    /// 带 baseUrl 的构造函数
    /// </summary>
    /// <param name="baseUrl"> 用于请求的 BaseURL 地址 </param>
    /// <param name="logger"> 日志记录器 </param>
    /// <exception cref="ArgumentNullException"> 当 <paramref name="baseUrl" /> 为空时抛出异常 </exception>
    public LtClientApiClient(string baseUrl, ILogger? logger = null)
    {
        // Empty and whitespace-only values are both rejected with ArgumentNullException, not only
        // null.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ArgumentNullException(nameof(baseUrl));
        }
        BaseUrl = NormalizeBaseUrl(baseUrl);
        // Logger may stay null, and every log call in this class uses ?. so no logging happens in
        // that case.
        Logger = logger;
    }

    /// <summary> 用于测试和非 GUI 上下文的构造函数。 </summary>
    /// <param name="baseUrl"> 用于请求的 BaseURL 地址。 </param>
    /// <param name="getMachineCode"> 设备标识工厂。 </param>
    internal LtClientApiClient(string baseUrl, Func<string> getMachineCode)
        : this(baseUrl)
    {
        // The chained this(baseUrl) runs first, so the URL is validated and normalized before the
        // factory is checked; the logger stays null on this path.
        _getMachineCode = getMachineCode ?? throw new ArgumentNullException(nameof(getMachineCode));
    }

    /// <summary>
    /// 带 token 的构造函数
    /// </summary>
    /// <param name="baseUrl"> 用于请求的 BaseURL 地址 </param>
    /// <param name="token"> 用于请求的身份令牌 </param>
    /// <param name="logger"> 日志记录器 </param>
    /// <exception cref="ArgumentNullException"> 当 <paramref name="baseUrl" /> 或 <paramref name="token" /> 为空时抛出异常 </exception>
    public LtClientApiClient(string baseUrl, string token, ILogger? logger = null)
        : this(baseUrl, logger) => Token = !string.IsNullOrWhiteSpace(token) ? token : throw new ArgumentNullException(nameof(token));

    #endregion

    #region 工具方法
    /// <summary>
    /// 规范化 Base URL
    /// </summary>
    /// <param name="baseUrl"> 要规范化的 Base URL 地址 </param>
    /// <returns> 规范化后的 Base URL 地址 </returns>
    private static string NormalizeBaseUrl(string baseUrl) => baseUrl.TrimEnd('/') + "/";

    #endregion

    /// <summary>
    /// 注册客户端令牌
    /// </summary>
    /// <param name="token"></param>
    /// <returns></returns>
    public ILtClientApiClient RegisterToken(string token)
    {
        // Unlike the token constructor, this does no blank check, so null or whitespace replaces
        // the current token as given. Returning this allows chaining with RegisterBaseUrl.
        Token = token;
        return this;
    }

    /// <summary>
    /// 注册客户端用于API请求的 BaseURL
    /// </summary>
    /// <param name="baseUrl">用于请求的 BaseURL</param>
    /// <returns></returns>
    public ILtClientApiClient RegisterBaseUrl(string baseUrl)
    {
        // Unlike the constructor there is no blank check here: an empty string becomes "/", and
        // null fails inside TrimEnd.
        BaseUrl = NormalizeBaseUrl(baseUrl);
        return this;
    }

    #region 客户端登录
    /// <summary>
    /// 获取验证码
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>验证码</returns>
    public Task<Response<CaptchaResponse>> GetCaptchaAsync(CancellationToken cancellationToken = default) =>
        ExecuteGetAsync<Response<CaptchaResponse>>(cancellationToken, "api", "sysAuth", "captcha");
    /// <summary>
    /// 获取登录方式请求头值
    /// </summary>
    /// <param name="loginMethod">登录方式</param>
    /// <returns>登录方式请求头值</returns>
    private static string GetLoginMethodHeader(LoginMethodEnum loginMethod)
    {
        // A value that is a declared member is used alone. Any other value is treated as a flag
        // combination, and every declared member whose bits are all set in it is kept. A member
        // whose value is zero would always be kept, because HasFlag with zero is true.
        var methods = !Enum.IsDefined(typeof(LoginMethodEnum), loginMethod)
            ? Enum.GetValues(typeof(LoginMethodEnum)).Cast<LoginMethodEnum>()
                .Where(method => loginMethod.HasFlag(method))
            : [loginMethod];

        // Each member is written as the text of its Description attribute when it has one,
        // otherwise as its enum name. For example, a combination of two members described as "a"
        // and "b" yields "a,b".
        return string.Join(",", methods.Select(method =>
            typeof(LoginMethodEnum).GetField(method.ToString())?.GetCustomAttribute<DescriptionAttribute>()
                ?.Description
            ?? method.ToString()));
    }

    /// <summary>
    /// 客户端账号登录
    /// </summary>
    /// <param name="request">登录请求</param>
    /// <param name="loginMethod">客户端登录请求方式</param>
    /// <param name="clientVersion">客户端当前版本号</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>登录响应</returns>
    public async Task<LoginResponse> LoginAsync(LoginRequest request, LoginMethodEnum loginMethod = LoginMethodEnum.Client,
        string clientVersion = "", string cadVersion = "", string cadProductType = "", CancellationToken cancellationToken = default)
    {
        // Only the account is logged; the password in the same request is not passed to the
        // logger.
        Logger?.Information("LtClientApiClient Login: {@Account}", request.Account);
        try
        {
            // The version and CAD headers default to empty strings, so they are still sent when
            // the caller gives no value.
            var httpRequest = BuildRequest(null, "api", "sysAuth", "login")
                .WithHeader("X-Login-Method", GetLoginMethodHeader(loginMethod))
                .WithHeader("X-Client-Version", clientVersion)
                .WithHeader("X-Machine-Code", _getMachineCode())
                .WithHeader("X-Cad-Version", cadVersion)
                .WithHeader("X-Cad-Product-Type", cadProductType);

            var httpResponse = await httpRequest.PostJsonAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
            var response = await httpResponse.GetJsonAsync<Response<LoginResponse>>().ConfigureAwait(false);
            // Validate runs before Data is read. If it throws, Token keeps its previous value,
            // because the assignment below is never reached.
            response.Validate();
            Token = response.Data.AccessToken;
            return response.Data!;
        }
        catch (FlurlHttpException ex)
        {
            // Only FlurlHttpException is converted, using the exception returned by ReThrowAsync.
            // Exceptions from Validate or JSON reading propagate unchanged.
            throw await ReThrowAsync(ex, nameof(LoginAsync)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 刷新身份令牌
    /// </summary>
    /// <param name="accessToken">身份令牌</param>
    /// <param name="loginMethod">客户端登录请求方式</param>
    /// <param name="clientVersion">客户端当前版本号</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>登录响应</returns>
    public async Task<LoginResponse> RefreshTokenAsync(string accessToken, LoginMethodEnum loginMethod = LoginMethodEnum.Client,
        string clientVersion = "", string cadVersion = "", string cadProductType = "", CancellationToken cancellationToken = default)
    {
        // A blank token is rejected before any request is built or any header is computed.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new ArgumentNullException(nameof(accessToken));
        }

        Logger?.Information("LtClientApiClient RefreshToken");
        try
        {
            // Carries the same client headers as LoginAsync, but sends the old token as the
            // accessToken query parameter of a GET instead of a JSON body.
            var httpRequest = BuildRequest(null, "api", "sysAuth", "refreshToken")
                .WithHeader("X-Login-Method", GetLoginMethodHeader(loginMethod))
                .WithHeader("X-Client-Version", clientVersion)
                .WithHeader("X-Machine-Code", _getMachineCode())
                .WithHeader("X-Cad-Version", cadVersion)
                .WithHeader("X-Cad-Product-Type", cadProductType)
                .SetQueryParam("accessToken", accessToken);

            var httpResponse = await httpRequest.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            var response = await httpResponse.GetJsonAsync<Response<LoginResponse>>().ConfigureAwait(false);
            response.Validate();
            Token = response.Data.AccessToken;
            return response.Data!;
        }
        catch (FlurlHttpException ex)
        {
            throw await ReThrowAsync(ex, nameof(RefreshTokenAsync)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 获取在线授权群号列表
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>授权群号字符串列表</returns>
    public async Task<List<string>> GetAuthorizedGroupsAsync(CancellationToken cancellationToken = default)
    {
        // This request is built directly from BaseUrl rather than through the inherited helpers,
        // so the blank check is done here. BaseUrl is still unset after the default constructor
        // until RegisterBaseUrl is called.
        if (string.IsNullOrWhiteSpace(BaseUrl))
        {
            throw new HttpApiClientException("BaseURL为空，请检查是否指定节点！");
        }

        var httpRequest = new Url(BaseUrl)
            .AppendPathSegments("api", "QQAuth", "AuthorizedGroups")
            .WithHeader("User-Agent", UserAgent)
            .WithJsonSettings();

        try
        {
            Logger?.Information("LtClientApiClient GetAuthorizedGroups");
            var httpResponse = await httpRequest.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            var response = await httpResponse.GetJsonAsync<Response<List<string>>>().ConfigureAwait(false);
            response.Validate();
            // A successful response with no data yields an empty list instead of null.
            return response.Data ?? new List<string>();
        }
        catch (FlurlHttpException ex)
        {
            // The network failure is logged as a warning and replaced by a generic
            // HttpApiClientException; the original exception is not attached as its inner
            // exception.
            Logger?.Warning("获取授权群号列表网络异常: {Error}", ex.Message);
            throw new HttpApiClientException("获取授权群号列表失败，请检查网络连接后重试。");
        }
    }

    public async Task<List<CloudLibrarySpaceInfo>> GetCloudLibrarySpacesAsync(CancellationToken cancellationToken = default)
    {
        var response = await ExecuteGetAsync<Response<List<CloudLibrarySpaceInfo>>>(
            cancellationToken, "api", "cloud-library", "spaces").ConfigureAwait(false);
        response.Validate();
        // A null payload becomes an empty list, unlike the other cloud library calls, which throw.
        return response.Data ?? [];
    }

    public async Task<CloudLibraryManifest> GetCloudLibraryManifestAsync(string librarySpaceId, CancellationToken cancellationToken = default)
    {
        // The space id travels as the librarySpaceId query parameter.
        if (string.IsNullOrWhiteSpace(librarySpaceId)) throw new ArgumentNullException(nameof(librarySpaceId));
        var response = await ExecuteGetByQueryAsync<Response<CloudLibraryManifest>>(
            [new("librarySpaceId", librarySpaceId)], cancellationToken, "api", "cloud-library", "manifest").ConfigureAwait(false);
        response.Validate();
        var manifest = response.Data ?? throw new HttpApiClientException("服务端没有返回云端公共库清单。");
        // The requested space id is passed along with the manifest, and this check runs before the
        // manifest reaches the caller.
        ManifestJson.Validate(manifest, librarySpaceId);
        return manifest;
    }

    public async Task<CloudLibraryFormatStatus> GetCloudLibraryFormatStatusAsync(string librarySpaceId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(librarySpaceId)) throw new ArgumentNullException(nameof(librarySpaceId));
        var response = await ExecuteGetByQueryAsync<Response<CloudLibraryFormatStatus>>(
            [new("librarySpaceId", librarySpaceId)], cancellationToken, "api", "cloud-library", "format-status").ConfigureAwait(false);
        response.Validate();
        // A null payload throws here, so callers never receive a null status.
        return response.Data ?? throw new HttpApiClientException("服务端没有返回云端公共库格式状态。");
    }

    public async Task<CloudLibraryDownloadBatch> CreateCloudLibraryDownloadUrlsAsync(
        string librarySpaceId,
        IReadOnlyCollection<string> paths,
        CancellationToken cancellationToken = default,
        string? snapshotPublishId = null)
    {
        if (string.IsNullOrWhiteSpace(librarySpaceId)) throw new ArgumentNullException(nameof(librarySpaceId));
        // Null and empty path collections are both rejected. The paths are copied into a new list,
        // and both schema versions are always sent as 2. A null snapshotPublishId is sent as null
        // when the caller does not pass one.
        if (paths == null || paths.Count == 0) throw new ArgumentException("至少需要一个下载文件路径。", nameof(paths));
        var response = await ExecutePostAsync<Response<CloudLibraryDownloadBatch>>(new CloudLibraryDownloadUrlsRequest
        {
            LibrarySpaceId = librarySpaceId,
            Paths = paths.ToList(),
            ClientResourceSchemaVersion = 2,
            ClientManifestSchemaVersion = 2,
            SnapshotPublishId = snapshotPublishId
        }, cancellationToken, "api", "cloud-library", "download-urls").ConfigureAwait(false);
        response.Validate();
        return response.Data ?? throw new HttpApiClientException("服务端没有返回云端公共库下载地址。");
    }

    public async Task<CloudLibraryPublishPreparation> PrepareCloudLibraryPublishAsync(
        CloudLibraryPublishPrepareRequest request,
        CancellationToken cancellationToken = default)
    {
        // Checks run in order: null request, blank space, no files, then the publish id format.
        // Every failure after the first is an ArgumentException naming request, and all checks run
        // before any network call.
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.LibrarySpaceId))
            throw new ArgumentException("云端库空间不能为空。", nameof(request));
        if (request.Files == null || request.Files.Count == 0)
            throw new ArgumentException("上传至少需要一项完整资料。", nameof(request));
        if (!ResourceLayout.IsValidId(request.PublishId))
            throw new ArgumentException("上传 ID 无效。", nameof(request));
        var response = await ExecutePostAsync<Response<CloudLibraryPublishPreparation>>(
            request, cancellationToken, "api", "cloud-library", "publish", "prepare").ConfigureAwait(false);
        response.Validate();
        return response.Data ?? throw new HttpApiClientException("服务端没有返回云端公共库发布计划。");
    }

    public async Task<CloudLibraryPublishCommitResult> CommitCloudLibraryPublishAsync(
        CloudLibraryPublishCommitRequest request,
        CancellationToken cancellationToken = default)
    {
        // The same checks as prepare apply here, except that the commit request is not required to
        // list files.
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.LibrarySpaceId))
            throw new ArgumentException("云端库空间不能为空。", nameof(request));
        if (!ResourceLayout.IsValidId(request.PublishId))
            throw new ArgumentException("上传 ID 无效。", nameof(request));
        var response = await ExecutePostAsync<Response<CloudLibraryPublishCommitResult>>(
            request, cancellationToken, "api", "cloud-library", "publish", "commit").ConfigureAwait(false);
        response.Validate();
        return response.Data ?? throw new HttpApiClientException("服务端没有返回云端公共库发布结果。");
    }

    public async Task<CloudLibraryPublishStatusResult> GetCloudLibraryPublishResultAsync(
        string librarySpaceId,
        string publishId,
        CancellationToken cancellationToken = default)
    {
        // Either an invalid space id or an invalid publish id fails with one combined message and
        // no parameter name, so the exception does not say which one was wrong.
        if (!CloudLibraryPath.IsValidSpaceId(librarySpaceId) || !ResourceLayout.IsValidId(publishId))
            throw new ArgumentException("发布空间或发布 ID 无效。");
        // Both ids are sent as query parameters on a GET.
        var response = await ExecuteGetByQueryAsync<Response<CloudLibraryPublishStatusResult>>(
            [
                new("librarySpaceId", librarySpaceId),
                new("publishId", publishId)
            ], cancellationToken, "api", "cloud-library", "publish", "result").ConfigureAwait(false);
        response.Validate();
        return response.Data ?? throw new HttpApiClientException("服务端没有返回发布复核结果。");
    }

    /// <summary>
    /// 微信登录（服务端尚未开放）
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    public Task<LoginResponse> LoginByWeChatAsync(CancellationToken cancellationToken = default) =>
        Task.FromException<LoginResponse>(new NotSupportedException("微信登录功能暂未开放"));

    #region 心跳管理

    /// <summary>
    /// 发送心跳（维持在线状态）
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>心跳响应（包含在线状态信息）</returns>
    public Task<Response<HeartbeatResponse>> HeartbeatAsync(CancellationToken cancellationToken = default) =>
        ExecutePostAsync<Response<HeartbeatResponse>>(null, cancellationToken, "api", "heartbeat", "heartbeat");

    #endregion

    #endregion

    #region 用户信息与设置

    /// <summary>
    /// 获取当前登录用户信息
    /// </summary>
    /// <remarks>
    /// 利用现有 Token 拉取账号详情，涵盖个人资料、余额等基础展示字段。
    /// </remarks>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>包含账号详情的统一响应包装器</returns>
    public Task<Response<UserInfoResponse>> GetUserInfoAsync(CancellationToken cancellationToken = default) =>
        ExecuteGetAsync<Response<UserInfoResponse>>(cancellationToken, "api", "sysAuth", "userInfo");

    /// <summary>
    /// 更新用户基础资料
    /// </summary>
    /// <remarks>
    /// 覆盖修改用户主体属性，如真实姓名、邮箱与头像。无返回附加数据。
    /// </remarks>
    /// <param name="request">包含新资料的请求模型。</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>无载荷的标准操作响应</returns>
    public Task<Response<object?>> UpdateUserProfileAsync(UserProfileRequest request, CancellationToken cancellationToken = default) =>
        ExecutePostAsync<Response<object?>>(request, cancellationToken, "api", "sysUser", "baseInfo");

    /// <summary>
    /// 修改用户系统登录密码
    /// </summary>
    /// <remarks>
    /// 安全敏感操作，需要传入旧密码进行身份确认校验。
    /// </remarks>
    /// <param name="request">包含新旧密码信息的请求实体。</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>无载荷的标准操作响应</returns>
    public Task<Response<object?>> ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default) =>
        ExecutePostAsync<Response<object?>>(request, cancellationToken, "api", "sysUser", "changePwd");

    /// <summary>
    /// 上传用户头像
    /// </summary>
    /// <remarks>
    /// 采用 Multipart-form-data 二进制流发送。
    /// </remarks>
    /// <param name="fileStream">待上传的数据流载体</param>
    /// <param name="fileName">应用于文件名的显示名称（带扩展名）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>包含接收到的资源存储路径资料模型</returns>
    public Task<Response<UploadAvatarResponse>> UploadAvatarAsync(Stream fileStream, string fileName, CancellationToken cancellationToken = default)
    {
        // 采用兼容纯嵌入库不含额外框架类的内置判断
        string extension = Path.GetExtension(fileName).ToLowerInvariant();
        // The extension is lowercased first. For example, "Me.PNG" gives ".png" and maps to
        // "image/png", while ".webp" or a name with no extension falls back to
        // "application/octet-stream".
        string contentType = extension switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            _ => "application/octet-stream"
        };

        // The stream is added to the form under the field name "file" exactly as given; this
        // method does not dispose it, so the caller keeps ownership.
        return UploadAsync<Response<UploadAvatarResponse>>(content =>
        {
            content.AddFile("file", fileStream, fileName, contentType);
        }, cancellationToken, 60, "api", "sysFile", "uploadAvatar");
    }

    #endregion

    #region 邮箱管理

    /// <summary>
    /// 发送更改邮箱验证码
    /// </summary>
    /// <remarks>
    /// 统一转发申请请求，该验证码应当发往拟定替换的新邮箱中。
    /// </remarks>
    /// <param name="newEmail">拟更换替代的新邮箱地址。</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>标准操作响应单元</returns>
    public Task<Response<object?>> SendChangeEmailCodeAsync(string newEmail, CancellationToken cancellationToken = default) =>
        ExecutePostByQueryAsync<Response<object?>>([new("newEmail", newEmail)], cancellationToken, "api", "emailManagement", "sendChangeEmailCode");

    /// <summary>
    /// 提交修改邮箱的安全校验请求
    /// </summary>
    /// <remarks>
    /// 要求同时提交旧密码用于确认合法身份，以及收集到的新邮箱验证码数据。
    /// </remarks>
    /// <param name="request">涵盖密码和验证码校验元素的合规请求体。</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>标准操作响应</returns>
    public Task<Response<object?>> ChangeEmailAsync(ChangeEmailRequest request, CancellationToken cancellationToken = default) =>
        ExecutePostAsync<Response<object?>>(request, cancellationToken, "api", "emailManagement", "changeEmailWithPassword");

    #endregion

    #region 电子邮件与账户管理

    /// <summary>
    /// 获取用户注册时的邮箱验证码
    /// </summary>
    /// <param name="email">请求验证的电子邮箱地址。</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>标准操作响应</returns>
    public Task<Response<object?>> SendRegisterCodeAsync(string email, CancellationToken cancellationToken = default) =>
        ExecutePostByQueryAsync<Response<object?>>([new("email", email)], cancellationToken, "api", "emailAuth", "sendRegisterCode");

    /// <summary>
    /// 用户账号注册请求
    /// </summary>
    /// <remarks>
    /// 提交账号信息和验证码参与匹配校验，若成功则开通客户终端账户，并视为已登录生成令牌。
    /// </remarks>
    /// <param name="request">注册信息，包括邮箱账号、密码及匹配到的验证码。</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>获取到的登录凭证数据。</returns>
    public Task<Response<RegisterResponse>> RegisterAsync(RegisterRequest request, CancellationToken cancellationToken = default)
    {
        // Only the email is logged; the password and code in the request are not passed to the
        // logger.
        Logger?.Information("LtClientApiClient Register: {@Email}", request.Email);
        return ExecutePostAsync<Response<RegisterResponse>>(request, cancellationToken, "api", "emailAuth", "userRegistration");
    }
    #endregion

    #region 身份找回

    /// <summary>
    /// 按照用户名及选择的发送渠道（例如 "Email"）下发验证码用于判断是否属于本人。
    /// </summary>
    /// <remarks>
    /// 如果提供的用户名及手机/邮件通道账号不匹配，接口将返回错误信息。
    /// </remarks>
    /// <param name="request">确认发送路径以及需要验证的上下文数据。</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>通用请求是否完成的标记体。</returns>
    public Task<Response<object?>> SendResetCodeAsync(SendResetCodeRequest request, CancellationToken cancellationToken = default)
    {
        // Only the email is logged; the chosen channel and any other fields are not.
        Logger?.Information("LtClientApiClient SendResetCode: {@Email}", request.Email);
        return ExecutePostAsync<Response<object?>>(request, cancellationToken, "api", "passwordRecovery", "sendResetCode");
    }

    /// <summary>
    /// 提交验证码及新密码以强制覆盖授权凭据
    /// </summary>
    /// <remarks>
    /// 将验证码匹配通过后校正用户设定码值。
    /// </remarks>
    /// <param name="request">确立重置的新登录密钥以及前端传递的授权证记数值。</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>布尔标识指出是否变更成功。</returns>
    public Task<Response<bool>> ResetPasswordAsync(ResetPasswordRequest request, CancellationToken cancellationToken = default)
    {
        // Only the email is logged; the reset code and new password in the request are not passed
        // to the logger.
        Logger?.Information("LtClientApiClient ResetPassword: {@Email}", request.Email);
        return ExecutePostAsync<Response<bool>>(request, cancellationToken, "api", "passwordRecovery", "resetPasswordByCode");
    }

    #endregion
}
