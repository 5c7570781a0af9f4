/*
 * Polls the server heartbeat on a thread-pool timer, first immediately after Start and then once
 * per interval. Each tick runs CheckAsync, which skips a tick while another is still running,
 * treats only a 200 response reporting online as online and any exception as offline, and hands
 * the result to PublishStatus. PublishStatus stores the new state and raises OnlineStatusChanged
 * only when it differs from the previous one. _lifetimeGate orders Start, Dispose and status
 * changes, so no event is raised after Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.HttpApi;
using Serilog;

namespace SoldaTor.Client.Services
{
    /// <summary>
    /// 后台心跳服务
    /// 按指定间隔（默认5分钟）请求服务器心跳接口获取在线状态
    /// 通过 OnlineStatusChanged 事件通知订阅者在线状态变更
    /// </summary>
    public sealed class HeartbeatService : IDisposable
    {
        private readonly ILtClientApiClient _apiClient;
        private readonly ILogger _logger;
        private readonly TimeSpan _interval;
        private Timer _timer;
        private volatile bool _disposed;
        private bool _started;
        /// <summary>
        /// 1 while a check is running, 0 otherwise; set with CompareExchange.
        /// </summary>
        private int _tickInProgress;

        /// <summary>
        /// Starts offline, so a first offline result raises no event and a first online result
        /// does.
        /// </summary>
        private volatile bool _isOnline;
        private readonly object _lifetimeGate = new object();

        /// <summary>
        /// 在线状态变更事件
        /// </summary>
        public event Action<bool> OnlineStatusChanged;

        /// <summary>
        /// 当前在线状态
        /// </summary>
        public bool IsOnline => _isOnline;

        /// <summary>
        /// The handler runs after the lock is released; an exception it throws reaches CheckAsync's
        /// outer catch and is logged as a warning.
        /// </summary>
        private void PublishStatus(bool isOnline)
        {
            lock (_lifetimeGate)
            {
                if (_disposed || _isOnline == isOnline)
                {
                    return;
                }

                _isOnline = isOnline;
            }

            var handler = OnlineStatusChanged;
            if (handler == null)
            {
                return;
            }

            handler(isOnline);
        }

        /// <summary>
        /// intervalMinutes becomes the timer period; with zero the timer fires once and does not
        /// repeat.
        /// </summary>
        public HeartbeatService(ILtClientApiClient apiClient, ILogger logger, int intervalMinutes = 5)
        {
            _apiClient = apiClient;
            _logger = logger;
            _interval = TimeSpan.FromMinutes(intervalMinutes);
        }

        /// <summary>
        /// 启动心跳服务
        /// </summary>
        public void Start()
        {
            lock (_lifetimeGate)
            {
                if (_disposed || _started)
                {
                    return;
                }

                _started = true;
                // A zero due time runs the first check right away on a thread-pool thread.
                _timer = new Timer(OnTimerTick, null, TimeSpan.Zero, _interval);
                _logger.Information("HeartbeatService 已启动，间隔 {Interval}", _interval);
            }
        }

        /// <summary>
        /// CheckAsync catches its own exceptions, so none escape this async void handler.
        /// </summary>
        private async void OnTimerTick(object state)
        {
            await CheckAsync().ConfigureAwait(false);
        }

        internal async Task CheckAsync()
        {
            // A tick that fires while the previous check is still awaiting the server is dropped
            // rather than queued.
            if (_disposed || Interlocked.CompareExchange(ref _tickInProgress, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // Checked again after taking the flag, because Dispose may have run in between.
                if (_disposed)
                {
                    return;
                }

                bool isOnline;
                try
                {
                    var response = await _apiClient.HeartbeatAsync().ConfigureAwait(false);
                    isOnline = response?.Code == 200 && response.Data?.IsOnline == true;
                    _logger.Debug("心跳检测成功");
                }
                catch (Exception ex)
                {
                    isOnline = false;
                    _logger.Debug(ex, "心跳请求失败（服务端可能不可达）");
                }

                PublishStatus(isOnline);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "发布心跳检测状态失败");
            }
            finally
            {
                // Reset in finally so a failed check never blocks later ticks.
                Volatile.Write(ref _tickInProgress, 0);
            }
        }

        /// <summary>
        /// Does not wait for a check in flight; that check's result is dropped by PublishStatus.
        /// After Dispose, Start returns without doing anything, so the service cannot be restarted.
        /// </summary>
        public void Dispose()
        {
            lock (_lifetimeGate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
