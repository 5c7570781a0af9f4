using System;

namespace SoldaTor.CAD.Kit;

/// <summary>
/// Kit 模块的运行期全局状态。由宿主产品在 DI 容器构建完成后调用 <see cref="Initialize"/> 完成注入。
/// </summary>
public static class KitApp
{
    /// <summary>
    /// Stays null until Initialize runs; Services throws and IsInitialized returns false while it
    /// is null.
    /// </summary>
    private static IServiceProvider? _services;

    /// <summary>
    /// 全局服务容器；在调用 <see cref="Initialize"/> 之前访问会抛 <see cref="InvalidOperationException"/>。
    /// </summary>
    public static IServiceProvider Services =>
        _services ?? throw new InvalidOperationException(
            "KitApp 尚未初始化。请在宿主产品完成 DI 容器构建后调用 KitApp.Initialize(...)。");

    /// <summary>
    /// 主线程 ManagedThreadId。
    /// </summary>
    public static int MainThreadId { get; private set; }

    /// <summary>
    /// 宿主产品的授权校验回调。
    /// </summary>
    public static Action? LicenseCheck { get; set; }

    /// <summary>
    /// 由宿主在 DI 构建完成后调用一次。
    /// </summary>
    public static void Initialize(IServiceProvider services, int mainThreadId)
    {
        // Nothing stops a second call, so calling again replaces both the container and the main
        // thread id.
        _services = services ?? throw new ArgumentNullException(nameof(services));
        MainThreadId = mainThreadId;
    }

    /// <summary>
    /// 是否已被初始化（一般用于诊断）。
    /// </summary>
    public static bool IsInitialized => _services != null;
}
