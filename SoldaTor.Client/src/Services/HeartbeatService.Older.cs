/*
 * Polls the server heartbeat endpoint on a thread-pool timer, once at once and then every
 * interval, and exposes the result as IsOnline. Each tick tries the semaphore without waiting, so
 * a tick that overlaps a slow request is dropped rather than queued. Any thrown call or
 * unsuccessful response sets IsOnline to false.
 */
using System;
using System.Threading;
using SoldaTor.HttpApi;
using SoldaTor.HttpApi.Models;
using Serilog;

namespace SoldaTor.Client.Services;

/// <summary>
/// 客户端心跳服务
/// 定时向 Lt.Api 发送心跳信号，让服务端知道客户端在线
/// </summary>
public sealed class HeartbeatService : IDisposable
{
    private readonly ILtClientApiClient _apiClient;
    private readonly ILogger _logger;
    private readonly TimeSpan _interval;
    private System.Threading.Timer _timer;
    private bool _disposed;
    private bool _started;

    private readonly System.Threading.SemaphoreSlim _tickLock = new(1, 1);

    /// <summary>
    /// 在线状态变化事件
    /// </summary>
    public event System.Action<bool> OnlineStatusChanged;

    /// <summary>
    /// 当前在线状态
    /// </summary>
    public bool IsOnline
    {
        get => _isOnline;
        private set
        {
            // The event fires on the timer's thread and only when the value changes, so repeated
            // failures raise it once. Because the field starts false, an initial failure raises
            // nothing.
            if (_isOnline != value)
            {
                _isOnline = value;
                OnlineStatusChanged?.Invoke(value);
            }
        }
    }

    private bool _isOnline;

    /// <summary>
    /// 初始化心跳服务
    /// </summary>
    /// <param name="apiClient">API客户端</param>
    /// <param name="logger">日志记录器</param>
    /// <param name="intervalMinutes">心跳间隔（分钟），默认 5 分钟</param>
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
        if (_disposed) return;
        // A second Start is ignored, so each instance has at most one timer.
        if (_started) return;

        _started = true;

        // 停止已有定时器（防止重复启动时泄漏）
        _timer?.Dispose();

        _timer = new System.Threading.Timer(
            OnTimerTick,
            null,
            TimeSpan.Zero,
            _interval);

        _logger.Information("HeartbeatService 已启动，间隔 {Interval}", _interval);
    }

    /// <summary>
    /// 定时器回调
    /// </summary>
    private async void OnTimerTick(object state)
    {
        // 防止并发心跳检查
        bool acquired;
        // A zero timeout makes WaitAsync return false immediately while another tick runs. After
        // Dispose the semaphore throws ObjectDisposedException, and a late tick simply exits.
        try { acquired = await _tickLock.WaitAsync(0); }
        catch (ObjectDisposedException) { return; }
        if (!acquired)
            return;
        try
        {
            try
            {
                var response = await _apiClient.HeartbeatAsync();
                // Online only when the response has code 200, non-null Data and Data.IsOnline set
                // to true.
                IsOnline = response is { Code: 200, Data: { } d } && d.IsOnline;
                _logger.Debug("心跳检测成功");
            }
            catch
            {
                IsOnline = false;
                _logger.Debug("心跳检测失败（服务端可能不可达）");
            }
        }
        catch (Exception ex)
        {
            IsOnline = false;
            _logger.Warning("心跳检测失败: {Message}", ex.Message);
        }
        finally
        {
            try { _tickLock.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // The timer is stopped before it is disposed so no new callbacks start. Ticks already
        // running end through the ObjectDisposedException handlers around the semaphore.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        _timer?.Dispose();
        _timer = null;

        _tickLock.Dispose();
    }
}
