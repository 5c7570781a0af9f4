namespace SoldaTor.HttpApi;

/// <summary>
/// 服务端请求失败：携带服务端给出的消息与状态码（HTTP 状态码或响应包中的 code）。
/// </summary>
public class HttpApiClientException : Exception
{
    public HttpApiClientException(string? message)
        : base(message)
    {
    }

    public HttpApiClientException(string? message, int statusCode, Exception? innerException)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// 状态码；没有收到服务端应答时为 0。
    /// </summary>
    public int StatusCode { get; }
}
