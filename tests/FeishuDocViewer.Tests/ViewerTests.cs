using FeishuDocViewer;
using Xunit;

namespace FeishuDocViewer.Tests;

// WPF and WebView2 do not load under Mono: these run the logic the window and App.OnStartup rest on.
public class ViewerTests
{
    private const string DefaultUrl = "https://docs-tenant.example/wiki/EAkswXcTTiyTwQk6PPEcMnvjnSb";

    [Fact]
    public void CommandLineBecomesNavigationRequest()
    {
        var request = ViewerCommandLineParser.Parse(
            new[] { " https://Docs-Tenant.example/wiki/Abc123/?from=help ", "--section", " 安装\u200B  说明 " },
            DefaultUrl);

        Assert.Equal("https://docs-tenant.example/wiki/Abc123?from=help", request.Url);
        Assert.Equal("安装 说明", request.Section);
        Assert.Equal(DefaultUrl, ViewerCommandLineParser.Parse(new string[0], DefaultUrl).Url);
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--section")]
    [InlineData("http://docs-tenant.example/wiki/Abc123")]
    [InlineData("https://docs-tenant.example/wiki/Abc123/edit")]
    public void BadArgumentGivesUsageError(string argument)
    {
        Assert.Throws<ViewerCommandLineException>(() => ViewerCommandLineParser.Parse(new[] { argument }, DefaultUrl));
    }

    [Fact]
    public void DocumentUrlNormalizesToItsDocumentKey()
    {
        Assert.Equal(
            "https://docs-tenant.example/wiki/Abc123",
            ViewerUrl.GetDocumentKey(ViewerUrl.Normalize("https://DOCS-TENANT.example:443/wiki/Abc123//?from=x#part")));
    }

    [Fact]
    public void ShippedAndFallbackProfilesOpenPagesTheScriptsKeyOn()
    {
        var shipped = ViewerProfile.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Configs", "ViewerProfile.json")));
        foreach (var profile in new[] { shipped, ViewerProfile.CreateFallback() })
        {
            string key = ViewerUrl.GetDocumentKey(profile.DefaultUrl);
            string script = WebViewScripts.CreatePasswordAutoFillScript("secret", key);
            Assert.Contains("return '" + key.Substring(0, key.IndexOf("/wiki/")) + "' + path;", script);
        }
    }

    [Fact]
    public async Task SecondStartHandsItsRequestToTheFirst()
    {
        string name = SingleInstanceNames.ForCurrentUserSession("tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        var received = new TaskCompletionSource<ViewerNavigationRequest>();
        using (var first = new SingleInstanceCoordinator(name))
        using (var second = new SingleInstanceCoordinator(name))
        {
            Assert.True(first.IsPrimaryInstance);
            Assert.False(second.IsPrimaryInstance);
            first.StartServer(request => received.TrySetResult(request));

            await second.SendToPrimaryAsync(new ViewerNavigationRequest("https://docs-tenant.example/wiki/Abc123", "安装说明"));

            Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(10000)));
            var handedOver = await received.Task;
            Assert.Equal("https://docs-tenant.example/wiki/Abc123", handedOver.Url);
            Assert.Equal("安装说明", handedOver.Section);
        }
    }
}
