/*
 * Drives a retry dialog for a failed launch: it holds the current failure and a status line, and
 * its generated Launch command reruns the supplied launch delegate. A non-null result replaces the
 * shown failure, while null sets Launched and raises LaunchSucceeded. The Copy command puts the
 * help link, if one was given, or else the failure details on the clipboard.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace SoldaTor.Client.ViewModels;
internal sealed class LaunchFailure
{
    public LaunchFailure(string description, string details)
    {
        Description = description;
        Details = details;
    }

    public string Description { get; }
    public string Details { get; }
}

internal sealed partial class LaunchRecoveryViewModel : ObservableObject
{
    private readonly Func<LaunchFailure?> _launch;
    private readonly string? _helpUrl;
    private readonly Action<string> _copy;
    private readonly ILogger? _logger;
    [ObservableProperty]
    private LaunchFailure _failure;
    [ObservableProperty]
    private string _status = string.Empty;

    public LaunchRecoveryViewModel(
        string title,
        LaunchFailure failure,
        string actionText,
        Func<LaunchFailure?> launch,
        string? helpUrl = null,
        ILogger? logger = null,
        Action<string>? copy = null)
    {
        Title = title;
        _failure = failure;
        ActionText = actionText;
        _launch = launch;
        _helpUrl = helpUrl;
        _logger = logger;
        // Without an injected copier, text goes to the WPF clipboard, whose ExternalException
        // failures Copy catches.
        _copy = copy ?? Clipboard.SetText;
    }

    public string Title { get; }
    public string ActionText { get; }
    public string CopyActionText => _helpUrl is null ? "复制诊断" : "复制帮助链接";
    public bool Launched { get; private set; }

    public event EventHandler? LaunchSucceeded;

    [RelayCommand]
    private void Launch()
    {
        // Clears any earlier copy message before retrying, so a stale status does not sit beside a
        // new failure.
        Status = string.Empty;
        var latest = _launch();
        if (latest is not null)
        {
            // Shows the newest failure; Launched stays false and no event fires.
            Failure = latest;
            return;
        }

        Launched = true;
        LaunchSucceeded?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Copy()
    {
        try
        {
            _copy(_helpUrl ?? Failure.Details);
            Status = _helpUrl is null ? "已复制本次诊断信息。" : "已复制帮助链接。";
        }
        catch (ExternalException exception)
        {
            // The error is logged and reported through Status rather than escaping the command.
            _logger?.Warning(exception, "复制启动失败信息时剪贴板不可用");
            Status = "暂时无法访问剪贴板，请重试，或展开详情后选中内容复制。";
        }
    }
}
