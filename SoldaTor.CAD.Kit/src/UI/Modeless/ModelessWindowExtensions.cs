/*
 * Keeps one ModelessWindowManager per view model in a static map, so a view model can attach a
 * modeless window and later look up its manager. Attaching again disposes the previous manager.
 * The window's Closed event removes the entry and disposes that manager.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldaTor.CAD.Kit.UI.Modeless;

/// <summary>
/// ViewModel扩展方法，提供AttachModelessWindow流式API
/// </summary>
public static class ModelessWindowExtensions
{
    private static readonly Dictionary<object, ModelessWindowManager> s_managers = new();

    /// <summary>
    /// 附加非模态窗口到ViewModel
    /// </summary>
    /// <typeparam name="T">ViewModel类型</typeparam>
    /// <param name="viewModel">要附加的ViewModel</param>
    /// <param name="window">非模态窗口</param>
    /// <param name="lifecyclePolicy">生命周期策略</param>
    /// <returns>窗口管理器</returns>
    public static ModelessWindowManager AttachModelessWindow<T>(this T viewModel, Window window, ModelessWindowLifecyclePolicy lifecyclePolicy = ModelessWindowLifecyclePolicy.DocumentScoped)
        where T : ObservableObject
    {
        if (viewModel == null)
            throw new ArgumentNullException(nameof(viewModel));
        if (window == null)
            throw new ArgumentNullException(nameof(window));

        // 如果已存在管理器，先释放它
        if (s_managers.TryGetValue(viewModel, out var existingManager))
        {
            // Re-attaching replaces the old manager. It is disposed here, which drops its document
            // and window subscriptions, before the new manager takes the slot.
            existingManager.Dispose();
        }

        // 创建新的管理器
        var manager = new ModelessWindowManager
        {
            LifecyclePolicy = lifecyclePolicy,
        };

        // 存储管理器
        s_managers[viewModel] = manager;

        // 设置窗口关闭时的清理
        window.Closed += (s, e) =>
        {
            // The identity check matters after a re-attach: when the first window closes, it finds
            // the newer manager in the map and leaves it in place, disposing only its own manager.
            if (s_managers.TryGetValue(viewModel, out var mgr) && mgr == manager)
            {
                s_managers.Remove(viewModel);
            }
            manager.Dispose();
        };

        manager.AttachWindow(window);

        return manager;
    }

    /// <summary>
    /// 获取ViewModel的窗口管理器
    /// </summary>
    /// <typeparam name="T">ViewModel类型</typeparam>
    /// <param name="viewModel">ViewModel实例</param>
    /// <returns>窗口管理器</returns>
    public static ModelessWindowManager GetModelessWindowManager<T>(this T viewModel)
        where T : ObservableObject
    {
        // Returns null when no window was attached or after the attached window has closed.
        s_managers.TryGetValue(viewModel, out var manager);
        return manager;
    }
}
