/*
 * Links one WPF window to the AutoCAD document manager and reacts to document switches according
 * to LifecyclePolicy, by closing the window, raising DocumentChanged, or doing nothing.
 * AttachWindow subscribes to document and window events, and DetachWindow removes them again;
 * DetachWindow is called by the window's Closed event and by Dispose. Window Loaded, Closing and
 * Closed are re-raised as WindowShown, WindowClosing and WindowClosed, and document destruction is
 * forwarded as DocumentDestroying.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;

namespace SoldaTor.CAD.Kit.UI.Modeless;

/// <summary>
/// 非模态窗口管理器，封装Application.DocumentManager.DocumentBecameCurrent事件订阅
/// </summary>
public class ModelessWindowManager : IDisposable
{
    /// <summary>
    /// True while both DocumentManager handlers are subscribed; it prevents subscribing twice and
    /// skips removal when nothing was added.
    /// </summary>
    private bool _isEventAttached;
    private bool _isDisposed;

    /// <summary>
    /// 初始化ModelessWindowManager的新实例
    /// </summary>
    public ModelessWindowManager()
    {
        // DocumentScoped is only the default; an object initializer can override it, as
        // AttachModelessWindow does.
        LifecyclePolicy = ModelessWindowLifecyclePolicy.DocumentScoped;
    }

    /// <summary>
    /// 获取或设置生命周期策略
    /// </summary>
    public ModelessWindowLifecyclePolicy LifecyclePolicy { get; set; }

    /// <summary>
    /// 获取关联的窗口
    /// </summary>
    public Window? Window { get; private set; }

    /// <summary>
    /// 获取一个值，指示窗口是否正在因文档变更而关闭
    /// </summary>
    public bool IsClosingForDocumentChange { get; private set; }

    /// <summary>
    /// 窗口显示事件
    /// </summary>
    public event Action? WindowShown;

    /// <summary>
    /// 窗口关闭前事件
    /// </summary>
    public event Action? WindowClosing;

    /// <summary>
    /// 窗口关闭后事件
    /// </summary>
    public event Action? WindowClosed;

    /// <summary>
    /// 文档变更事件（仅在KeepAlive策略下使用）
    /// </summary>
    public event Action<Document?>? DocumentChanged;

    /// <summary>
    /// 文档销毁事件
    /// </summary>
    public event Action<Document>? DocumentDestroying;

    /// <summary>
    /// 附加窗口到管理器
    /// </summary>
    /// <param name="window">要附加的窗口</param>
    public void AttachWindow(Window window)
    {
        if (window == null)
            throw new ArgumentNullException(nameof(window));

        // Attaching a different window first removes every subscription held for the previous
        // window.
        if (Window != null && Window != window)
        {
            DetachWindow();
        }

        Window = window;
        AttachDocumentEvents();

        // 订阅窗口生命周期事件
        Window.Loaded += OnWindowLoadedHandler;
        Window.Closing += OnWindowClosingHandler;
        Window.Closed += OnWindowClosedHandler;
    }

    /// <summary>
    /// 分离窗口管理器
    /// </summary>
    public void DetachWindow()
    {
        if (Window != null)
        {
            Window.Loaded -= OnWindowLoadedHandler;
            Window.Closing -= OnWindowClosingHandler;
            Window.Closed -= OnWindowClosedHandler;
        }

        DetachDocumentEvents();
        Window = null;
    }

    /// <summary>
    /// 附加文档事件
    /// </summary>
    private void AttachDocumentEvents()
    {
        if (_isEventAttached)
            return;

        // If subscribing throws, the exception is swallowed and the flag stays false, so a later
        // attach tries again.
        try
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentBecameCurrent += OnDocumentBecameCurrentHandler;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyedHandler;
            _isEventAttached = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 分离文档事件
    /// </summary>
    private void DetachDocumentEvents()
    {
        if (!_isEventAttached)
            return;

        try
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentBecameCurrent -= OnDocumentBecameCurrentHandler;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyedHandler;
            _isEventAttached = false;
        }
        catch (Exception)
        {
        }
    }

    private void OnDocumentBecameCurrentHandler(object? sender, DocumentCollectionEventArgs e)
    {
        HandleDocumentChanged(e.Document);
    }

    private void OnDocumentToBeDestroyedHandler(object? sender, DocumentCollectionEventArgs e)
    {
        // Raised for whichever document is being destroyed, under every policy, without checking
        // whether it is the current one.
        DocumentDestroying?.Invoke(e.Document);
    }

    /// <summary>
    /// 处理文档变更逻辑
    /// </summary>
    private void HandleDocumentChanged(Document? newDoc)
    {
        // 当切换到新文档时，根据生命周期策略决定如何处理
        switch (LifecyclePolicy)
        {
            // IsClosingForDocumentChange is true only while Close runs. Handlers raised during
            // Close can therefore tell a document switch from a user close, and the finally block
            // resets the flag even if Close throws.
            case ModelessWindowLifecyclePolicy.DocumentScoped:
                // 文档作用域：关闭当前窗口以回应文档切换
                IsClosingForDocumentChange = true;
                try
                {
                    Window?.Close();
                }
                finally
                {
                    IsClosingForDocumentChange = false;
                }
                break;

            // The window stays open and subscribers receive the newly current document.
            case ModelessWindowLifecyclePolicy.KeepAlive:
                // 保持活动作用域：通知文档变更，但保持窗口打开
                DocumentChanged?.Invoke(newDoc);
                break;

            case ModelessWindowLifecyclePolicy.ApplicationScoped:
                // 应用程序作用域：不执行任何操作
                // ViewModel应自行处理文档逻辑
                break;
        }
    }

    private void OnWindowLoadedHandler(object? sender, RoutedEventArgs e)
    {
        WindowShown?.Invoke();
    }

    private void OnWindowClosingHandler(object? sender, CancelEventArgs e)
    {
        WindowClosing?.Invoke();
    }

    /// <summary>
    /// The window is detached before WindowClosed is raised, so subscribers see Window as null and
    /// no further document events arrive.
    /// </summary>
    private void OnWindowClosedHandler(object? sender, EventArgs e)
    {
        DetachWindow();
        WindowClosed?.Invoke();
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Repeat calls do nothing; the first call detaches the window and the document events.
        if (_isDisposed)
            return;

        DetachWindow();
        _isDisposed = true;
        GC.SuppressFinalize(this);
    }
}
