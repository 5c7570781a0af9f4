/*
 * Binds a statistics backend to one AutoCAD document and runs every request inside the CAD command
 * context. Each public async method hands its work to Post, which queues a closure on CadWorkQueue
 * under a ticket. Post then either sends the "FsCadStatisticsRun <ticket>" command at once or
 * waits for an Idle event until no other command blocks it. Execute runs the queued work for a
 * ticket unless the session has ended; that work holds the document lock and calls Guard again.
 * Prompting methods also go through WithInteraction, and document, command and database events
 * either end the session, fail pending work or raise SourceChanged.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Statistics.Quantities.Calculation;
using Alrato.CAD.Kit.Statistics.Quantities.Models;
using Alrato.CAD.Kit.Statistics.Quantities.Services;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Alrato.CAD.Kit.Runtime.Interaction;

namespace Alrato.CAD.Kit.Statistics.Quantities.Interaction;

internal sealed class StatisticsSession : IStatisticsBackend, IDisposable
{
    private readonly Document _document;
    /// <summary>
    /// Holds pending work keyed by ticket; End disposes it, so no work can run after the session
    /// ends.
    /// </summary>
    private readonly CadWorkQueue _queue = new();
    private readonly StatisticsService _service = new();
    private readonly StatisticsLabelService _labels = new();
    /// <summary>
    /// Label preview built by PrepareAsync and consumed once by PlaceAsync; End also clears it.
    /// </summary>
    private StatisticsLabelPreview? _preview;
    /// <summary>
    /// Increases with each preparation so PlaceAsync can reject a stale id: after two PrepareAsync
    /// calls return ids 1 and 2, PlaceAsync(1) throws.
    /// </summary>
    private long _previewId;
    /// <summary>
    /// Ticket of the latest Post that could not be dispatched at once; Idle sends it later, and
    /// UnsubscribeIdle clears it.
    /// </summary>
    private string? _waiting;
    private bool _ended;
    /// <summary>
    /// Tracks whether Idle is attached, so Post attaches the handler at most once and
    /// UnsubscribeIdle detaches it only when it is attached.
    /// </summary>
    private bool _idle;
    /// <summary>
    /// True only while ApplyLabels writes to the drawing, so Changed and Erased do not report the
    /// session's own edits as source changes.
    /// </summary>
    private bool _applying;

    /// <summary>
    /// Subscribes to activation and destruction on the document manager and to command and database
    /// events on this document; End removes exactly these subscriptions.
    /// </summary>
    internal StatisticsSession(Document document)
    {
        _document = document;
        Application.DocumentManager.DocumentActivated += Activated;
        Application.DocumentManager.DocumentToBeDestroyed += Closing;
        document.CommandCancelled += Cancelled;
        document.CommandFailed += Failed;
        document.Database.ObjectModified += Changed;
        document.Database.ObjectErased += Erased;
        document.Database.ObjectAppended += Changed;
    }

    internal System.Windows.Window? OwnerWindow { get; set; }
    internal event Action<string>? Ended;
    internal event Action<bool>? Interacting;
    internal event Action<bool>? SourceChanged;
    internal bool IsEnded => _ended;

    /// <summary>
    /// Validates records one at a time, so a read failure marks only that record as stale; other
    /// exceptions abort the load.
    /// </summary>
    public Task<StatisticsResources> LoadAsync(IReadOnlyList<QuantityRecord> records, CancellationToken token) => Post(ct =>
    {
        var stale = new List<string>();
        foreach (var record in records)
        {
            ct.ThrowIfCancellationRequested();
            try { _service.ValidateRecords(_document.Database, [record], _document.Editor, ct); }
            catch (Exception exception) when (StatisticsService.ReadFailure(exception)) { stale.Add(record.Id); StatisticsCad.Trace("stale", record.Id + " " + exception.Message); }
        }
        var database = _document.Database;
        var unit = _service.ReadDrawingUnit(database);
        using var transaction = database.TransactionManager.StartTransaction();
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        // The current space counts as paper space whenever it is not model space; then the
        // effective unit becomes Undefined, while the note still reports the declared INSUNITS
        // unit.
        var paperSpace = database.CurrentSpaceId != table[BlockTableRecord.ModelSpace];
        var effectiveUnit = paperSpace ? QuantityUnit.Undefined : unit;
        // Layer and text style lists leave out xref-dependent entries (and shape-file styles) and
        // are sorted case-insensitively.
        var layers = ((LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => (LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead)).Where(x => !x.IsDependent).Select(x => x.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        var styles = ((TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => (TextStyleTableRecord)transaction.GetObject(id, OpenMode.ForRead)).Where(x => !x.IsDependent && !x.IsShapeFile).Select(x => x.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        return new StatisticsResources(effectiveUnit, Tolerance.Global.EqualPoint,layers,styles,((LayerTableRecord)transaction.GetObject(database.Clayer,OpenMode.ForRead)).Name,((TextStyleTableRecord)transaction.GetObject(database.Textstyle,OpenMode.ForRead)).Name,stale,"图纸声明（INSUNITS）：" + unit.Name + (paperSpace ? "；当前为布局空间，请明确坐标单位后换算。" : ""));
    }, token);

    /// <summary>
    /// Loops so that a keyword answer during area confirmation restarts the capture from scratch.
    /// Any prompt that does not return OK makes the method return null.
    /// </summary>
    public Task<QuantityRecord?> CaptureAsync(StatisticsCapture capture, CancellationToken token) => Post(ct => WithInteraction(() =>
    {
        var editor = _document.Editor;
        var database = _document.Database;
        while (true)
        {
            var handles = new List<string>();
            var image = new List<StatisticsPoint>();
            // Input "space" prompts for nothing and sends empty handle and point lists.
            if (capture.Input != "space")
            {
                var transform = editor.CurrentUserCoordinateSystem;
                if (capture.Input == "point")
                {
                    var point = editor.GetPoint("\n指定封闭区域内部点：");
                    if (point.Status != PromptStatus.OK)
                    {
                        return null;
                    }

                    // The picked point is in UCS coordinates; transforming it by the current UCS
                    // matrix stores it in world coordinates.
                    image.Add(StatisticsCad.Snapshot(point.Value.TransformBy(transform)));
                }
                else if (capture.Input == "polygon")
                {
                    var draft = new StatisticsPolygonDraft();
                    if (!StatisticsPreviewInteraction.DrawPolygon(editor, draft, ct, () => !_ended))
                    {
                        return null;
                    }

                    image.AddRange(draft.Snapshot());
                }
                else
                {
                    // Objects the user selected before the command are used first; the user is
                    // prompted only when there is no such selection.
                    var selection = editor.SelectImplied();
                    if (selection.Status != PromptStatus.OK)
                    {
                        selection = editor.GetSelection(new PromptSelectionOptions
                        {
                            MessageForAdding = "\n选择统计对象：",
                            AllowDuplicates = false,
                            RejectObjectsOnLockedLayers = false
                        });
                    }

                    if (selection.Status != PromptStatus.OK)
                    {
                        return null;
                    }

                    handles.AddRange(selection.Value.GetObjectIds().Select(x => x.Handle.ToString()));
                }
            }

            // Checked again after prompting, because the user may switch documents or cancel while
            // the prompt is open.
            Guard();
            ct.ThrowIfCancellationRequested();
            var request = new StatisticsRequest(
                capture.Kind,
                capture.Input,
                database.CurrentSpaceId.Handle.ToString(),
                handles,
                capture.AreaMode,
                capture.Options,
                capture.IncludeNested,
                capture.ReferenceHandle,
                capture.Tags,
                capture.Properties,
                image);
            // Only area requests get a preview and confirmation step; every other kind is analysed
            // and returned directly.
            if (capture.Kind != QuantityKind.Area)
            {
                return _service.Analyze(database, request, editor, ct);
            }

            // The preview is disposed when the iteration ends, including when a keyword answer
            // continues the loop.
            using var preview = _service.PrepareAreaPreview(database, request, editor, ct);
            if (!preview.Record.IsUsable)
            {
                return preview.Record;
            }

            // A keyword answer starts the capture over, OK or None accepts the preview, and any
            // other status returns null.
            var status = StatisticsPreviewInteraction.ConfirmArea(database, editor, preview, ct, () => !_ended);
            if (status == PromptStatus.Keyword)
            {
                continue;
            }

            if (status is not (PromptStatus.OK or PromptStatus.None))
            {
                return null;
            }

            Guard();
            ct.ThrowIfCancellationRequested();
            // The accepted record is validated again before it is returned, since the confirmation
            // prompt gave the drawing a chance to change.
            _service.ValidateRecords(database, [preview.Record], editor, ct);
            return preview.Record;
        }
    }), token);

    /// <summary>
    /// Collects attribute tags from both the reference's attributes and the definition's attribute
    /// definitions, merged without duplicates in case-insensitive sorted order.
    /// </summary>
    public Task<StatisticsReference?> PickReferenceAsync(CancellationToken token) => Post(ct => WithInteraction(() =>
    {
        var options = new PromptEntityOptions("\n选择参考块：");
        options.SetRejectMessage("\n请选择块引用。");
        options.AddAllowedClass(typeof(BlockReference), true);
        var picked = _document.Editor.GetEntity(options);
        if (picked.Status != PromptStatus.OK) return null;
        ct.ThrowIfCancellationRequested();
        using var transaction = _document.Database.TransactionManager.StartTransaction();
        var reference = (BlockReference)transaction.GetObject(picked.ObjectId, OpenMode.ForRead);
        // For a dynamic block the dynamic definition record is used instead of the reference's own
        // block table record, so the name and attribute definitions come from it.
        var definition = (BlockTableRecord)transaction.GetObject(
            reference.IsDynamicBlock ? reference.DynamicBlockTableRecord : reference.BlockTableRecord,
            OpenMode.ForRead);
        var tags = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId id in reference.AttributeCollection)
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is AttributeReference attribute) tags.Add(attribute.Tag);
        }
        foreach (ObjectId id in definition)
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is AttributeDefinition attribute) tags.Add(attribute.Tag);
        }
        var properties = new List<string>();
        var targets = new List<string>();
        // Each dynamic property name becomes a target; the display text adds its units type in
        // brackets.
        if (reference.IsDynamicBlock)
        {
            using var collection = reference.DynamicBlockReferencePropertyCollection;
            foreach (DynamicBlockReferenceProperty property in collection)
            {
                properties.Add(property.PropertyName + " [" + property.UnitsType + "]");
                targets.Add(property.PropertyName);
            }
        }

        return new StatisticsReference(
            reference.Handle.ToString(),
            "参考：" + definition.Name + "；属性：" + string.Join(", ", tags) + "；动态参数：" + string.Join(", ", properties),
            tags.ToArray(),
            targets.ToArray());
    }), token);

    /// <summary>
    /// Re-analyses each record's stored request; an exception from any record fails the whole
    /// batch.
    /// </summary>
    public Task<IReadOnlyList<QuantityRecord>> RecomputeAsync(IReadOnlyList<QuantityRecord> records, CancellationToken token) =>
        Post<IReadOnlyList<QuantityRecord>>(ct => records.Select(record => _service.Analyze(_document.Database, record.Request, _document.Editor, ct)).ToArray(), token);

    /// <summary>
    /// Summarizes each quantity kind separately, so a read failure in one kind adds an omission
    /// note and the other kinds are still totalled.
    /// </summary>
    public Task<StatisticsTotals> SummarizeAsync(IReadOnlyList<QuantityRecord> records, CancellationToken token) => Post(ct =>
    {
        var summaries = new List<QuantitySummary>();
        var omissions = new List<string>();
        foreach (var group in records.GroupBy(x => x.Request.Kind))
        {
            ct.ThrowIfCancellationRequested();
            try { summaries.AddRange(_service.Summarize(_document.Database, group.ToArray(), _document.Editor, ct)); }
            catch (Exception exception) when (StatisticsService.ReadFailure(exception))
            {
                // Area and length have their own names; any other kind is reported as a block
                // count.
                var name = group.Key == QuantityKind.Area ? "面积" : group.Key == QuantityKind.Length ? "长度" : "块数量";
                omissions.Add(name + "合计暂停：" + exception.Message);
            }
        }
        return new StatisticsTotals(summaries.AsReadOnly(), omissions.AsReadOnly());
    }, token);

    /// <summary>
    /// Adds the current UCS Z axis (normal) and X axis to the label options, so labels follow the
    /// active UCS. This replaces any earlier preview and issues a new id.
    /// </summary>
    public Task<StatisticsPreparation> PrepareAsync(IReadOnlyList<QuantityRecord> records, StatisticsLabelOptions options, bool summary, CancellationToken token) => Post(ct =>
    {
        var coordinateSystem = _document.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
        var normalized = new StatisticsLabelOptions(options.Layer, options.TextStyle, options.Height, options.Templates, new StatisticsPoint(coordinateSystem.Zaxis.X, coordinateSystem.Zaxis.Y, coordinateSystem.Zaxis.Z), new StatisticsPoint(coordinateSystem.Xaxis.X, coordinateSystem.Xaxis.Y, coordinateSystem.Xaxis.Z));
        _preview = _labels.PrepareLabels(_document.Database, records, normalized, summary, _document.Editor, ct);
        return new StatisticsPreparation(++_previewId, _preview.Texts);
    }, token);

    public Task<StatisticsCommit> PlaceAsync(long preparationId, CancellationToken token) => Post(ct => WithInteraction(() =>
    {
        // The preview is cleared before placement starts, so it can be used only once; if
        // placement is cancelled, PrepareAsync must run again.
        if (_preview == null || preparationId != _previewId) throw new InvalidOperationException("标记预览已失效。");
        var preview = _preview;
        _preview = null;
        var placements = StatisticsPreviewInteraction.PlaceLabels(_document.Database, _document.Editor, preview, ct, () => !_ended);
        // A null result means placement was abandoned, so nothing is written and the commit
        // reports zero labels.
        if (placements == null) return new StatisticsCommit(false, 0, "");
        Guard();
        ct.ThrowIfCancellationRequested();
        // The flag is reset in finally, so a failed write does not leave change reporting
        // suppressed.
        _applying = true;
        IReadOnlyList<string> handles;
        try { handles = _labels.ApplyLabels(_document.Database, preview, placements, _document.Editor, ct); }
        finally { _applying = false; }
        var count = handles.Count;
        // SourceChanged(true) marks the change as the session's own label write, unlike the false
        // raised by database events.
        return StatisticsCommitNotification.Publish(
            count,
            () => SourceChanged?.Invoke(true),
            () => _document.Editor.Regen(),
            message => _document.Editor.WriteMessage("\n" + message));
    }), token);

    /// <summary>
    /// Validates first and throws if a record can no longer be read; then selects source objects
    /// keyed by the part of each SourceKey before the first '/', plus the handles of area requests
    /// whose input is "selected", without duplicates.
    /// </summary>
    public Task SelectAsync(IReadOnlyList<QuantityRecord> records, CancellationToken token) => Post(ct =>
    {
        _service.ValidateRecords(_document.Database, records, _document.Editor, ct);
        var handles = records.SelectMany(x => x.Items.Select(y => y.SourceKey.Split('/')[0]))
            .Concat(records.Where(x => x.Request.Kind == QuantityKind.Area && x.Request.Input == "selected").SelectMany(x => x.Request.Handles))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var ids = handles.Select(x => StatisticsCad.Resolve(_document.Database, x)).ToArray();
        _document.Editor.SetImpliedSelection(ids);
        return true;
    }, token);

    /// <summary>
    /// Raises Interacting(true) before handing focus to the editor and Interacting(false)
    /// afterwards, but not once the session has ended.
    /// </summary>
    private T WithInteraction<T>(Func<T> action)
    {
        Interacting?.Invoke(true);
        try { using (_document.Editor.StartUserInteraction(OwnerWindow)) return action(); }
        finally { if (!_ended) Interacting?.Invoke(false); }
    }

    /// <summary>
    /// Guard runs before queueing, and again in the queued work before and after taking the lock,
    /// because waiting for the lock can outlast a document switch.
    /// </summary>
    private async Task<T> Post<T>(Func<CancellationToken, T> action, CancellationToken token)
    {
        Guard();
        var queued = _queue.Enqueue(ct =>
        {
            Guard();
            ct.ThrowIfCancellationRequested();
            using var _ = _document.LockDocument();
            Guard();
            return action(ct);
        }, token);
        // Cancelling the caller's token removes the ticket from the queue for as long as the
        // caller waits on it.
        using var registration = token.Register(() => _queue.CancelPending(queued.Ticket));
        try
        {
            if (CanDispatch()) Send(queued.Ticket);
            else
            {
                _waiting = queued.Ticket;
                if (!_idle)
                {
                    Application.Idle += Idle;
                    _idle = true;
                }
            }
        }
        catch (Exception exception)
        {
            // 发送失败必须显式失败，否则调用方会一直等待无人发出的回复。
            _queue.FailPending(exception);
        }
        return await queued.Task;
    }

    /// <summary>
    /// Strips the leading '_' and '.' command prefixes first, so "_.FsCadMeasure" becomes
    /// "FsCadMeasure" and may dispatch, while "LINE" must wait; no running command at all also
    /// allows dispatch.
    /// </summary>
    private bool CanDispatch()
    {
        var command = (_document.CommandInProgress ?? "").TrimStart('_', '.');
        return command.Length == 0 || new[] { "FsCadMeasure", "FsCadBlockCount", "FsCadAreaLabel", "FsCadStatisticsRun" }.Contains(command, StringComparer.OrdinalIgnoreCase);
    }

    private void Send(string ticket)
    {
        Guard();
        // The trailing newline submits the command with the ticket as its argument.
        _document.SendStringToExecute("FsCadStatisticsRun " + ticket + "\n", false, false, false);
    }

    /// <summary>
    /// Returns false once the session has ended, so a command that arrives late runs nothing.
    /// </summary>
    internal bool Execute(string ticket) => !_ended && _queue.Execute(ticket);

    /// <summary>
    /// Runs on each idle cycle until dispatch is possible, and detaches before sending so the
    /// ticket is sent only once.
    /// </summary>
    private void Idle(object? sender, EventArgs args)
    {
        try
        {
            Guard();
            if (!CanDispatch()) return;
            var ticket = _waiting;
            UnsubscribeIdle();
            if (ticket != null) Send(ticket);
        }
        catch (Exception exception)
        {
            // Errors here have no caller to receive them, so pending work is failed and the
            // exception is logged.
            UnsubscribeIdle();
            _queue.FailPending(exception);
            System.Diagnostics.Debug.WriteLine(exception);
        }
    }

    private void UnsubscribeIdle()
    {
        if (_idle) Application.Idle -= Idle;
        _idle = false;
        _waiting = null;
    }

    /// <summary>
    /// Throws a cancellation rather than a failure when the session has ended or another document
    /// is active, so callers treat it like a user cancel.
    /// </summary>
    private void Guard()
    {
        if (_ended || !ReferenceEquals(Application.DocumentManager.MdiActiveDocument, _document)) throw new OperationCanceledException("绑定图纸已切换或关闭。");
    }

    private void Activated(object? sender, DocumentCollectionEventArgs args)
    {
        // Activating any other document ends the session, even if the bound document stays open.
        if (!ReferenceEquals(args.Document, _document)) End("图纸已切换，记录保留至该图纸关闭。");
    }

    private void Closing(object? sender, DocumentCollectionEventArgs args)
    {
        if (ReferenceEquals(args.Document, _document)) End("图纸正在关闭。");
    }

    /// <summary>
    /// Only cancellation of the statistics run command fails pending work, and it fails as a
    /// cancellation; Failed below reports the same command as an error.
    /// </summary>
    private void Cancelled(object? sender, CommandEventArgs args)
    {
        if (args.GlobalCommandName.Equals("FsCadStatisticsRun", StringComparison.OrdinalIgnoreCase))
            _queue.FailPending(new OperationCanceledException("CAD 已取消统计命令。"));
    }

    private void Failed(object? sender, CommandEventArgs args)
    {
        if (args.GlobalCommandName.Equals("FsCadStatisticsRun", StringComparison.OrdinalIgnoreCase))
            _queue.FailPending(new InvalidOperationException("CAD 统计命令失败。"));
    }

    /// <summary>
    /// Also handles appended objects, because the constructor routes ObjectAppended here.
    /// </summary>
    private void Changed(object? sender, ObjectEventArgs args)
    {
        if (!_applying) SourceChanged?.Invoke(false);
    }

    private void Erased(object? sender, ObjectErasedEventArgs args)
    {
        if (!_applying) SourceChanged?.Invoke(false);
    }

    /// <summary>
    /// Runs only once; it detaches every handler, disposes the queue, and raises Ended last, after
    /// the session is already inert.
    /// </summary>
    private void End(string reason)
    {
        if (_ended) return;
        _ended = true;
        _preview = null;
        Application.DocumentManager.DocumentActivated -= Activated;
        Application.DocumentManager.DocumentToBeDestroyed -= Closing;
        _document.CommandCancelled -= Cancelled;
        _document.CommandFailed -= Failed;
        _document.Database.ObjectModified -= Changed;
        _document.Database.ObjectErased -= Erased;
        _document.Database.ObjectAppended -= Changed;
        UnsubscribeIdle();
        _queue.Dispose();
        Ended?.Invoke(reason);
    }

    /// <summary>
    /// Closing the window ends the session with its own reason; a later Activated or Closing event
    /// then does nothing.
    /// </summary>
    public void Dispose() => End("统计窗口已关闭，记录保留至该图纸关闭。");
}
