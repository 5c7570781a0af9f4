/*
 * Keeps at most one live modeless statistics window per drawing and routes requests to the
 * matching session. Show requires the active document, reuses a still-open window for it, or else
 * builds a session, view model and window and wires session events to the window. Registrations
 * hold the document, window and session only weakly. Rows are held strongly, so a reopened window
 * on the same drawing sees earlier rows until the drawing is destroyed. The file also holds a
 * helper that reports UI refresh failures after a commit, and a point jig that samples and
 * previews in one Drag loop.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Alrato.CAD.Kit.Statistics.Quantities.Models;
using Alrato.CAD.Kit.Statistics.Quantities.ViewModels;
using Alrato.CAD.Kit.Statistics.Quantities.Views;

namespace Alrato.CAD.Kit.Statistics.Quantities.Interaction;

/// <summary>
/// 每图纸只有一个长期非模态统计窗口的会话管理器。
/// </summary>
public static class StatisticsManager
{
    /// <summary>
    /// Entries stay after their window closes and leave only when the drawing is destroyed or its
    /// document reference is collected.
    /// </summary>
    private static readonly List<Registration> Documents = new();
    /// <summary>
    /// Ensures the DocumentToBeDestroyed handler is attached once, and lets Prune detach it when no
    /// entries remain.
    /// </summary>
    private static bool _subscribed;

    public static void Show(Document document, StatisticsManagerOptions? options = null, QuantityKind initialPage = QuantityKind.Length)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        if (!ReferenceEquals(document, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument))
            throw new InvalidOperationException("只能为当前图纸打开统计窗口。");

        // Pruning first stops a collected document's entry from being matched or kept.
        Prune();
        Registration? entry = Documents.FirstOrDefault(x => x.Document.TryGetTarget(out Document? d) && ReferenceEquals(d, document));
        // A closed window clears entry.Window, so this branch runs only while the window is alive;
        // otherwise a new window is built on the existing entry and its rows.
        if (entry?.Window?.TryGetTarget(out StatisticsWindow? existing) == true)
        {
            existing.SetPage(initialPage);
            existing.Activate();
            return;
        }

        options ??= StatisticsManagerOptions.CreateDefault();
        if (entry is null)
        {
            entry = new Registration(document);
            Documents.Add(entry);
            if (!_subscribed) { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += Destroying; _subscribed = true; }
        }

        StatisticsSession session = new(document);
        // Passing entry.Rows, not a fresh collection, is what carries rows across window
        // reopenings.
        StatisticsViewModel viewModel = new(session, entry.Rows, options.SettingsFile, Page(initialPage));
        StatisticsWindow window = new(viewModel, options.Title + " — " + document.Name);
        entry.Window = new WeakReference<StatisticsWindow>(window);
        entry.Session = new WeakReference<StatisticsSession>(session);
        // The handlers are kept in locals so that Closed can unsubscribe exactly these delegates.
        Action<string> ended = reason => window.EndSession(reason);
        // The window hides while the session runs drawing interaction and reappears afterwards,
        // unless the session ended meanwhile.
        Action<bool> interacting = active => { if (active) window.Hide(); else if (!session.IsEnded) { window.Show(); window.Activate(); } };
        Action<bool> sourceChanged = pointOnly => viewModel.MarkStale(pointOnly);
        session.Ended += ended;
        session.Interacting += interacting;
        session.SourceChanged += sourceChanged;
        session.OwnerWindow = window;
        // Closing disposes the view model and session but leaves the entry registered, so Rows
        // survive for the next Show.
        window.Closed += (_, _) =>
        {
            session.Ended -= ended;
            session.Interacting -= interacting;
            session.SourceChanged -= sourceChanged;
            viewModel.Dispose();
            session.Dispose();
            entry.Window = null; entry.Session = null;
        };
        // 必须是非模态窗口；绝不调用 ShowDialog，否则会话响应线程和 AutoCAD 命令线程都会停住。
        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle, window, false); }
        catch { viewModel.Dispose(); session.Dispose(); entry.Window = null; entry.Session = null; throw; }
    }

    /// <summary>
    /// Tickets must be 32 hex digits with no dashes (Guid "N" format); others are ignored. The
    /// first live session whose Execute returns true ends the search.
    /// </summary>
    internal static void Execute(string ticket)
    {
        if (!Guid.TryParseExact(ticket, "N", out _)) return;
        // Iterating a snapshot keeps the loop valid if Documents changes while a session executes.
        foreach (Registration entry in Documents.ToArray())
            if (entry.Session?.TryGetTarget(out StatisticsSession? session) == true && session.Execute(ticket)) return;
    }

    /// <summary>
    /// Length maps to 0, Area to 1, and every other kind to 2.
    /// </summary>
    private static int Page(QuantityKind kind) => kind == QuantityKind.Length ? 0 : kind == QuantityKind.Area ? 1 : 2;

    /// <summary>
    /// Ends the window's session with a closing reason, then drops the drawing's rows and entry;
    /// Prune may then detach this handler.
    /// </summary>
    private static void Destroying(object? sender, DocumentCollectionEventArgs args)
    {
        // A snapshot is needed because matching entries are removed inside the loop.
        foreach (Registration entry in Documents.ToArray())
            if (entry.Document.TryGetTarget(out Document? document) && ReferenceEquals(document, args.Document))
            {
                if (entry.Window?.TryGetTarget(out StatisticsWindow? window) == true) window.EndSession("图纸正在关闭。");
                entry.Rows.Clear(); Documents.Remove(entry);
            }
        Prune();
    }

    /// <summary>
    /// After detaching, the handler is reattached by Show when it next adds an entry.
    /// </summary>
    private static void Prune()
    {
        Documents.RemoveAll(x => !x.Document.TryGetTarget(out _));
        if (_subscribed && Documents.Count == 0) { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -= Destroying; _subscribed = false; }
    }

    private sealed class Registration
    {
        internal readonly WeakReference<Document> Document;
        internal WeakReference<StatisticsWindow>? Window;
        internal WeakReference<StatisticsSession>? Session;
        internal readonly ObservableCollection<QuantityRecordRow> Rows = new();
        internal Registration(Document document) => Document = new WeakReference<Document>(document);
    }
}

internal sealed record StatisticsReference(
    string Handle,
    string Description,
    IReadOnlyList<string>? AttributeTags = null,
    IReadOnlyList<string>? DynamicProperties = null);

internal sealed record StatisticsTotals(
    IReadOnlyList<Alrato.CAD.Kit.Statistics.Quantities.Models.QuantitySummary> Summaries,
    IReadOnlyList<string> Diagnostics);

internal sealed record StatisticsPreparation(long Id, IReadOnlyList<string> Texts);

internal sealed record StatisticsCommit(bool Committed, int CreatedCount, string? Warning);

/// <summary>
/// Runs invalidate, refresh and report in that order, each isolated, so a failing step becomes a
/// warning and the result is still Committed with the given count.
/// </summary>
internal static class StatisticsCommitNotification
{
    // 提交后的标签对象和撤销历史已经决定业务数据；这里只能尝试刷新 UI，不能让刷新异常
    // 触发本次命令的回滚。否则即便 XRECORD 已创建也会向用户伪装成完整操作失败。
    internal static StatisticsCommit Publish(int count, Action invalidate, Action refresh, Action<string> report)
    {
        // Warnings are joined into the report text when report runs, so invalidate and refresh
        // failures appear in the message; a report failure appears only in the returned Warning.
        List<string> warnings = new();
        PublishStep("", invalidate);
        PublishStep("", refresh);
        PublishStep("消息输出", () => report("统计标记已提交 " + count + " 条，可紧接一次 U 撤销。" + string.Join("；", warnings)));
        // Warning is an empty string, not null, when every step succeeded.
        return new StatisticsCommit(true, count, string.Join("；", warnings));

        void PublishStep(string stage, Action action)
        {
            try { action(); }
            // 下游没有公共异常契约；任何刷新/消息通知失败都留在本次提交内部，交调用方报告。
            catch (Exception exc) { warnings.Add("已提交，" + stage + "失败：" + exc.Message); }
        }
    }
}

/// <summary>
/// 使用同一个 DrawJig 交互循环采样，绝不在外层再 Polyline/Region/Area 并与 Drag 嵌套。
/// </summary>
internal sealed class StatisticsPointJig : DrawJig
{
    private readonly JigPromptPointOptions _options;
    private readonly Action<WorldDraw, Point3d> _draw;
    private readonly CancellationToken _token;
    private readonly Func<bool> _isCurrent;
    /// <summary>
    /// Holds a preview drawing exception so that Sampler cancels on the next pass and Run rethrows
    /// it after Drag returns.
    /// </summary>
    private Exception? _failure;
    /// <summary>
    /// Makes the first sample report OK even if it equals the initial point, so the preview is
    /// drawn at least once.
    /// </summary>
    private bool _sampled;

    internal Point3d Point { get; private set; }
    /// <summary>
    /// Starts as Cancel so Run reports Cancel if Sampler never completed a sample.
    /// </summary>
    internal PromptStatus Status { get; private set; } = PromptStatus.Cancel;
    internal string Keyword { get; private set; } = string.Empty;

    internal StatisticsPointJig(JigPromptPointOptions options, Point3d initial, Action<WorldDraw, Point3d> draw, CancellationToken token, Func<bool> isCurrent)
    {
        _options = options; Point = initial; _draw = draw; _token = token; _isCurrent = isCurrent;
    }

    /// <summary>
    /// Failures are checked in a fixed order: preview exception, token cancellation, then the
    /// session check. A sampler status of OK is replaced by Drag's own result, e.g. the last sample
    /// was OK but Drag returned Cancel, so Cancel is returned.
    /// </summary>
    internal PromptStatus Run(Editor editor)
    {
        PromptResult drag = editor.Drag(this);
        if (_failure is not null) throw new InvalidOperationException("统计预览失败：" + _failure.Message, _failure);
        _token.ThrowIfCancellationRequested();
        if (!_isCurrent()) throw new OperationCanceledException("预览绑定的图纸会话已结束。");
        if (Status == PromptStatus.OK && drag.Status != PromptStatus.OK) Status = drag.Status;
        return Status;
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        // Stops the loop without reading input once preview failed, the token fired or the session
        // is no longer current.
        if (_failure is not null || _token.IsCancellationRequested || !_isCurrent())
        {
            Status = PromptStatus.Cancel;
            return SamplerStatus.Cancel;
        }

        PromptPointResult result = prompts.AcquirePoint(_options);
        Status = result.Status;
        // Keeps the result text alongside the status, so a non-OK status such as a keyword ends
        // the loop with it stored.
        Keyword = result.StringResult ?? string.Empty;
        if (result.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        // Example: after one sample at (1,2,0), a repeat at (1,2,0) returns NoChange and skips a
        // redraw; a move to (1,3,0) returns OK.
        bool unchanged = _sampled && Point == result.Value;
        Point = result.Value;
        _sampled = true;
        return unchanged ? SamplerStatus.NoChange : SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        // Returning false here stops the preview drawing; a thrown exception is stored instead of
        // propagating out of the graphics callback.
        if (_token.IsCancellationRequested || !_isCurrent() || _failure is not null) return false;
        try { _draw(draw, Point); return true; }
        catch (Exception exc) { _failure = exc; return false; }
    }
}
