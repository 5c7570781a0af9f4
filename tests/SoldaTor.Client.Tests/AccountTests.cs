using System;
using System.IO;
using System.Threading.Tasks;
using Alrato.Core.StdDot.GM;
using SoldaTor.HttpApi;
using SoldaTor.HttpApi.Models;
using SoldaTor.Infrastructure.Config;
using Xunit;

// The login, register and forgot-password windows' requests, as their view models send them.
public class AccountTests
{
    [Fact]
    public async Task RegisteredAccountResetsItsPasswordAndSignsInWhileAnUnknownAccountIsRefused()
    {
        var log = new StringWriter();
        using var server = StandIn.Start(Path.GetTempPath(), "tester@example.com", log);
        var api = new LtClientApiClient(server.BaseUrl);
        const string email = "new-user@example.com";

        (await api.SendRegisterCodeAsync(email)).Validate();
        (await api.RegisterAsync(new RegisterRequest
        {
            Email = email, EmailCode = StandIn.LastCode(log, "mail to " + email + ": register"),
            Password = GMUtil.SM2Encrypt(LtServerConfig.DefaultPublicKey, "first-secret")
        })).Validate();

        (await api.SendResetCodeAsync(new SendResetCodeRequest { Email = email, Channel = "Email" })).Validate();
        var reset = await api.ResetPasswordAsync(new ResetPasswordRequest
        {
            Email = email, Channel = "Email", Code = StandIn.LastCode(log, "mail to " + email + ": reset"),
            PasswordNew = GMUtil.SM2Encrypt(LtServerConfig.DefaultPublicKey, "second-secret")
        });
        reset.Validate();
        Assert.True(reset.Data);

        Assert.False(string.IsNullOrEmpty((await LoginAsync(api, log, email)).AccessToken));
        var refused = await Assert.ThrowsAsync<HttpApiClientException>(() => LoginAsync(api, log, "nobody@example.com"));
        Assert.Contains("账号或密码错误", refused.Message);
    }

    private static async Task<LoginResponse> LoginAsync(ILtClientApiClient api, StringWriter log, string account)
    {
        var captcha = await api.GetCaptchaAsync();
        return await api.LoginAsync(new LoginRequest
        {
            Account = account, Password = GMUtil.SM2Encrypt(LtServerConfig.DefaultPublicKey, "second-secret"),
            CodeId = Convert.ToInt64(captcha.Data!.CodeId), Code = StandIn.LastCode(log, "captcha " + captcha.Data.CodeId)
        }, LoginMethodEnum.Client, string.Empty, string.Empty, string.Empty);
    }
}
