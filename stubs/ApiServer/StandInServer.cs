// Stand-in of the client's API server (not the real server): an HttpListener on 127.0.0.1 that
// answers the client's sign-in and cloud-library calls in the server's response envelope
// {code, type, message, result, time}. Errors carry the same code as the HTTP status.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;

namespace ApiServer;

public sealed class StandInServer : IDisposable
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly HttpListener _listener = new();
    private readonly TextWriter _log;
    private readonly SignInService _signIn;
    private readonly CloudLibraryHost _library;

    /// <param name="port">端口（只监听 127.0.0.1）</param>
    /// <param name="libraryRoot">公共库目录：每个子目录是一个库空间</param>
    /// <param name="account">可登录的账号</param>
    /// <param name="authorizedGroups">api/QQAuth/AuthorizedGroups 返回的群号</param>
    /// <param name="log">服务日志；验证码和邮件验证码也写在这里（替代邮件发送）</param>
    public StandInServer(int port, string libraryRoot, string account, IEnumerable<string> authorizedGroups, TextWriter log)
    {
        BaseUrl = "http://127.0.0.1:" + port + "/";
        _log = TextWriter.Synchronized(log);
        _signIn = new SignInService(account, authorizedGroups, _log);
        _library = new CloudLibraryHost(Path.GetFullPath(libraryRoot), BaseUrl);
        _listener.Prefixes.Add(BaseUrl);
    }

    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        Task.Run(AcceptLoopAsync);
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url.AbsolutePath.TrimEnd('/');
        try
        {
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            var call = new ApiCall(request.HttpMethod, path, request.QueryString, body, request.ContentType);

            // File transfers are not wrapped in the envelope: the ticket in the path is the permission.
            if (path.StartsWith("/files/", StringComparison.Ordinal) && call.Method == "GET")
            {
                WriteBytes(context.Response, 200, _library.Download(path.Substring(7)), "application/octet-stream");
                return;
            }
            if (path.StartsWith("/uploads/", StringComparison.Ordinal) && call.Method == "PUT")
            {
                _library.Upload(path.Substring(9), body);
                WriteBytes(context.Response, 200, Array.Empty<byte>(), "text/plain");
                return;
            }
            if (path.StartsWith("/avatars/", StringComparison.Ordinal) && call.Method == "GET")
            {
                WriteBytes(context.Response, 200, _signIn.GetAvatar(path.Substring(9)), "application/octet-stream");
                return;
            }

            var account = _signIn.Authorize(request.Headers["Authorization"]);
            object? result = Route(call, account, request.Headers);
            WriteEnvelope(context.Response, 200, "ok", result);
        }
        catch (ApiError error)
        {
            _log.WriteLine($"{request.HttpMethod} {path} -> {error.Status} {error.Message}");
            WriteEnvelope(context.Response, error.Status, error.Message, null);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            _log.WriteLine($"{request.HttpMethod} {path} -> 400 {ex.Message}");
            WriteEnvelope(context.Response, 400, "请求格式无效：" + ex.Message, null);
        }
        catch (SoldaTor.PublicLibrary.Contracts.ResourceContractException ex)
        {
            _log.WriteLine($"{request.HttpMethod} {path} -> 400 {ex.Message}");
            WriteEnvelope(context.Response, 400, ex.Message, null);
        }
        catch (Exception ex)
        {
            _log.WriteLine($"{request.HttpMethod} {path} -> 500 {ex}");
            WriteEnvelope(context.Response, 500, ex.Message, null);
        }
    }

    private object? Route(ApiCall call, string? account, NameValueCollection headers)
    {
        switch (call.Method + " " + call.Path.ToLowerInvariant())
        {
            case "GET /api/sysauth/captcha": return _signIn.CreateCaptcha();
            case "POST /api/sysauth/login": return _signIn.Login(call.Body<LoginBody>(), headers);
            case "GET /api/sysauth/refreshtoken": return _signIn.Refresh(call.Query["accessToken"]);
            case "POST /api/emailauth/sendregistercode": return _signIn.SendRegisterCode(call.Query["email"]);
            case "POST /api/emailauth/userregistration": return _signIn.Register(call.Body<RegisterBody>());
            case "POST /api/passwordrecovery/sendresetcode": return _signIn.SendResetCode(call.Body<ResetBody>());
            case "POST /api/passwordrecovery/resetpasswordbycode": return _signIn.ResetPassword(call.Body<ResetBody>());
            case "GET /api/qqauth/authorizedgroups": return _signIn.AuthorizedGroups;
        }

        var user = account ?? throw new ApiError(401, "登录已失效，请重新登录。");
        switch (call.Method + " " + call.Path.ToLowerInvariant())
        {
            case "GET /api/sysauth/userinfo": return _signIn.GetUserInfo(user);
            case "POST /api/sysuser/baseinfo": return _signIn.UpdateProfile(user, call.Body<ProfileBody>());
            case "POST /api/sysuser/changepwd": return _signIn.ChangePassword(call.Body<ChangePasswordBody>());
            case "POST /api/sysfile/uploadavatar": return _signIn.UploadAvatar(user, call, BaseUrl);
            case "POST /api/emailmanagement/sendchangeemailcode": return _signIn.SendChangeEmailCode(user, call.Query["newEmail"]);
            case "POST /api/emailmanagement/changeemailwithpassword": return _signIn.ChangeEmail(user, call.Body<ChangeEmailBody>());
            case "POST /api/heartbeat/heartbeat": return _signIn.Heartbeat(user);
            case "GET /api/cloud-library/spaces": return _library.GetSpaces();
            case "GET /api/cloud-library/format-status": return _library.GetFormatStatus(call.Query["librarySpaceId"]);
            case "GET /api/cloud-library/manifest": return _library.GetManifest(call.Query["librarySpaceId"]);
            case "POST /api/cloud-library/download-urls": return _library.CreateDownloadUrls(call.Body<DownloadUrlsBody>());
            case "POST /api/cloud-library/publish/prepare":
                return _library.Prepare(call.Body<SoldaTor.PublicLibrary.Contracts.CloudLibraryPublishPrepareRequest>());
            case "POST /api/cloud-library/publish/commit":
                return _library.Commit(call.Body<SoldaTor.PublicLibrary.Contracts.CloudLibraryPublishCommitRequest>());
            case "GET /api/cloud-library/publish/result":
                return _library.GetPublishResult(call.Query["librarySpaceId"], call.Query["publishId"]);
        }
        throw new ApiError(404, "接口不存在：" + call.Method + " " + call.Path);
    }

    private static void WriteEnvelope(HttpListenerResponse response, int code, string message, object? result)
    {
        var envelope = new
        {
            code,
            type = code == 200 ? "success" : "error",
            message,
            result,
            time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };
        WriteBytes(response, code, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(envelope, Json)), "application/json; charset=utf-8");
    }

    private static void WriteBytes(HttpListenerResponse response, int status, byte[] data, string contentType)
    {
        try
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }
        finally
        {
            response.Close();
        }
    }
}

/// <summary>One request as the handlers see it.</summary>
internal sealed class ApiCall
{
    public ApiCall(string method, string path, NameValueCollection query, byte[] body, string? contentType)
    {
        Method = method;
        Path = path;
        Query = query;
        Raw = body;
        ContentType = contentType;
    }

    public string Method { get; }
    public string Path { get; }
    public NameValueCollection Query { get; }
    public byte[] Raw { get; }
    public string? ContentType { get; }

    public T Body<T>() where T : class =>
        (Raw.Length == 0 ? null : JsonSerializer.Deserialize<T>(Raw, StandInServer.Json))
        ?? throw new ApiError(400, "请求体为空。");
}

/// <summary>A refusal answered with this status and message.</summary>
internal sealed class ApiError : Exception
{
    public ApiError(int status, string message) : base(message) => Status = status;
    public int Status { get; }
}
