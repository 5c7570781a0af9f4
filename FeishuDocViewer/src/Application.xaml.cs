/*
 * Starts the viewer by loading the profile, configuring the log and turning the command line into
 * a navigation request. If another instance already runs for this session and InstanceId, the
 * request is sent to that primary instance and this process exits. Otherwise this process becomes
 * the primary, starts a server for requests from later launches and opens the main window.
 * Requests from other instances are posted to the dispatcher, and one that is handled before the
 * window exists is held in _queuedRequest and replayed after Show. Exit code 2 means bad arguments
 * and 3 means a failed startup.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace FeishuDocViewer
{
    public partial class App : Application
    {
        private SingleInstanceCoordinator _singleInstance;
        private MainWindow _mainWindow;
        /// <summary>
        /// Holds one request that arrived before _mainWindow was set; a later early request
        /// overwrites it.
        /// </summary>
        private ViewerNavigationRequest _queuedRequest;
        private ViewerProfile _profile;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _profile = ViewerProfile.LoadOrFallback(
                Path.Combine(AppContext.BaseDirectory, "Configs", "ViewerProfile.json"));
            ViewerLog.Configure(_profile.GetLogDirectoryPath());

            ViewerNavigationRequest request;
            try
            {
                // Arguments are parsed before the instance check, so the process that received bad
                // arguments reports them itself and exits with code 2.
                request = ViewerCommandLineParser.Parse(e.Args, _profile.DefaultUrl);
            }
            catch (ViewerCommandLineException ex)
            {
                ViewerLog.Warning("命令行参数无效: " + ex.Message);
                MessageBox.Show(ex.Message + "\n\n" + ViewerCommandLineParser.Usage,
                    "FeishuDocViewer 参数错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(2);
                return;
            }

            try
            {
                string instanceName = SingleInstanceNames.ForCurrentUserSession(_profile.InstanceId);
                _singleInstance = new SingleInstanceCoordinator(instanceName);
                if (!_singleInstance.IsPrimaryInstance)
                {
                    await _singleInstance.SendToPrimaryAsync(request);
                    Shutdown(0);
                    return;
                }

                // The server is started before the window is built, so a request can be handled
                // while _mainWindow is still null; QueueNavigationRequest keeps it for replay.
                _singleInstance.StartServer(QueueNavigationRequest);
                _mainWindow = new MainWindow(request, _profile);
                MainWindow = _mainWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                _mainWindow.Show();
                // Replays a request that was handled while the window did not yet exist, and
                // clears the slot so it is not handled twice.
                if (_queuedRequest != null)
                {
                    var queued = _queuedRequest;
                    _queuedRequest = null;
                    _mainWindow.HandleNavigationRequest(queued);
                }
            }
            catch (Exception ex)
            {
                ViewerLog.Error("FeishuDocViewer 启动失败。", ex);
                // For an IOException that wraps another exception, the inner message is shown
                // instead of the outer one.
                string message = ex is IOException && ex.InnerException != null
                    ? ex.InnerException.Message
                    : ex.Message;
                MessageBox.Show("无法启动帮助文档查看器。\n\n" + message,
                    "FeishuDocViewer 启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(3);
            }
        }

        private void QueueNavigationRequest(ViewerNavigationRequest request)
        {
            // The server callback is posted to the dispatcher, so _mainWindow and _queuedRequest
            // are only read and written on the UI thread.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (_mainWindow == null)
                {
                    _queuedRequest = request;
                    return;
                }
                _mainWindow.HandleNavigationRequest(request);
            }));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // This is null when startup ended before the coordinator was created, for example
            // after an argument error.
            _singleInstance?.Dispose();
            base.OnExit(e);
        }
    }
}
