/*
 * Shows update progress and asks the user to decide what happens next. Report can be called from
 * any thread and is moved onto the dispatcher. It redraws the three phase steps and the progress
 * bar, but it is ignored while a prompt is waiting or a cancellation is under way. PromptAsync
 * shows the action buttons and returns a task that a button click or a close request completes.
 * Only one prompt can be open at a time. Closing the window is refused until ShutdownHost runs.
 * Until then a close becomes RequestClose, which either answers the open prompt with Close or runs
 * the preparation-cancel callback once.
 */
using SoldaTor.UpdateHost.Services;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;

namespace SoldaTor.UpdateHost
{
    public partial class MainWindow : IProgress<UpdateProgress>
    {
        /// <summary>
        /// Non-null exactly while a prompt is waiting for the user; Report skips updates then, and
        /// PromptAsync throws if another prompt is opened.
        /// </summary>
        private TaskCompletionSource<UpdateUserAction> _promptCompletion;

        /// <summary>
        /// Used at most once by RequestClose. CompletePrompt clears it for every action except
        /// Retry, so a retried attempt can still be cancelled.
        /// </summary>
        private Action _cancelPreparation;

        private string _logPath;
        /// <summary>
        /// Set only by ShutdownHost; until then OnClosing cancels every close.
        /// </summary>
        private bool _allowWindowClose;
        /// <summary>
        /// Nothing here resets it, so once cancellation starts every later Report call is dropped.
        /// </summary>
        private bool _isCancellingPreparation;
        /// <summary>
        /// SetStep compares each step against this value by enum order.
        /// </summary>
        private UpdatePhase _phase;
        public MainWindow()
        {
            InitializeComponent();
            UpdateWindowTheme.Apply(Resources, UpdateWindowTheme.UseDarkTheme());
        }

        public void SetVersionTransition(string sourceVersion, string targetVersion)
        {
            VersionText.Text = "v" + sourceVersion + " → v" + targetVersion;
            VersionHeader.Visibility = Visibility.Visible;
        }

        public void Report(UpdateProgress value)
        {
            // Callers through IProgress may be worker threads; BeginInvoke queues the update
            // without blocking them, so it is applied later on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Report(value)));
                return;
            }

            // Keeps progress messages from overwriting an open prompt or the cancelling message.
            if (_promptCompletion != null || _isCancellingPreparation)
            {
                return;
            }

            SetPhase(value.Phase, UpdatePromptTone.Normal);
            SetMessage(value.Status, value.Detail, UpdatePromptTone.Normal);
            // Example: Installing with Percent null gives a moving bar; Completed is never
            // indeterminate and the bar is hidden anyway.
            Progress.IsIndeterminate = !value.Percent.HasValue
                && value.Phase != UpdatePhase.Completed;
            // Clamped to 0..100, so 120 shows as 100, -5 as 0 and null as 0.
            Progress.Value = Math.Max(0, Math.Min(100, value.Percent ?? 0));
            Progress.Visibility = value.Phase == UpdatePhase.Completed
                ? Visibility.Collapsed : Visibility.Visible;
        }

        public Task<UpdateUserAction> PromptAsync(UpdatePrompt prompt)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke blocks until the prompt is set up on the UI thread, then hands the same
                // task back to the caller.
                return Dispatcher.Invoke(() => PromptAsync(prompt));
            }

            if (_promptCompletion != null)
            {
                throw new InvalidOperationException("An update prompt is already active.");
            }

            // A null Phase keeps the current phase but redraws the steps in the prompt's tone.
            SetPhase(prompt.Phase ?? _phase, prompt.Tone);
            SetMessage(prompt.Status, prompt.Detail, prompt.Tone);
            Progress.Visibility = Visibility.Collapsed;
            Progress.IsIndeterminate = false;
            Progress.Value = 0;
            _logPath = prompt.LogPath;
            OpenLogButton.Visibility = string.IsNullOrWhiteSpace(_logPath)
                ? Visibility.Collapsed : Visibility.Visible;
            RestartClientButton.Visibility = prompt.AllowRestartClient
                ? Visibility.Visible : Visibility.Collapsed;
            OpenDownloadPageButton.Visibility = prompt.AllowOpenDownloadPage
                ? Visibility.Visible : Visibility.Collapsed;
            RetryButton.Content = prompt.RetryText;
            RetryButton.Visibility = prompt.AllowRetry
                ? Visibility.Visible : Visibility.Collapsed;
            // Close is styled as the primary button only when no Retry or Restart choice is
            // offered.
            CloseButton.Style = (Style)FindResource(
                prompt.AllowRetry || prompt.AllowRestartClient
                ? "UpdateButton" : "UpdatePrimaryButton");

            // RunContinuationsAsynchronously stops the code awaiting this task from running inline
            // inside the button click's TrySetResult call.
            var completion = new TaskCompletionSource<UpdateUserAction>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _promptCompletion = completion;
            UpdateActions();
            Activate();
            return completion.Task;
        }

        /// <summary>
        /// Wraps PromptAsync, setting only the message, log path, phase and tone; the tone defaults
        /// to Error.
        /// </summary>
        public Task<UpdateUserAction> ShowTerminalAsync(
            string status, string detail, string logPath = null,
            UpdatePhase? phase = null, UpdatePromptTone tone = UpdatePromptTone.Error)
        {
            return PromptAsync(new UpdatePrompt
            {
                Status = status,
                Detail = detail,
                LogPath = logPath,
                Phase = phase,
                Tone = tone
            });
        }

        internal void SetPreparationCancellation(Action cancelPreparation)
        {
            // Throws if called off the UI thread, whereas Report and PromptAsync marshal the call
            // for you.
            Dispatcher.VerifyAccess();
            _cancelPreparation = cancelPreparation;
            UpdateActions();
        }

        public void ShutdownHost(int exitCode = 0)
        {
            // Set before Shutdown, so the window close that shutdown causes gets through
            // OnClosing.
            _allowWindowClose = true;
            Application.Current.Shutdown(exitCode);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_allowWindowClose)
            {
                // The title-bar close is handled the same way as the Close button.
                e.Cancel = true;
                RequestClose();
            }
            base.OnClosing(e);
        }

        private void SetMessage(string status, string detail, UpdatePromptTone tone)
        {
            StatusText.Text = status;
            StatusText.SetResourceReference(
                System.Windows.Controls.TextBlock.ForegroundProperty, tone == UpdatePromptTone.Error
                ? "Update.Error" : tone == UpdatePromptTone.Warning
                ? "Update.Warning" : "Update.Text");

            DetailText.Text = detail;
            // An empty detail hides the detail line.
            DetailText.Visibility = detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SetPhase(UpdatePhase phase, UpdatePromptTone tone)
        {
            _phase = phase;
            PhaseSteps.Visibility = Visibility.Visible;
            SetStep(PrepareStep, UpdatePhase.Preparing, "准备安装", tone);
            SetStep(InstallStep, UpdatePhase.Installing, "安装", tone);
            SetStep(VerifyStep, UpdatePhase.VerifyingFiles, "校验文件", tone);
        }

        private void SetStep(
            System.Windows.Controls.TextBlock label, UpdatePhase step,
            string text, UpdatePromptTone tone)
        {
            string symbol, resource, status;
            // Example: with _phase Installing, Prepare shows as done, Install as current and
            // Verify as waiting; the same tone check colours the current step.
            if (step < _phase)
            {
                symbol = "✓"; resource = "Update.Success"; status = "已完成";
            }
            else if (step == _phase)
            {
                symbol = tone == UpdatePromptTone.Normal ? "●" : "!";
                resource = tone == UpdatePromptTone.Error ? "Update.Error"
                    : tone == UpdatePromptTone.Warning ? "Update.Warning"
                    : "Update.Accent";
                status = tone == UpdatePromptTone.Normal ? "当前阶段" : "需处理";
            }
            else
            {
                symbol = "○"; resource = "Update.SecondaryText"; status = "等待";
            }

            label.Text = symbol + "  " + text;
            label.SetResourceReference(
                System.Windows.Controls.TextBlock.ForegroundProperty, resource);
            // The accessible name combines the step label with its state so screen readers hear
            // both.
            AutomationProperties.SetName(label, text + "，" + status);
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            CompletePrompt(UpdateUserAction.Retry);
        }

        private void RestartClientButton_Click(object sender, RoutedEventArgs e)
        {
            CompletePrompt(UpdateUserAction.RestartClient);
        }

        private void OpenDownloadPageButton_Click(object sender, RoutedEventArgs e)
        {
            CompletePrompt(UpdateUserAction.OpenDownloadPage);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            RequestClose();
        }

        private void RequestClose()
        {
            // Closing while a prompt is open answers it with Close instead of cancelling.
            if (_promptCompletion != null)
            {
                CompletePrompt(UpdateUserAction.Close);
                return;
            }

            // Taken into a local and then cleared, so repeated close requests cannot run the
            // cancel twice.
            var cancel = _cancelPreparation;
            if (cancel == null)
            {
                return;
            }

            _cancelPreparation = null;
            _isCancellingPreparation = true;
            SetMessage("正在取消更新", "正在结束安装包准备，请稍候。", UpdatePromptTone.Normal);
            Progress.IsIndeterminate = true;
            Progress.Visibility = Visibility.Visible;
            UpdateActions();
            // Called last, after the UI already shows the cancelling state and the cancel button
            // is hidden.
            cancel();
        }

        private void CompletePrompt(UpdateUserAction action)
        {
            var completion = _promptCompletion;
            if (completion == null)
            {
                return;
            }

            // Any final answer also drops the cancel option; Retry keeps it for the next attempt.
            if (action != UpdateUserAction.Retry)
            {
                _cancelPreparation = null;
            }

            // Cleared before the result is set, so code resuming from the task sees no open prompt
            // and can open a new one.
            _promptCompletion = null;
            UpdateActions();
            completion.TrySetResult(action);
        }

        private void UpdateActions()
        {
            var hasPrompt = _promptCompletion != null;
            // The cancel button appears only when no prompt is open.
            var canCancelPreparation = !hasPrompt && _cancelPreparation != null;
            PromptActions.Visibility = hasPrompt ? Visibility.Visible : Visibility.Collapsed;
            CancelPreparationButton.Visibility = canCancelPreparation
                ? Visibility.Visible : Visibility.Collapsed;
            Actions.Visibility = hasPrompt || canCancelPreparation
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OpenLogButton_Click(object sender, RoutedEventArgs e)
        {
            // A blank path or a file not yet written gets an information box instead of a launch
            // failure.
            if (string.IsNullOrWhiteSpace(_logPath) || !File.Exists(_logPath))
            {
                MessageBox.Show(this, "日志文件尚不存在。", "闪电围护更新",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // UseShellExecute opens the log with whatever program the system associates with
                // it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = _logPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "无法打开日志",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
