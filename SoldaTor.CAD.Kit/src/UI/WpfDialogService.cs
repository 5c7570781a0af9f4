/*
 * Implements the dialog service using shared task-dialog helpers and AutoCAD's modal and modeless
 * window hosting, and also acts as the registry that maps view model types to window factories.
 * Every entry point marshals onto the WPF dispatcher thread when called from another thread.
 * Windows for view models are found through ResolveWindow, which uses a registered factory; for
 * Register<TViewModel, TWindow>, that factory builds the window by reflection in CreateWindow.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SoldaTor.CAD.Common.UI;
using SoldaTor.CAD.Kit.Utils;
using SoldaTor.CAD.Kit.Views;

namespace SoldaTor.CAD.Kit.UI;

/// <summary>
/// CAD-Kit IDialogService的WPF实现
/// 实现IDialogRegistry以同时支持UI显示和窗口注册管理
/// </summary>
public sealed class WpfDialogService : IDialogService, IDialogRegistry
{
    /// <summary>
    /// Keyed by view model type; a later Register call for the same type overwrites the earlier
    /// mapping.
    /// </summary>
    private readonly Dictionary<Type, Func<object, Window>> _windowMappings = new();

    /// <summary>
    /// 显示信息消息框
    /// </summary>
    public void ShowMessage(string title, string message)
    {
        RunOnMainThread(() => TaskDialogUtils.ShowMessage(title, message));
    }

    /// <summary>
    /// 显示警告消息框
    /// </summary>
    public void ShowWarning(string title, string message)
    {
        RunOnMainThread(() => TaskDialogUtils.ShowWarning(title, message));
    }

    /// <summary>
    /// 显示错误消息框
    /// </summary>
    public void ShowError(string title, Exception ex)
    {
        RunOnMainThread(() => TaskDialogUtils.ShowError(title, ex));
    }

    /// <summary>
    /// 显示输入确认框
    /// </summary>
    public bool Prompt(string title, string message)
    {
        return RunOnMainThread(() => TaskDialogUtils.Prompt(title, message));
    }

    /// <summary>
    /// 显示输入框
    /// </summary>
    public string ShowInput(string prompt, string title, string defaultValue = "")
    {
        return RunOnMainThread(() => TaskDialogUtils.ShowInput(prompt, title, defaultValue));
    }

    /// <summary>
    /// 显示非模态临时通知
    /// </summary>
    public void ShowToast(string message, ToastLevel level = ToastLevel.Info, int durationSeconds = 3)
    {
        RunOnMainThread(() =>
        {
            // The toast is created and shown inside the marshalled action, so the window belongs
            // to the UI thread; the service keeps no reference to it.
            var toast = new ToastWindow(message, level, durationSeconds);
            toast.Show();
        });
    }

    #region IDialogRegistry Implementation
    /// <summary>
    /// The stored lambda casts the object back to TViewModel. ResolveWindow only passes objects
    /// whose static or runtime type is that key, so the cast holds.
    /// </summary>
    public void Register<TViewModel, TWindow>()
        where TViewModel : class
        where TWindow : Window
    {
        // 注册View Model到Dialog Window的映射（默认使用实例化方法）
        _windowMappings[typeof(TViewModel)] = viewModel =>
            CreateWindow<TViewModel, TWindow>((TViewModel)viewModel);
    }

    public void Register<TViewModel>(Func<TViewModel, Window> factory)
        where TViewModel : class
    {
        // 注册View Model到Dialog Window的映射（通过工厂方法）
        if (factory == null)
            throw new ArgumentNullException(nameof(factory));

        _windowMappings[typeof(TViewModel)] = viewModel =>
            factory((TViewModel)viewModel);
    }

    /// <summary>
    /// ResolveWindow runs inside the marshalled call, so the window is constructed on the UI
    /// thread; the return value is whatever ShowModalWindow returns for the dialog.
    /// </summary>
    public bool? ShowDialog<TViewModel>(TViewModel viewModel)
        where TViewModel : class
    {
        // 显示模态对话框
        return RunOnMainThread(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(ResolveWindow(viewModel)));
    }

    public bool? ShowDialog(Window window)
    {
        // 显示模态窗口
        if (window is null)
            throw new ArgumentNullException(nameof(window));

        return RunOnMainThread(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window));
    }

    public void ShowModeless<TViewModel>(TViewModel viewModel)
        where TViewModel : class
    {
        // 显示非模态对话框
        RunOnMainThread(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(ResolveWindow(viewModel)));
    }

    public void ShowModeless(Window window)
    {
        // 显示非模态窗口
        if (window is null)
            throw new ArgumentNullException(nameof(window));

        RunOnMainThread(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(window));
    }

    /// <summary>
    /// Prefers a public constructor with exactly one parameter whose type can accept TViewModel
    /// (the type itself or a base or interface of it). Otherwise it uses a parameterless
    /// constructor and then sets DataContext, and with neither it throws. If several constructors
    /// fit, FirstOrDefault takes the first match in reflection order.
    /// </summary>
    private static TWindow CreateWindow<TViewModel, TWindow>(TViewModel viewModel)
        where TViewModel : class
        where TWindow : Window
    {
        // 创建窗口实例 - 优先使用构造函数注入
        var windowType = typeof(TWindow);
        var vmType = typeof(TViewModel);

        // 尝试找到接受ViewModel参数的构造函数
        var constructor = windowType.GetConstructors()
            .FirstOrDefault(c =>
            {
                var parameters = c.GetParameters();
                return parameters.Length == 1 && parameters[0].ParameterType.IsAssignableFrom(vmType);
            });

        if (constructor != null)
        {
            // 使用依赖注入构造函数
            return (TWindow)constructor.Invoke([viewModel]);
        }

        // 回退：创建默认窗口并设置DataContext
        if (windowType.GetConstructor(Type.EmptyTypes)?.Invoke(null) is TWindow window)
        {
            window.DataContext = viewModel;
            return window;
        }

        throw new InvalidOperationException(
            $"Cannot create window '{windowType.FullName}' for view model '{vmType.FullName}'.");
    }

    private Window ResolveWindow<TViewModel>(TViewModel viewModel)
        where TViewModel : class
    {
        if (viewModel == null)
            throw new ArgumentNullException(nameof(viewModel));

        var viewModelType = typeof(TViewModel);
        // The static type is tried first, then the runtime type. For example, a DerivedVm passed
        // through a variable typed BaseVm finds a DerivedVm registration only on the second
        // lookup.
        if (_windowMappings.TryGetValue(viewModelType, out var factory))
            return factory(viewModel);

        var runtimeType = viewModel.GetType();
        if (runtimeType != viewModelType && _windowMappings.TryGetValue(runtimeType, out factory))
            return factory(viewModel);

        throw new InvalidOperationException(
            $"No dialog window mapping is registered for view model '{viewModelType.FullName}' (runtime type '{runtimeType.FullName}').");
    }
    #endregion
    private static void RunOnMainThread(Action action)
    {
        var app = Application.Current;
        // With no WPF Application, or when already on its dispatcher thread, the action runs
        // inline on the calling thread; otherwise Dispatcher.Invoke blocks until the action
        // finishes.
        if (app is not null && !app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(action);
        }
        else
        {
            action();
        }
    }

    /// <summary>
    /// Follows the same dispatch rule as the Action overload and returns the function's result to
    /// the calling thread.
    /// </summary>
    private static T RunOnMainThread<T>(Func<T> func)
    {
        var app = Application.Current;
        if (app is not null && !app.Dispatcher.CheckAccess())
        {
            return app.Dispatcher.Invoke(func);
        }
        else
        {
            return func();
        }
    }
}
