using Flurl;
using Flurl.Http;
using Flurl.Http.Configuration;
using Flurl.Http.Content;
using Serilog;
using SoldaTor.HttpApi;
using System.Text.Json;

namespace Alrato.Core.StdDot;

/// <summary>
/// 服务端 API 客户端基类：拼接 BaseURL 与路径，附带 User-Agent 与 Bearer 令牌，
/// 以 JSON 收发，并把 HTTP 失败转为 <see cref="HttpApiClientException" />。
/// </summary>
public abstract class ApiClient
{
    /// <summary>
    /// 请求的 BaseURL 地址
    /// </summary>
    public string? BaseUrl { get; protected set; }

    /// <summary>
    /// 身份令牌；非空时以 Authorization: Bearer 发送
    /// </summary>
    public string? Token { get; protected set; }

    /// <summary>
    /// 日志记录器
    /// </summary>
    public ILogger? Logger { get; protected set; }

    /// <summary>
    /// 请求所带的 User-Agent：程序集名/版本
    /// </summary>
    public string UserAgent { get; protected set; }

    protected ApiClient()
    {
        var name = GetType().Assembly.GetName();
        UserAgent = name.Name + "/" + name.Version;
    }

    /// <summary>
    /// 构造请求：BaseURL + 路径段 + 查询参数，附带 User-Agent、令牌与 JSON 设置
    /// </summary>
    /// <param name="queryParams">查询参数（键值对集合或匿名对象），可为 null</param>
    /// <param name="pathSegments">路径段</param>
    protected IFlurlRequest BuildRequest(object? queryParams, params string[] pathSegments)
    {
        if (string.IsNullOrWhiteSpace(BaseUrl))
        {
            throw new HttpApiClientException("BaseURL为空，请检查是否指定节点！");
        }

        var url = new Url(BaseUrl).AppendPathSegments(pathSegments);
        if (queryParams != null)
        {
            url.SetQueryParams(queryParams);
        }

        var request = url.WithHeader("User-Agent", UserAgent).WithJsonSettings();
        return string.IsNullOrWhiteSpace(Token) ? request : request.WithOAuthBearerToken(Token);
    }

    protected Task<T> ExecuteGetAsync<T>(CancellationToken cancellationToken, params string[] pathSegments) =>
        SendAsync<T>(BuildRequest(null, pathSegments), request =>
            request.GetAsync(cancellationToken: cancellationToken), pathSegments);

    protected Task<T> ExecuteGetByQueryAsync<T>(IEnumerable<KeyValuePair<string, object?>> queryParams,
        CancellationToken cancellationToken, params string[] pathSegments) =>
        SendAsync<T>(BuildRequest(queryParams, pathSegments), request =>
            request.GetAsync(cancellationToken: cancellationToken), pathSegments);

    /// <summary>
    /// POST 请求；<paramref name="body" /> 为 null 时不带请求体
    /// </summary>
    protected Task<T> ExecutePostAsync<T>(object? body, CancellationToken cancellationToken, params string[] pathSegments) =>
        SendAsync<T>(BuildRequest(null, pathSegments), request => body == null
            ? request.PostAsync(null, cancellationToken: cancellationToken)
            : request.PostJsonAsync(body, cancellationToken: cancellationToken), pathSegments);

    protected Task<T> ExecutePostByQueryAsync<T>(IEnumerable<KeyValuePair<string, object?>> queryParams,
        CancellationToken cancellationToken, params string[] pathSegments) =>
        SendAsync<T>(BuildRequest(queryParams, pathSegments), request =>
            request.PostAsync(null, cancellationToken: cancellationToken), pathSegments);

    /// <summary>
    /// multipart/form-data 上传
    /// </summary>
    /// <param name="buildContent">填写表单内容</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <param name="timeoutSeconds">超时秒数</param>
    /// <param name="pathSegments">路径段</param>
    protected Task<T> UploadAsync<T>(Action<CapturedMultipartContent> buildContent, CancellationToken cancellationToken,
        int timeoutSeconds, params string[] pathSegments) =>
        SendAsync<T>(BuildRequest(null, pathSegments).WithTimeout(timeoutSeconds), request =>
            request.PostMultipartAsync(buildContent, cancellationToken: cancellationToken), pathSegments);

    private async Task<T> SendAsync<T>(IFlurlRequest request, Func<IFlurlRequest, Task<IFlurlResponse>> send, string[] pathSegments)
    {
        try
        {
            var response = await send(request).ConfigureAwait(false);
            return await response.GetJsonAsync<T>().ConfigureAwait(false);
        }
        catch (FlurlHttpException ex)
        {
            throw await ReThrowAsync(ex, string.Join("/", pathSegments)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 把 HTTP 失败转为 <see cref="HttpApiClientException" />：优先使用服务端响应包中的 message，
    /// 状态码取 HTTP 状态码（无应答时为 0）。
    /// </summary>
    /// <param name="exception">Flurl 的请求异常</param>
    /// <param name="caller">发起请求的操作名，用于日志</param>
    protected async Task<Exception> ReThrowAsync(FlurlHttpException exception, string caller)
    {
        string? message = null;
        int? code = exception.StatusCode;
        if (exception.Call?.Response != null)
        {
            try
            {
                var body = await exception.GetResponseStringAsync().ConfigureAwait(false);
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (document.RootElement.TryGetProperty("message", out var text) && text.ValueKind == JsonValueKind.String)
                        message = text.GetString();
                    if (code == null && document.RootElement.TryGetProperty("code", out var value) && value.TryGetInt32(out var number))
                        code = number;
                }
            }
            catch (JsonException)
            {
                // 应答不是响应包：沿用下方的通用消息。
            }
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            message = exception is FlurlHttpTimeoutException
                ? "请求超时，请检查网络连接后重试。"
                : code == null ? "网络连接失败：" + exception.Message : $"服务端返回错误（{code}）。";
        }

        Logger?.Warning("{Caller} 请求失败: StatusCode={StatusCode}, Message={Message}", caller, code, message);
        return new HttpApiClientException(message, code ?? 0, exception);
    }
}

public static class ApiClientExtensions
{
    private static readonly DefaultJsonSerializer Serializer = new(new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        // 服务端把长整型 ID 以字符串下发（如验证码 ID），按数字读取。
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
    });

    /// <summary>
    /// 使用统一的 JSON 设置：camelCase、属性名不区分大小写、数字可由字符串读取
    /// </summary>
    public static IFlurlRequest WithJsonSettings(this IFlurlRequest request) =>
        request.WithSettings(settings => settings.JsonSerializer = Serializer);
}
