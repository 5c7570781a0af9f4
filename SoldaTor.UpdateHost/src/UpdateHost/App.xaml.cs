/*
 * Starts the update host. It takes a machine-wide single-instance lock, shows the main window,
 * validates the command line and hands the request path to UpdateCoordinator. The window appears
 * before argument parsing so that a bad command line can be reported inside it. On exit the lock
 * is released only if this process created it.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SoldaTor.UpdateHost.Services;

namespace SoldaTor.UpdateHost;

public partial class App : Application
{
    private Mutex? _singleInstanceMutex;
    private bool _ownsSingleInstanceMutex;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The OR adds TLS 1.2 to the enabled protocols without removing any already set.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        if (!TryAcquireSingleInstanceMutex())
        {
            MessageBox.Show(
                "另一个闪电围护更新任务正在运行。",
                "闪电围护更新",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Exit code 23 marks that another instance holds the lock; no window has been created
            // at this point.
            Shutdown(23);
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        // On a bad command line the error is shown in the window, and the host then exits with
        // code 2.
        if (!TryParseCommandLine(e.Args, out var requestPath, out var parseError))
        {
            await window.ShowTerminalAsync(
                "无法启动更新",
                parseError ?? "命令行参数无效。",
                tone: UpdatePromptTone.Error).ConfigureAwait(true);
            window.ShutdownHost(2);
            return;
        }

        var coordinator = new UpdateCoordinator(window);
        await coordinator.RunAsync(requestPath!).ConfigureAwait(true);
    }

    private static bool TryParseCommandLine(string[] args, out string? requestPath, out string? error)
    {
        requestPath = null;
        error = null;
        // Exactly three arguments are needed: "apply" and "--request" (both case-insensitive) and
        // a non-blank path. The path's form is not checked here.
        if (args.Length != 3
            || !string.Equals(args[0], "apply", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(args[1], "--request", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(args[2]))
        {
            error = "用法: SoldaTor.UpdateHost.exe apply --request \"<request.json 的绝对路径>\"";
            return false;
        }

        requestPath = args[2];
        return true;
    }

    private bool TryAcquireSingleInstanceMutex()
    {
        try
        {
            // Grants authenticated users modify and synchronize rights on the named mutex, so
            // processes running under other accounts can open it too.
            var security = new MutexSecurity();
            var authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            security.AddAccessRule(new MutexAccessRule(
                authenticatedUsers,
                MutexRights.Modify | MutexRights.Synchronize,
                AccessControlType.Allow));
            // The Global prefix makes the name visible across sessions. Ownership is requested,
            // but createdNew is true only when this call created the mutex, and that value alone
            // decides whether this is the sole instance.
            _singleInstanceMutex = new Mutex(
                true,
                @"Global\SoldaTor.UpdateHost.SingleInstance",
                out var createdNew,
                security);
            _ownsSingleInstanceMutex = createdNew;
            return createdNew;
        }
        catch (UnauthorizedAccessException)
        {
            // A mutex that exists but cannot be opened is also treated as another instance
            // running.
            return false;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Releases the mutex only when this process created, and so owns, it; an
        // ApplicationException from releasing is ignored so exit continues.
        if (_ownsSingleInstanceMutex)
        {
            try
            {
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
