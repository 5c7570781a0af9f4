/*
 * Host window for update progress and user choices. `Report` implements IProgress and shows status
 * text plus a determinate or indeterminate bar. `PromptAsync` shows the buttons enabled by an
 * `UpdatePrompt` and returns a task that a button click completes. Only one prompt may be pending,
 * tracked by `_promptCompletion`; a click or `HideActions` clears it. The window refuses to close
 * until `ShutdownHost` sets the close flag.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SoldaTor.UpdateHost.Services;

namespace SoldaTor.UpdateHost
{
    /// <summary>
    /// Each Allow flag reveals one button. Close is always shown, and Open log appears only for a
    /// non-blank LogPath.
    /// </summary>
    public sealed class UpdatePrompt
    {
        public string Status { get; set; } = string.Empty;

        public string Detail { get; set; } = string.Empty;

        public bool AllowRetry { get; set; }

        public string RetryText { get; set; } = "重试";

        public bool AllowRestartClient { get; set; }

        public bool AllowUseOss { get; set; }

        public bool AllowOpenDownloadPage { get; set; }

        public string? LogPath { get; set; }
    }

    public partial class MainWindow : Window, IProgress<UpdateProgress>
    {
        /// <summary>
        /// Non-null exactly while a prompt is waiting for a click.
        /// </summary>
        private TaskCompletionSource<UpdateUserAction>? _promptCompletion;
        private string? _logPath;
        private bool _allowWindowClose;

        public MainWindow()
        {
            InitializeComponent();
        }

        public void SetTargetVersion(string version)
        {
            VersionText.Text = "v" + version;
        }

        public void Report(UpdateProgress value)
        {
            // BeginInvoke queues the update without blocking the calling worker, so the screen may
            // change after Report has already returned.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Report(value)));
                return;
            }

            StatusText.Text = value.Status;
            DetailText.Text = value.Detail;
            if (value.Percent.HasValue)
            {
                Progress.IsIndeterminate = false;
                // Clamps to the bar's range, so 120 shows as 100 and -5 as 0.
                Progress.Value = Math.Max(0, Math.Min(100, value.Percent.Value));
            }
            else
            {
                Progress.IsIndeterminate = true;
            }
        }

        public Task<UpdateUserAction> PromptAsync(UpdatePrompt prompt)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke runs synchronously on the UI thread and hands that thread's Task back to
                // the caller.
                return Dispatcher.Invoke(() => PromptAsync(prompt));
            }
            // A second prompt while one is pending throws; a click or HideActions must clear the
            // first.
            if (_promptCompletion != null)
            {
                throw new InvalidOperationException("An update prompt is already active.");
            }

            StatusText.Text = prompt.Status;
            DetailText.Text = prompt.Detail;
            // Makes the bar determinate but keeps its last value.
            Progress.IsIndeterminate = false;
            _logPath = prompt.LogPath;
            OpenLogButton.Visibility = string.IsNullOrWhiteSpace(_logPath)
                ? Visibility.Collapsed
                : Visibility.Visible;
            RestartClientButton.Visibility = prompt.AllowRestartClient
                ? Visibility.Visible
                : Visibility.Collapsed;
            UseOssButton.Visibility = prompt.AllowUseOss
                ? Visibility.Visible
                : Visibility.Collapsed;
            OpenDownloadPageButton.Visibility = prompt.AllowOpenDownloadPage
                ? Visibility.Visible
                : Visibility.Collapsed;
            RetryButton.Content = prompt.RetryText;
            RetryButton.Visibility = prompt.AllowRetry ? Visibility.Visible : Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Visible;
            // Awaiting code can resume directly inside the click handler that completes this
            // source.
            _promptCompletion = new TaskCompletionSource<UpdateUserAction>();
            Activate();
            return _promptCompletion.Task;
        }

        /// <summary>
        /// Sets no Allow flags, so only Close, plus Open log when logPath is non-blank, is offered.
        /// </summary>
        public Task<UpdateUserAction> ShowTerminalAsync(string status, string detail, string? logPath)
            => PromptAsync(new UpdatePrompt { Status = status, Detail = detail, LogPath = logPath });

        public void HideActions()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(HideActions);
                return;
            }
            // Drops the pending source without completing it, so anything awaiting that task does
            // not resume.
            _promptCompletion = null;
            OpenLogButton.Visibility = Visibility.Collapsed;
            RestartClientButton.Visibility = Visibility.Collapsed;
            UseOssButton.Visibility = Visibility.Collapsed;
            OpenDownloadPageButton.Visibility = Visibility.Collapsed;
            RetryButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Collapsed;
        }

        public void ShutdownHost(int exitCode = 0)
        {
            _allowWindowClose = true;
            // The flag is set first so that OnClosing, raised during Shutdown, lets the window
            // close.
            Application.Current.Shutdown(exitCode);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_allowWindowClose)
            {
                // Cancels every close, such as the title-bar button, that does not come through
                // ShutdownHost.
                e.Cancel = true;
            }
            base.OnClosing(e);
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            CompletePrompt(UpdateUserAction.Retry);
        }

        private void RestartClientButton_Click(object sender, RoutedEventArgs e)
        {
            CompletePrompt(UpdateUserAction.RestartClient);
        }

        private void UseOssButton_Click(object sender, RoutedEventArgs e)
        {
            CompletePrompt(UpdateUserAction.UseOss);
        }

        private void OpenDownloadPageButton_Click(object sender, RoutedEventArgs e)
        {
            CompletePrompt(UpdateUserAction.OpenDownloadPage);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CompletePrompt(UpdateUserAction.Close);
        }

        private void CompletePrompt(UpdateUserAction action)
        {
            // Clears the field before completing, so a continuation can open a new prompt without
            // hitting the "already active" check. A second click finds null and does nothing.
            var completion = _promptCompletion;
            _promptCompletion = null;
            completion?.TrySetResult(action);
        }

        private void OpenLogButton_Click(object sender, RoutedEventArgs e)
        {
            // Both a blank path and a file not yet created give the same notice.
            if (string.IsNullOrWhiteSpace(_logPath) || !File.Exists(_logPath))
            {
                MessageBox.Show(this, "日志文件尚不存在。", "闪电围护更新", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // Shell execute opens the log with the application the system associates with it.
                Process.Start(new ProcessStartInfo { FileName = _logPath, UseShellExecute = true });
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "无法打开日志", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
