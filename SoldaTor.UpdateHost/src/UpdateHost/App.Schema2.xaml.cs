/*
 * Entry point of the update host. Startup turns on TLS 1.2 and takes a machine-wide named mutex,
 * so only one host runs at a time. It then shows the main window before checking arguments, so a
 * usage error can be shown there. A valid `apply --request <path>` hands the path to
 * `UpdateCoordinator`. On exit the mutex is released only if this instance created it, then
 * disposed.
 */
using System;
using System.Net.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace SoldaTor.UpdateHost
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a field so the handle stays open for the life of the process.
        /// </summary>
        private Mutex? _singleInstanceMutex;
        /// <summary>
        /// Separate flag, because ReleaseMutex throws when called by a thread that does not own the
        /// mutex.
        /// </summary>
        private bool _ownsSingleInstanceMutex;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The OR adds TLS 1.2 to the protocols already enabled instead of replacing them.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            if (!TryAcquireSingleInstanceMutex())
            {
                MessageBox.Show(
                    "另一个闪电围护更新任务正在运行。",
                    "闪电围护更新",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // Exit code 23 marks "another instance already running"; exit code 2 below marks
                // bad arguments.
                Shutdown(23);
                return;
            }

            var window = new MainWindow();
            MainWindow = window;
            window.Show();

            var requestPathOrError = TryParseCommandLine(e.Args, out var requestPath, out var error);
            if (!requestPathOrError)
            {
                await window.ShowTerminalAsync("无法启动更新", error ?? "命令行参数无效。", null);
                window.ShutdownHost(2);
                return;
            }

            var coordinator = new UpdateCoordinator(window);
            await coordinator.RunAsync(requestPath!);
        }

        /// <summary>
        /// Needs exactly three arguments, for example `apply --request C:\x\request.json`. The
        /// first two match case-insensitively. The path only has to be non-blank and is not checked
        /// for existence here.
        /// </summary>
        private static bool TryParseCommandLine(string[] args, out string? requestPath, out string? error)
        {
            requestPath = null;
            error = null;
            if (args.Length != 3
                || !string.Equals(args[0], "apply", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(args[1], "--request", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(args[2]))
            {
                error = "用法: LightningCAD.UpdateHost.exe apply --request \"<request.json 的绝对路径>\"";
                return false;
            }

            requestPath = args[2];
            return true;
        }

        private bool TryAcquireSingleInstanceMutex()
        {
            try
            {
                // Grants authenticated users Synchronize and Modify, so processes under other
                // accounts can open the same mutex instead of failing.
                var mutexSecurity = new MutexSecurity();
                var authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                mutexSecurity.AddAccessRule(new MutexAccessRule(
                    authenticatedUsers,
                    MutexRights.Synchronize | MutexRights.Modify,
                    AccessControlType.Allow));
                // Global\ makes the name shared across sessions. With initiallyOwned true, the
                // caller gains ownership only when the mutex is newly created; when it already
                // exists, createdNew is false.
                _singleInstanceMutex = new Mutex(
                    true,
                    @"Global\SoldaTor.UpdateHost.SingleInstance",
                    out bool createdNew,
                    mutexSecurity);
                _ownsSingleInstanceMutex = createdNew;
                return createdNew;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // OnExit runs on the UI thread that created the mutex in OnStartup, which ReleaseMutex
            // requires. An ApplicationException from a mutex no longer owned is ignored so
            // shutdown continues.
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
}
