/*
 * Runs a startup screen that tries to restore a saved login and tells the caller whether to
 * continue with the session or show the login page. RestoreLoginAsync stores the restore delegate
 * and lifetime token, creates a pending decision, and starts the first attempt through
 * RetryCommand. The returned task gives true on success, false when the user picks login, and is
 * canceled when the lifetime token fires or on Dispose. Each attempt runs under its own linked
 * token source, which is kept in a shared field so GoToLogin and Dispose can cancel it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SoldaTor.Client.ViewModels;

public partial class StartupViewModel : ObservableObject, IDisposable
{
    private readonly Action _exitApplication;
    private readonly TimeSpan _slowConnectionDelay;
    private Func<CancellationToken, Task> _restoreSession;
    /// <summary>
    /// Completes at most once, so later TrySet calls from retries, commands or Dispose have no
    /// effect.
    /// </summary>
    private TaskCompletionSource<bool> _decision;
    private CancellationToken _lifetime;
    private CancellationTokenRegistration _lifetimeRegistration;
    private CancellationTokenSource _attemptCancellation;

    public StartupViewModel(Action exitApplication, TimeSpan? slowConnectionDelay = null)
    {
        _exitApplication = exitApplication;
        _slowConnectionDelay = slowConnectionDelay ?? TimeSpan.FromSeconds(5);
    }

    [ObservableProperty]
    private string _message = "正在准备客户端…";

    [ObservableProperty]
    private string _phase = "本机准备";

    [ObservableProperty]
    private string _detail = "正在读取设置并准备界面。";

    [ObservableProperty]
    private bool _isBusy = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    private bool _canRetry;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GoToLoginCommand))]
    private bool _canGoToLogin;

    public string Version =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? string.Empty;

    public void SetStage(string message, string phase, string detail)
    {
        Message = message;
        Phase = phase;
        Detail = detail;
        IsBusy = true;
        CanRetry = false;
        CanGoToLogin = false;
    }

    public void ShowStartupFailure()
    {
        Message = "客户端准备失败";
        Phase = "启动失败";
        Detail = "请退出后重新启动；如仍失败，请联系管理员并提供客户端日志。";
        IsBusy = false;
        CanRetry = false;
        CanGoToLogin = false;
    }

    public Task<bool> RestoreLoginAsync(
        Func<CancellationToken, Task> restoreSession,
        CancellationToken cancellationToken)
    {
        _restoreSession = restoreSession;
        _lifetime = cancellationToken;
        // Asynchronous continuations stop the awaiting caller from running inline inside a command
        // handler or the cancellation callback that completes this task.
        _decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _lifetimeRegistration = cancellationToken.Register(
            () => _decision.TrySetCanceled());

        // SetStage inside the attempt disables retry again until a failure re-enables it.
        CanRetry = true;
        // Not awaited: the caller learns the outcome only through the decision task.
        _ = RetryCommand.ExecuteAsync(null);
        return _decision.Task;
    }

    [RelayCommand(CanExecute = nameof(CanRetry))]
    private Task RetryAsync() => RestoreAttemptAsync();

    private async Task RestoreAttemptAsync()
    {
        // Does nothing before RestoreLoginAsync is called or once a decision exists.
        if (_decision is null || _decision.Task.IsCompleted)
        {
            return;
        }

        // Linked to the lifetime token, so shutdown, GoToLogin or Dispose can each stop this
        // attempt.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(_lifetime);
        _attemptCancellation = attempt;
        var token = attempt.Token;

        SetStage("正在恢复登录状态…", "恢复登录", "即将打开工作台。");
        // Not awaited; the finally block cancels it, so the prompt appears only if the attempt is
        // still running after the delay.
        _ = ShowSlowConnectionAsync(token);
        try
        {
            await _restoreSession(token);
            // A restore that finishes after cancellation, for example after the user chose login,
            // must not report success.
            token.ThrowIfCancellationRequested();
            CanRetry = false;
            CanGoToLogin = false;
            _decision.TrySetResult(true);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Late failures are dropped so they cannot overwrite the screen after cancellation or
            // a decision.
            if (token.IsCancellationRequested || _decision.Task.IsCompleted)
            {
                return;
            }
            Log.Warning(ex, "启动登录恢复失败");
            Message = "暂时无法恢复登录";
            Phase = "恢复失败";
            Detail = "可以重试，或前往登录页面重新登录。";
            IsBusy = false;
            CanRetry = true;
            CanGoToLogin = true;
        }
        finally
        {
            // Stops the slow-connection timer so it cannot overwrite the success or failure text.
            attempt.Cancel();
            // Clears the shared field only if it still refers to this attempt.
            if (ReferenceEquals(_attemptCancellation, attempt))
            {
                _attemptCancellation = null;
            }
        }
    }

    private async Task ShowSlowConnectionAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(_slowConnectionDelay, token);
            // Guards against the delay finishing just as the attempt is cancelled.
            token.ThrowIfCancellationRequested();
            Message = "恢复登录所需时间较长";
            Phase = "仍在连接";
            Detail = "可以继续等待，或前往登录页面。";
            CanGoToLogin = true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoToLogin))]
    private void GoToLogin()
    {
        // Cancelling first sends an in-flight restore down the cancellation path instead of
        // reporting success.
        _attemptCancellation?.Cancel();
        _decision?.TrySetResult(false);
        CanRetry = false;
        CanGoToLogin = false;
    }

    [RelayCommand]
    private void Exit() => _exitApplication();

    public void Dispose()
    {
        _attemptCancellation?.Cancel();
        _decision?.TrySetCanceled();
        // If RestoreLoginAsync never ran, this is a default registration and disposing it does
        // nothing.
        _lifetimeRegistration.Dispose();
    }
}
