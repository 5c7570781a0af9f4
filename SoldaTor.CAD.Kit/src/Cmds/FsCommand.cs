/*
 * Base class for the kit's commands: derived commands put their work in Run and pass caught
 * exceptions to ProcessCommandException. Document, database and editor are read afresh from the
 * AutoCAD document manager on every access, so they follow whichever document is active. Exception
 * handling ignores a cancelled prompt, logs business interceptions as warnings and other errors as
 * errors, then reports them either on the command line or through the dialog service. A task
 * dialog is the fallback when that service is absent or throws.
 */
using System;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using SoldaTor.CAD.Common.Diagnostics;
using SoldaTor.CAD.Common.UI;
using SoldaTor.CAD.Kit.Diagnostics;
using SoldaTor.CAD.Kit.Utils;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Exception = System.Exception;

namespace SoldaTor.CAD.Kit.Cmds;

/// <summary>
/// 用于定义用于添加命令的基类。
/// </summary>
public abstract class FsCommand : IFsCommand
{
    protected const string CmdGroupName = "SoldaTorGroup";
    protected const string CmdPrefix = "SoldaTor";
    /// <summary>
    /// Session lets a command run in application context; UsePickSet lets it read objects selected
    /// before the command started.
    /// </summary>
    protected const CommandFlags PickFirstSessionFlags = CommandFlags.Session | CommandFlags.UsePickSet;
    protected const CommandFlags PickFirstModalFlags = CommandFlags.UsePickSet;

    /// <summary>
    /// 初始化 <see cref="FsCommand"/> 类的新实例。
    /// </summary>
    /// <remarks>构造函数中调用了可选的授权校验回调 <see cref="KitApp.LicenseCheck"/>。</remarks>
    protected FsCommand()
    {
        KitApp.LicenseCheck?.Invoke();
    }

    /// <summary>
    /// 获取应用程序服务容器。用于解析具体的业务服务（如依赖注入的服务等）。
    /// </summary>
    protected IServiceProvider Services => KitApp.Services;

    /// <summary>
    /// 获取当前活动的 AutoCAD 文档实例。
    /// </summary>
    protected Document? ActiveDoc => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

    /// <summary>
    /// 获取当前活动文档关联的数据库实例。当无活动文档时返回 null。
    /// </summary>
    protected Database? ActiveDb => ActiveDoc?.Database;

    /// <summary>
    /// 获取当前活动文档的交互编辑器（用于命令行提示、选择实体等交互操作）。
    /// </summary>
    protected Editor? ActiveEd => ActiveDoc?.Editor;

    /// <summary>
    /// 获取命令类的标识名称。
    /// </summary>
    /// <remarks>
    /// 默认为派生类的类型名称。
    /// </remarks>
    public virtual string CommandName => GetType().Name;

    /// <summary>
    /// 确保当前存在活动文档及其数据库与编辑器（不可用时抛出异常）。
    /// </summary>
    protected void EnsureActiveDocument()
    {
        // The checks run in this order so the first missing piece is reported; after this call
        // derived commands use ActiveDoc! without a null check.
        if (ActiveDoc is null)
            throw new UserFriendlyException("当前没有活动的 AutoCAD 文档。无法继续执行命令。");
        if (ActiveDb is null)
            throw new UserFriendlyException("无法访问当前活动文档的数据库。");
        if (ActiveEd is null)
            throw new UserFriendlyException("无法访问当前活动文档的编辑器。");
    }

    /// <summary>
    /// 统一处理命令执行抛出的异常：区分业务拦截、用户提示、系统异常。
    /// </summary>
    /// <param name="ex">命令执行异常（已解包）</param>
    /// <param name="logger">指定的日志器，若为 null 则自动解析</param>
    /// <param name="showError">系统异常是否弹出 TaskDialog</param>
    protected void ProcessCommandException(Exception ex, ILogger? logger = null, bool showError = false)
    {
        // A cancelled prompt, such as pressing Escape, returns without any log or message; other
        // prompt statuses are handled by the switch below.
        if (ex is PromptException { Status: Autodesk.AutoCAD.EditorInput.PromptStatus.Cancel })
            return;

        // Before the app is initialized the container is not queried; afterwards the registered
        // ILogger is used, or the global Serilog logger if none is registered.
        logger ??= !KitApp.IsInitialized
            ? Log.Logger
            : KitApp.Services.GetService<ILogger>() ?? Log.Logger;

        switch (ex)
        {
            // 业务拦截（主动拦截，非程序崩溃）
            case UserFriendlyException bizEx:
                logger.Warning("命令 {CommandName} 业务拦截: {Message}", CommandName, bizEx.Message);
                // With showError false the message goes to the command line with a notice prefix,
                // so the user sees it without a dialog.
                if (showError)
                    ShowWarning("提示", bizEx.Message);
                else
                    ActiveEd?.WriteMessage($"\n【提示】{bizEx.Message}\n");
                break;

            // 系统级异常
            default:
                // 记录系统异常日志
                logger.Error(ex, "命令 {CommandName} 执行发生异常", CommandName);
                // Only the exception message reaches the command line here; the exception object
                // itself goes to the log.
                if (showError)
                    ShowError(CommandName, ex);
                else
                    ActiveEd?.WriteMessage(ex.Message);
                break;
        }
    }

    /// <summary>
    /// 尝试从容器获取对话框服务（尚未注册时返回 null）。
    /// </summary>
    private static IDialogService? TryGetDialogService()
    {
        // Returns null both before initialization and when no IDialogService is registered, so
        // callers fall back to task dialogs.
        if (KitApp.IsInitialized)
        {
            var dialogService = KitApp.Services.GetService<IDialogService>();

            if (dialogService is not null)
                return dialogService;
        }

        return null;
    }

    /// <summary>
    /// 通过对话框服务显示警告，失败时回退到 TaskDialog。
    /// </summary>
    private static void ShowWarning(string title, string message)
    {
        if (TryGetDialogService() is { } dialogService)
        {
            // A throwing dialog service is logged and the task dialog is shown instead, so the
            // warning still appears.
            try
            {
                dialogService.ShowWarning(title, message);
                return;
            }
            catch (Exception dialogEx)
            {
                Log.Logger.Warning(dialogEx, "通过 IDialogService 显示警告失败，回退到 TaskDialogUtils");
            }
        }

        // 运行环境回退
        TaskDialogUtils.ShowWarning(title, message);
    }

    /// <summary>
    /// 通过对话框服务显示错误，失败时回退到 TaskDialog。
    /// </summary>
    private static void ShowError(string title, Exception ex)
    {
        // Same fallback as ShowWarning: a throwing service still ends in a task dialog.
        if (TryGetDialogService() is { } dialogService)
        {
            try
            {
                dialogService.ShowError(title, ex);
                return;
            }
            catch (Exception dialogEx)
            {
                Log.Logger.Warning(dialogEx, "通过 IDialogService 显示错误失败，回退到 TaskDialogUtils");
            }
        }

        // 运行环境回退
        TaskDialogUtils.ShowError(title, ex);
    }

    /// <inheritdoc cref="ProcessCommandException"/>
    protected void ProcessCommandExeception(Exception ex, ILogger? logger = null, bool showError = false) =>
        ProcessCommandException(ex, logger, showError);

    /// <summary>
    /// 要求代码必须运行在 AutoCAD 主 UI 线程，否则抛出 <see cref="ThreadStateException"/>。
    /// </summary>
    protected static void ThrowIfNotMainThread()
    {
        if (!OnMainThread())
            throw new ThreadStateException("当前操作应该在主 UI 线程执行。");
    }

    /// <summary>
    /// 判断当前线程是否为 AutoCAD 主 UI 线程。
    /// </summary>
    /// <returns>若在主线程返回 true，否则返回 false。</returns>
    protected static bool OnMainThread()
    {
        // The comparison is only as good as KitApp.MainThreadId, which must hold the managed ID of
        // AutoCAD's UI thread.
        return Thread.CurrentThread.ManagedThreadId == KitApp.MainThreadId;
    }

    /// <summary>
    /// 表示命令的具体执行逻辑。
    /// </summary>
    /// <remarks>在继承的命令子类实现中必须添加命令特性 <see cref="CommandMethodAttribute"/>。</remarks>
    public abstract void Run();
}
