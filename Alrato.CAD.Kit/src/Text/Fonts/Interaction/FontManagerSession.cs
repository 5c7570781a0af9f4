/*
 * Opens one modeless font-resource window for the active drawing and runs that window's work
 * through the drawing's own command line. FontManager keeps weak registrations of session and
 * window pairs. Show either brings forward a live window already bound to the document or builds
 * the session, preset store, view model and window, linking the end of the session to the window
 * and the window's closing to disposal. Each refresh, prepare or apply request is queued under a
 * ticket string. That ticket is sent as a "FsCadFontManagerRun" command right away, or on the next
 * idle if another command is running, and FontManager.ExecuteTicket later runs the queued item
 * under a document lock. The session ends when another drawing becomes active, when its drawing is
 * closing, or when it is disposed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Alrato.CAD.Kit.Text.Fonts.Configuration;
using Alrato.CAD.Kit.Text.Fonts.Models;
using Alrato.CAD.Kit.Text.Fonts.ViewModels;
using Alrato.CAD.Kit.Text.Fonts.Views;
using Alrato.CAD.Kit.Text.Fonts.Services;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Alrato.CAD.Kit.Text.Fonts.Calculation;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Alrato.CAD.Kit.Text.Fonts.Interaction;

/// <summary>
/// 非阻塞显示当前图纸的字体资源窗口。
/// </summary>
public static class FontManager
{
    /// <summary>
    /// Weak references keep this static list from holding windows by itself. The window's Closed
    /// handler captures the registration, so the registration stays reachable while that handler is
    /// attached.
    /// </summary>
    private static readonly List<WeakReference<Registration>> Windows = [];

    /// <summary>显示绑定当前图纸的字体资源窗口。</summary>
    /// <param name="document">当前图纸。</param>
    /// <param name="options">可选的主题、目录和预设选项。</param>
    public static void Show(Document document, FontManagerOptions? options = null)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        // The session's Guard rejects work for any drawing other than the MDI active one, so a
        // window may only be opened for that drawing.
        if (!ReferenceEquals(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, document))
            throw new InvalidOperationException("只能为当前图纸打开字体窗口。");

        // Pruning first means an ended session for the same drawing is never reactivated. Owns
        // also rejects ended sessions.
        Prune();
        foreach (var weak in Windows.ToArray())
        {
            if (weak.TryGetTarget(out var registration) && registration.Session.Owns(document))
            {
                registration.Window.Activate();
                return;
            }
        }

        options ??= FontManagerOptions.CreateDefault();
        var session = new FontManagerSession(document, options);
        FontManagerWindow? window = null;
        try
        {
            var store = new FontPresetStore(options.DefaultPresetFile, options.UserPresetFile);
            var viewModel = new FontManagerViewModel(session, store);
            window = new FontManagerWindow(viewModel, store, options.Title + " — " + document.Name);
            var registration = new Registration(session, window);
            // Ended can be raised from a thread other than the window's dispatcher, so EndSession
            // is marshalled unless dispatcher shutdown has already begun.
            void End(string reason)
            {
                if (window.Dispatcher.CheckAccess()) window.EndSession(reason);
                else if (!window.Dispatcher.HasShutdownStarted) window.Dispatcher.BeginInvoke(new Action(() => window.EndSession(reason)));
            }
            session.Ended += End;
            // Detaching End before session.Dispose matters because Dispose raises Ended. Without
            // this, closing would call EndSession again on the window that is already closing.
            window.Closed += delegate
            {
                session.Ended -= End;
                viewModel.Dispose();
                session.Dispose();
                GC.KeepAlive(registration);
                Prune();
            };
            Windows.Add(new WeakReference<Registration>(registration));
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle, window, false);
        }
        catch
        {
            session.Dispose();
            window?.EndSession("窗口未能打开。");
            throw;
        }
    }

    internal static void ExecuteTicket(string ticket)
    {
        // Only 32-digit "N" format GUID strings are accepted. A hyphenated GUID, for example,
        // returns here silently.
        if (!Guid.TryParseExact(ticket, "N", out _)) return;
        Prune();
        foreach (var weak in Windows.ToArray())
            if (weak.TryGetTarget(out var registration) && registration.Session.ExecuteTicket(ticket)) return;
        Debug.WriteLine("[Alrato.CAD.Kit.Fonts.UI] 已忽略过期任务：" + ticket);
    }

    private static void Prune() => Windows.RemoveAll(weak => !weak.TryGetTarget(out var registration) || registration.Session.IsEnded);

    private sealed record Registration(FontManagerSession Session, FontManagerWindow Window);
}

internal sealed class FontManagerSession : IFontManagerBackend, IDisposable
{
    private readonly Document _document;
    private readonly FontManagerOptions _options;
    private readonly string _documentLabel;
    /// <summary>
    /// Holds the preview from the latest prepare. _preparationId identifies it, so an apply call
    /// can prove it refers to that exact preview.
    /// </summary>
    private FontReplacementPreview? _prepared;
    private long _preparationId;
    private string? _waitingTicket;
    private bool _idleSubscribed;
    /// <summary>
    /// This is an int rather than a bool so that End can test and set it atomically with
    /// Interlocked.Exchange.
    /// </summary>
    private int _ended;
    internal event Action<string>? Ended;
    internal bool IsEnded => Volatile.Read(ref _ended) != 0;
    internal bool Owns(Document document) => !IsEnded && ReferenceEquals(document, _document);

    private readonly FontWorkQueue _queue = new();
    private readonly FontService _service = new();

    internal FontManagerSession(Document document, FontManagerOptions options)
    {
        _document = document;
        _documentLabel = document.Name;
        _options = options;
        // These four subscriptions are removed in End, which runs at most once.
        Application.DocumentManager.DocumentActivated += DocumentActivated;
        Application.DocumentManager.DocumentToBeDestroyed += DocumentClosing;
        _document.CommandCancelled += CommandCancelled;
        _document.CommandFailed += CommandFailed;
    }

    public Task<FontUiSnapshot> RefreshAsync(CancellationToken cancellationToken) => Post(token =>
    {
        // A refresh discards any prepared preview, so a pending apply must be prepared again.
        _prepared = null;
        var styles = _service.Scan(_document.Database, true, token);
        var fonts = _service.GetCatalog(_document.Database, _options.FontDirectories, token);
        var displayFonts = FontCatalogPresentation.Prepare(fonts.Candidates);
        return new FontUiSnapshot(styles.Styles, displayFonts,
            styles.Diagnostics.Concat(fonts.Diagnostics).ToArray());
    }, cancellationToken);

    public Task<FontUiPreparation> PrepareAsync(FontReplacementOptions options,
        IReadOnlyList<string> names, CancellationToken cancellationToken) => Post(token =>
    {
        _prepared = _service.Prepare(_document.Database, options, names, token);
        // Each prepare gets a new id. If two prepares return 1 and then 2, applying with 1 throws.
        return new FontUiPreparation(++_preparationId, _prepared.Plan, _prepared.Diagnostics);
    }, cancellationToken);

    public Task<FontUiApplyResult> ApplyAsync(long preparationId, CancellationToken cancellationToken) => Post(token =>
    {
        if (_prepared is null || preparationId != _preparationId) throw new InvalidOperationException("字体预览已失效，请重新预检。");
        var preview = _prepared;
        // The preview is cleared before applying, so it is used at most once even when Apply
        // throws.
        _prepared = null;
        var result = _service.Apply(_document.Database, preview, token);
        var warning = "";
        // Regen runs only when styles changed. If it fails after the commit, the message is
        // returned as a warning instead of failing the whole result.
        if (result.ChangedStyleCount > 0)
        {
            try { _document.Editor.Regen(); }
            catch (Exception ex)
            {
                warning = ex.Message;
                Debug.WriteLine("[Alrato.CAD.Kit.Fonts.UI] 已提交，刷新失败：" + ex);
            }
        }
        return new FontUiApplyResult(result, warning);
    }, cancellationToken);

    internal bool ExecuteTicket(string ticket)
    {
        var executed = _queue.Execute(ticket);
        if (executed) Trace("executed " + ticket + " / " + _documentLabel);
        return executed;
    }

    /// <summary>
    /// Guard runs when the work is enqueued and again when it executes, both before and after
    /// taking the lock, because the drawing can switch or end while the item waits.
    /// </summary>
    private async Task<T> Post<T>(Func<CancellationToken, T> action, CancellationToken cancellationToken)
    {
        Guard();
        var queued = _queue.Enqueue(token =>
        {
            Guard();
            token.ThrowIfCancellationRequested();
            using var documentLock = _document.LockDocument();
            Guard();
            return action(token);
        }, cancellationToken);
        Trace("queued " + queued.Ticket + " / " + _documentLabel);
        // A cancelled token removes the item if it is still pending. The registration is released
        // once the task completes.
        using var registration = cancellationToken.Register(() => _queue.CancelPending(queued.Ticket));
        try
        {
            if (CanDispatch()) Send(queued.Ticket);
            else
            {
                _waitingTicket = queued.Ticket;
                if (!_idleSubscribed) { Application.Idle += OnIdle; _idleSubscribed = true; }
            }
        }
        catch (Exception ex) { _queue.FailPending(ex); }
        return await queued.Task;
    }

    private bool CanDispatch()
    {
        // Leading '_' and '.' prefixes are stripped, so "_FsCadFontManager" counts as the font
        // manager's own command, and dispatch is allowed.
        var active = (_document.CommandInProgress ?? "").TrimStart('_', '.');
        return active.Length == 0 || active.Equals("FsCadFontManager", StringComparison.OrdinalIgnoreCase) ||
            active.Equals("FsCadFontManagerRun", StringComparison.OrdinalIgnoreCase);
    }

    private void Send(string ticket)
    {
        Guard();
        Trace("dispatch " + ticket + " / " + _documentLabel);
        _document.SendStringToExecute("FsCadFontManagerRun " + ticket + "\n",
            activate: false, wrapUpInactiveDoc: false, echoCommand: false);
    }

    /// <summary>
    /// If the run command is cancelled, pending work fails with cancellation instead of waiting
    /// forever.
    /// </summary>
    private void CommandCancelled(object sender, CommandEventArgs args)
    {
        if (args.GlobalCommandName.Equals("FsCadFontManagerRun", StringComparison.OrdinalIgnoreCase))
            _queue.FailPending(new OperationCanceledException("CAD 已取消字体排队命令。"));
    }

    private void CommandFailed(object sender, CommandEventArgs args)
    {
        if (args.GlobalCommandName.Equals("FsCadFontManagerRun", StringComparison.OrdinalIgnoreCase))
            _queue.FailPending(new InvalidOperationException("CAD 字体排队命令失败，请重新执行。"));
    }

    /// <summary>
    /// OnIdle stays subscribed until dispatch is possible. It unsubscribes before sending, and on
    /// any error it unsubscribes and fails pending work.
    /// </summary>
    private void OnIdle(object? sender, EventArgs args)
    {
        try
        {
            Guard();
            if (!CanDispatch()) return;
            var ticket = _waitingTicket;
            UnsubscribeIdle();
            if (ticket is not null) Send(ticket);
        }
        catch (Exception ex)
        {
            UnsubscribeIdle();
            _queue.FailPending(ex);
            Debug.WriteLine("[Alrato.CAD.Kit.Fonts.UI] 排队任务未发送：" + ex);
        }
    }

    private void UnsubscribeIdle()
    {
        if (_idleSubscribed) Application.Idle -= OnIdle;
        _idleSubscribed = false;
        // Clearing the waiting ticket together with the subscription stops a later idle from
        // resending it.
        _waitingTicket = null;
    }
    private void Guard()
    {
        // OperationCanceledException makes a switched or closed drawing look like cancellation to
        // callers awaiting their work.
        if (IsEnded || !ReferenceEquals(Application.DocumentManager.MdiActiveDocument, _document))
            throw new OperationCanceledException("绑定图纸已切换或关闭。");
    }
    private void DocumentActivated(object sender, DocumentCollectionEventArgs args)
    {
        if (!ReferenceEquals(args.Document, _document)) End("图纸已切换，旧窗口停止操作。");
    }
    private void DocumentClosing(object sender, DocumentCollectionEventArgs args)
    {
        if (ReferenceEquals(args.Document, _document)) End("图纸正在关闭，旧窗口停止操作。");
    }

    /// <summary>
    /// The Exchange makes End run only once. Events are detached, the preview dropped and the queue
    /// disposed before Ended is raised, and exceptions from its handlers are only logged.
    /// </summary>
    private void End(string reason)
    {
        if (Interlocked.Exchange(ref _ended, 1) != 0) return;
        Trace("ended " + _documentLabel + ": " + reason);
        Application.DocumentManager.DocumentActivated -= DocumentActivated;
        Application.DocumentManager.DocumentToBeDestroyed -= DocumentClosing;
        _document.CommandCancelled -= CommandCancelled;
        _document.CommandFailed -= CommandFailed;
        UnsubscribeIdle();
        _prepared = null;
        _queue.Dispose();
        try { Ended?.Invoke(reason); }
        catch (Exception ex) { Debug.WriteLine("[Alrato.CAD.Kit.Fonts.UI] 窗口收尾通知失败：" + ex); }
    }

    public void Dispose() => End("字体窗口已关闭。");

    /// <summary>
    /// With Conditional("DEBUG"), calls are removed from non-debug builds, including the string
    /// concatenation in their arguments.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Trace(string message) => Debug.WriteLine("[Alrato.CAD.Kit.Fonts.Session] " + message);
}

internal sealed class FontWorkQueue : IDisposable
{
    /// <summary>
    /// FontWorkQueue only wraps CadWorkQueue, repackaging each enqueue result as a typed
    /// QueuedFontWork.
    /// </summary>
    private readonly Runtime.Interaction.CadWorkQueue _queue = new();
    internal QueuedFontWork<T> Enqueue<T>(Func<CancellationToken, T> action, CancellationToken token)
    {
        var queued = _queue.Enqueue(action, token);
        return new QueuedFontWork<T>(queued.Ticket, queued.Task);
    }
    internal bool Execute(string ticket) => _queue.Execute(ticket);
    internal void FailPending(Exception exception) => _queue.FailPending(exception);
    internal bool CancelPending(string ticket) => _queue.CancelPending(ticket);
    public void Dispose() => _queue.Dispose();
}

internal sealed record QueuedFontWork<T>(string Ticket, Task<T> Task);
