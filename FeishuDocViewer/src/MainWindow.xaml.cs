using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace FeishuDocViewer
{
    /// <summary>
    /// Shows one help document in WebView2. The page scripts hide the wiki's own chrome, fill in
    /// the page password, set the page width and report when the document has rendered; the
    /// requested section is scrolled to after that.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const int MaxSectionScanAttempts = 60;
        private const int SectionScanDelayMilliseconds = 250;

        private readonly ViewerProfile _profile;
        private ViewerNavigationRequest _currentRequest;
        private CoreWebView2 _core;
        // Raised by each navigation (and each same-page section request); page messages and
        // scroll passes of an older version are ignored.
        private long _navigationVersion;
        private long _readyVersion = -1;

        internal MainWindow(ViewerNavigationRequest request, ViewerProfile profile)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            InitializeComponent();
            _profile = profile;
            _currentRequest = request;
            Title = profile.WindowTitle;
            ImageSource icon = ViewerWindowIcon.TryLoad(profile, AppContext.BaseDirectory);
            if (icon != null)
            {
                Icon = icon;
            }
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Brings the window forward and opens the request; a request for the page already shown
        /// only moves to its section.
        /// </summary>
        internal void HandleNavigationRequest(ViewerNavigationRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();

            if (_core == null)
            {
                // Still starting: OnLoaded opens the latest request.
                _currentRequest = request;
                return;
            }

            bool samePage = _readyVersion == _navigationVersion &&
                string.Equals(
                    ViewerUrl.GetDocumentKey(_currentRequest.Url),
                    ViewerUrl.GetDocumentKey(request.Url),
                    StringComparison.Ordinal);
            _currentRequest = request;
            if (samePage)
            {
                _navigationVersion++;
                _readyVersion = _navigationVersion;
                _ = ScrollToSectionAsync(_navigationVersion, request.Section);
                return;
            }
            Navigate(request);
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                CoreWebView2Environment environment =
                    await CoreWebView2Environment.CreateAsync(null, _profile.GetDataDirectoryPath());
                await WebView.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = WebView.CoreWebView2;
                await core.AddScriptToExecuteOnDocumentCreatedAsync(WebViewScripts.Bootstrap);
                var maskedDocumentKeys = _profile.GetPagePasswordDocumentKeys();
                if (maskedDocumentKeys.Count > 0)
                {
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(
                        WebViewScripts.CreateDocumentLoadingMaskBootstrapScript(maskedDocumentKeys));
                }
                core.NavigationCompleted += OnNavigationCompleted;
                core.WebMessageReceived += OnWebMessageReceived;
                _core = core;
            }
            catch (Exception exception) when (
                exception is WebView2RuntimeNotFoundException ||
                exception is COMException ||
                exception is InvalidOperationException ||
                exception is UnauthorizedAccessException ||
                exception is System.IO.IOException)
            {
                ViewerLog.Error("WebView2 初始化失败。", exception);
                WebView.Visibility = Visibility.Collapsed;
                StatusText.Text = "无法初始化 WebView2，帮助文档无法显示。\n\n" + exception.Message;
                StatusText.Visibility = Visibility.Visible;
                return;
            }

            Navigate(_currentRequest);
        }

        private void Navigate(ViewerNavigationRequest request)
        {
            _currentRequest = request;
            _navigationVersion++;
            _core.Navigate(request.Url);
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                ViewerLog.Warning("页面加载失败: " + _core.Source + " (" + e.WebErrorStatus + ")");
                return;
            }

            string source = _core.Source;
            long version = _navigationVersion;
            if (_profile.CanUsePagePasswordFor(source))
            {
                _ = _core.ExecuteScriptAsync(WebViewScripts.CreatePasswordAutoFillScript(
                    _profile.PagePassword, ViewerUrl.GetDocumentKey(source)));
            }
            if (_profile.CanControlPageWidthFor(source))
            {
                _ = _core.ExecuteScriptAsync(WebViewScripts.CreatePageWidthApplyScript(
                    _profile.GetDefaultPageWidthMode(),
                    ViewerUrl.GetDocumentKey(source),
                    version,
                    Guid.NewGuid().ToString("N")));
            }
            _ = _core.ExecuteScriptAsync(WebViewScripts.CreateDocumentReadyProbe(version));
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Any page shown can post messages, so one that is not of the scripts' shape is ignored.
            string type;
            long version;
            string status = null;
            string details = null;
            bool timedOut = false;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(e.TryGetWebMessageAsString()))
                {
                    JsonElement message = document.RootElement;
                    type = message.GetProperty("type").GetString();
                    version = message.GetProperty("navigationVersion").GetInt64();
                    if (string.Equals(type, "page-width-result", StringComparison.Ordinal))
                    {
                        status = message.GetProperty("status").GetString();
                        details = message.GetProperty("details").ToString();
                    }
                    else if (string.Equals(type, "document-ready", StringComparison.Ordinal))
                    {
                        timedOut = message.GetProperty("timedOut").GetBoolean();
                    }
                }
            }
            catch (Exception exception) when (
                exception is JsonException ||
                exception is ArgumentException ||
                exception is InvalidOperationException ||
                exception is FormatException ||
                exception is System.Collections.Generic.KeyNotFoundException)
            {
                return;
            }

            if (status != null)
            {
                if (!string.Equals(status, "applied", StringComparison.Ordinal))
                {
                    ViewerLog.Warning("页宽设置未生效 (" + status + "): " + details);
                }
                return;
            }

            // The section is scrolled to once per navigation, when its document has rendered.
            if (!string.Equals(type, "document-ready", StringComparison.Ordinal) ||
                version != _navigationVersion ||
                _readyVersion == version)
            {
                return;
            }
            _readyVersion = version;
            if (timedOut)
            {
                ViewerLog.Warning("等待文档内容超时: " + _core.Source);
            }
            if (_currentRequest.Section != null)
            {
                _ = ScrollToSectionAsync(version, _currentRequest.Section);
            }
        }

        /// <summary>
        /// Long documents render lazily, so the scroll script may report 'scanning' after moving
        /// down; it is run again, with a rising attempt number, until it settles.
        /// </summary>
        private async Task ScrollToSectionAsync(long version, string section)
        {
            try
            {
                for (int attempt = 0; attempt < MaxSectionScanAttempts; attempt++)
                {
                    if (version != _navigationVersion)
                    {
                        return;
                    }

                    string resultJson = await _core.ExecuteScriptAsync(WebViewScripts.CreateScrollScript(section, attempt));
                    using (JsonDocument result = JsonDocument.Parse(resultJson))
                    {
                        JsonElement status;
                        if (result.RootElement.ValueKind != JsonValueKind.Object ||
                            !result.RootElement.TryGetProperty("status", out status))
                        {
                            return;
                        }
                        if (!string.Equals(status.GetString(), "scanning", StringComparison.Ordinal))
                        {
                            if (string.Equals(status.GetString(), "not-found", StringComparison.Ordinal))
                            {
                                JsonElement diagnostics;
                                result.RootElement.TryGetProperty("diagnostics", out diagnostics);
                                ViewerLog.Warning("未找到章节“" + section + "”: " + diagnostics);
                            }
                            return;
                        }
                    }
                    await Task.Delay(SectionScanDelayMilliseconds);
                }
                ViewerLog.Warning("查找章节“" + section + "”超过次数上限。");
            }
            catch (Exception exception) when (
                exception is COMException ||
                exception is InvalidOperationException ||
                exception is JsonException)
            {
                ViewerLog.Warning("跳转章节“" + section + "”失败: " + exception.Message);
            }
        }
    }
}
