// Stand-in of the client's API server (not the real server): a plain sign-in service. It knows the
// account it was started with plus accounts registered while it runs, shows captcha codes as images,
// "mails" verification codes by writing them to its log, and issues the bearer tokens that the other
// calls require. Passwords arrive SM2-encrypted for the real server's key, so they cannot be
// decrypted here: a password is only checked to be an SM2 ciphertext (C1 a point on sm2p256v1,
// followed by C3 and C2).
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Utilities.Encoders;
using System.Collections.Specialized;
using System.Security.Cryptography;

namespace ApiServer;

internal sealed class SignInService
{
    private static readonly TimeSpan CaptchaLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MailCodeLifetime = TimeSpan.FromMinutes(10);

    private readonly object _gate = new();
    private readonly TextWriter _log;
    private readonly Dictionary<string, UserRecord> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<long, (string Code, DateTime Expires)> _captchas = new();
    private readonly Dictionary<string, (string Code, DateTime Expires)> _mailCodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _avatars = new(StringComparer.Ordinal);
    private long _nextId = 10001;

    public SignInService(string account, IEnumerable<string> authorizedGroups, TextWriter log)
    {
        _log = log;
        AuthorizedGroups = authorizedGroups.ToList();
        AddUser(account, account.Contains("@") ? account : "", null);
    }

    public List<string> AuthorizedGroups { get; }

    /// <summary>The account of a valid "Bearer" token, or null.</summary>
    public string? Authorize(string? authorization)
    {
        const string prefix = "Bearer ";
        if (authorization == null || !authorization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        lock (_gate)
            return _sessions.TryGetValue(authorization.Substring(prefix.Length).Trim(), out var account) ? account : null;
    }

    public object CreateCaptcha()
    {
        long id = BitConverter.ToInt64(RandomBytes(8), 0) & long.MaxValue;
        string code = Digits(4);
        lock (_gate) _captchas[id] = (code, DateTime.UtcNow + CaptchaLifetime);
        _log.WriteLine($"captcha {id}: {code}");
        return new { id = id.ToString(), img = "data:image/png;base64," + Convert.ToBase64String(CaptchaImage.Draw(code)) };
    }

    public object Login(LoginBody body, NameValueCollection headers)
    {
        lock (_gate)
        {
            // A captcha answers one attempt only, right or wrong.
            bool issued = _captchas.TryGetValue(body.CodeId, out var captcha);
            _captchas.Remove(body.CodeId);
            if (!issued || captcha.Expires < DateTime.UtcNow || !string.Equals(captcha.Code, body.Code?.Trim(), StringComparison.Ordinal))
                throw new ApiError(400, "验证码错误或已过期。");
            RequireSm2(body.Password);
            if (!_users.TryGetValue(body.Account?.Trim() ?? "", out var user))
                throw new ApiError(400, "账号或密码错误。");

            user.LastLoginTime = DateTime.Now;
            user.LastLoginDevice = headers["X-Login-Method"] + " " + headers["X-Client-Version"];
            _log.WriteLine($"login {user.Account} (method {headers["X-Login-Method"]}, machine {headers["X-Machine-Code"]})");
            return IssueTokens(user.Account);
        }
    }

    public object Refresh(string? accessToken)
    {
        lock (_gate)
        {
            if (accessToken == null || !_sessions.TryGetValue(accessToken, out var account))
                throw new ApiError(401, "登录已失效，请重新登录。");
            _sessions.Remove(accessToken);
            return IssueTokens(account);
        }
    }

    public object GetUserInfo(string account)
    {
        lock (_gate)
        {
            var user = _users[account];
            return new
            {
                id = user.Id, account = user.Account, realName = user.RealName, nickName = user.NickName,
                avatar = user.Avatar, phone = user.Phone, email = user.Email, sex = user.Sex, age = 0,
                birthday = user.Birthday, accountType = 777, status = 1, orgId = 0L, orgName = "", posName = "",
                roleName = "", jobNum = "", officePhone = user.OfficePhone, address = user.Address,
                introduction = user.Introduction, signature = "", langCode = user.LangCode, homepage = "",
                tenantId = (long?)null, lastLoginIp = "127.0.0.1", lastLoginAddress = "",
                lastLoginTime = user.LastLoginTime, lastLoginDevice = user.LastLoginDevice, createTime = user.CreateTime
            };
        }
    }

    public object? UpdateProfile(string account, ProfileBody body)
    {
        lock (_gate)
        {
            var user = _users[account];
            user.NickName = body.NickName ?? user.NickName;
            user.RealName = body.RealName ?? user.RealName;
            user.Avatar = body.Avatar ?? user.Avatar;
            user.Phone = body.Phone ?? user.Phone;
            user.Sex = body.Sex ?? user.Sex;
            user.Birthday = body.Birthday ?? user.Birthday;
            user.Introduction = body.Introduction ?? user.Introduction;
            user.OfficePhone = body.OfficePhone ?? user.OfficePhone;
            user.Address = body.Address ?? user.Address;
            user.LangCode = body.LangCode ?? user.LangCode;
            return null;
        }
    }

    public object? ChangePassword(ChangePasswordBody body)
    {
        RequireSm2(body.PasswordOld);
        RequireSm2(body.PasswordNew);
        return null;
    }

    public object UploadAvatar(string account, ApiCall call, string baseUrl)
    {
        var (fileName, data) = Multipart.ReadFile(call.Raw, call.ContentType, "file");
        if (data.Length == 0) throw new ApiError(400, "头像文件为空。");
        string suffix = Path.GetExtension(fileName).ToLowerInvariant();
        lock (_gate)
        {
            long id = _nextId++;
            string name = id + suffix;
            _avatars[name] = data;
            _users[account].Avatar = "avatars/" + name;
            return new { url = "avatars/" + name, fileName, suffix, sizeKb = (data.Length + 1023) / 1024, id };
        }
    }

    public byte[] GetAvatar(string name)
    {
        lock (_gate)
            return _avatars.TryGetValue(name, out var data) ? data : throw new ApiError(404, "头像不存在。");
    }

    public object? SendChangeEmailCode(string account, string? newEmail)
    {
        RequireEmail(newEmail);
        lock (_gate)
        {
            if (_users.Values.Any(user => string.Equals(user.Email, newEmail, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(400, "该邮箱已被使用。");
            SendMailCode("change-email", newEmail!);
        }
        return null;
    }

    public object? ChangeEmail(string account, ChangeEmailBody body)
    {
        RequireSm2(body.Password);
        lock (_gate)
        {
            TakeMailCode("change-email", body.NewEmail, body.NewEmailCode);
            _users[account].Email = body.NewEmail;
        }
        return null;
    }

    public object? SendRegisterCode(string? email)
    {
        RequireEmail(email);
        lock (_gate)
        {
            if (_users.ContainsKey(email!)) throw new ApiError(400, "该邮箱已注册。");
            SendMailCode("register", email!);
        }
        return null;
    }

    public object Register(RegisterBody body)
    {
        RequireEmail(body.Email);
        RequireSm2(body.Password);
        lock (_gate)
        {
            if (_users.ContainsKey(body.Email)) throw new ApiError(400, "该邮箱已注册。");
            TakeMailCode("register", body.Email, body.EmailCode);
            var user = AddUser(body.Email, body.Email, body.NickName);
            _log.WriteLine($"registered {user.Account}");
            return new { id = user.Id };
        }
    }

    public object? SendResetCode(ResetBody body)
    {
        RequireChannel(body.Channel);
        lock (_gate)
        {
            if (FindByEmail(body.Email) == null) throw new ApiError(400, "该邮箱未注册。");
            SendMailCode("reset", body.Email);
        }
        return null;
    }

    public bool ResetPassword(ResetBody body)
    {
        RequireChannel(body.Channel);
        RequireSm2(body.PasswordNew);
        lock (_gate)
        {
            if (FindByEmail(body.Email) == null) throw new ApiError(400, "该邮箱未注册。");
            TakeMailCode("reset", body.Email, body.Code);
        }
        return true;
    }

    public object Heartbeat(string account)
    {
        lock (_gate)
        {
            var user = _users[account];
            user.LastHeartbeat = DateTime.Now;
            return new
            {
                userId = user.Id,
                isOnline = true,
                serverTime = DateTime.Now.ToString("o"),
                lastHeartbeatTime = user.LastHeartbeat.Value.ToString("o")
            };
        }
    }

    private UserRecord AddUser(string account, string email, string? nickName)
    {
        var user = new UserRecord
        {
            Id = _nextId++,
            Account = account,
            Email = email,
            NickName = string.IsNullOrWhiteSpace(nickName) ? account.Split('@')[0] : nickName!,
            CreateTime = DateTime.Now
        };
        _users.Add(account, user);
        return user;
    }

    private UserRecord? FindByEmail(string? email) =>
        _users.Values.FirstOrDefault(user => !string.IsNullOrEmpty(email) &&
            string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase));

    private object IssueTokens(string account)
    {
        string accessToken = Hex.ToHexString(RandomBytes(32));
        _sessions[accessToken] = account;
        return new { accessToken, refreshToken = Hex.ToHexString(RandomBytes(32)), homepage = "" };
    }

    private void SendMailCode(string purpose, string email)
    {
        string code = Digits(6);
        _mailCodes[purpose + ":" + email] = (code, DateTime.UtcNow + MailCodeLifetime);
        _log.WriteLine($"mail to {email}: {purpose} code {code}");
    }

    private void TakeMailCode(string purpose, string? email, string? code)
    {
        string key = purpose + ":" + email;
        if (!_mailCodes.TryGetValue(key, out var sent) || sent.Expires < DateTime.UtcNow ||
            !string.Equals(sent.Code, code?.Trim(), StringComparison.Ordinal))
            throw new ApiError(400, "邮箱验证码错误或已过期。");
        _mailCodes.Remove(key);
    }

    private static void RequireEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email) || email!.IndexOf('@') <= 0 || email.EndsWith("@", StringComparison.Ordinal))
            throw new ApiError(400, "邮箱地址无效。");
    }

    private static void RequireChannel(string? channel)
    {
        if (!string.Equals(channel, "Email", StringComparison.Ordinal))
            throw new ApiError(400, "不支持的验证码渠道：" + channel);
    }

    /// <summary>An SM2 ciphertext in hex: C1 (65 bytes, a point on sm2p256v1), C3 (32 bytes), C2 (at least 1 byte).</summary>
    private static void RequireSm2(string? cipherHex)
    {
        try
        {
            var bytes = Hex.Decode(cipherHex ?? "");
            if (bytes.Length >= 65 + 32 + 1)
            {
                GMNamedCurves.GetByName("sm2p256v1").Curve.DecodePoint(bytes.Take(65).ToArray());
                return;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or IOException)
        {
        }
        throw new ApiError(400, "密码必须经 SM2 加密后提交。");
    }

    private static string Digits(int count)
    {
        var bytes = RandomBytes(count);
        return new string(bytes.Select(b => (char)('0' + b % 10)).ToArray());
    }

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return bytes;
    }

    private sealed class UserRecord
    {
        public long Id { get; set; }
        public string Account { get; set; } = "";
        public string Email { get; set; } = "";
        public string NickName { get; set; } = "";
        public string RealName { get; set; } = "";
        public string Avatar { get; set; } = "";
        public string Phone { get; set; } = "";
        public int Sex { get; set; }
        public DateTime? Birthday { get; set; }
        public string Introduction { get; set; } = "";
        public string OfficePhone { get; set; } = "";
        public string Address { get; set; } = "";
        public string LangCode { get; set; } = "zh-CN";
        public DateTime CreateTime { get; set; }
        public DateTime? LastLoginTime { get; set; }
        public string LastLoginDevice { get; set; } = "";
        public DateTime? LastHeartbeat { get; set; }
    }
}

internal sealed class LoginBody
{
    public long? TenantId { get; set; }
    public long CodeId { get; set; }
    public string Account { get; set; } = "";
    public string Password { get; set; } = "";
    public string? Code { get; set; }
}

internal sealed class RegisterBody
{
    public string Email { get; set; } = "";
    public string EmailCode { get; set; } = "";
    public string Password { get; set; } = "";
    public string? NickName { get; set; }
}

internal sealed class ResetBody
{
    public string Email { get; set; } = "";
    public string Channel { get; set; } = "";
    public string? Code { get; set; }
    public string? PasswordNew { get; set; }
}

internal sealed class ProfileBody
{
    public string? NickName { get; set; }
    public string? RealName { get; set; }
    public string? Avatar { get; set; }
    public string? Phone { get; set; }
    public int? Sex { get; set; }
    public DateTime? Birthday { get; set; }
    public string? Introduction { get; set; }
    public string? OfficePhone { get; set; }
    public string? Address { get; set; }
    public string? LangCode { get; set; }
}

internal sealed class ChangePasswordBody
{
    public string PasswordOld { get; set; } = "";
    public string PasswordNew { get; set; } = "";
}

internal sealed class ChangeEmailBody
{
    public string Password { get; set; } = "";
    public string NewEmail { get; set; } = "";
    public string NewEmailCode { get; set; } = "";
}
