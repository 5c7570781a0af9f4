/*
 * Keeps one layer-isolation context per AutoCAD document, created by ForDocument and stored in the
 * document's UserData so that later calls return the same instance. The constructor hooks database
 * object events and the document manager's destruction event. Unless a write scope is open or the
 * context is disposed, each handler increments the revision and flags any tracked session entry
 * the event touches. StartSession fills the session with entries keyed by ObjectId, EndSession
 * clears it, and both bump the revision. Writes go inside BeginWrite so the context's own edits
 * are not counted as external changes.
 */
using System.Diagnostics;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Layers.Common;

/// <summary>
/// Document-scoped CAD thread-affine layer service. External dependents must
/// eventually dispose it; AutoCAD delivers a lifetime fallback on document or
/// database destruction.
/// </summary>
public sealed class LayerToolContext : IDisposable
{
    /// <summary>
    /// UserData slot that ForDocument checks before creating a new context, so each document gets
    /// at most one.
    /// </summary>
    private const string UserDataKey = "Alrato.CAD.Kit.Layers.Context.v1";

    private readonly Document _document;
    private readonly Database _database;
    private readonly DocumentCollection _documents;
    private readonly Dictionary<ObjectId, LayerSessionEntry> _session = new();
    private bool _disposed;
    private bool _writing;
    private long _revision;
    /// <summary>
    /// Captured on construction; Validate rejects any call made from a different managed thread.
    /// </summary>
    private readonly int _threadId = Environment.CurrentManagedThreadId;
    private bool _trackingReliable = true;

    private LayerToolContext(Document document)
    {
        _document = document;
        _database = document.Database;
        _documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
        // These handlers stay attached until DisposeCore detaches them.
        _database.ObjectModified += OnModified;
        _database.ObjectErased += OnErased;
        _database.ObjectAppended += OnStructureChanged;
        _database.ObjectUnappended += OnStructureChanged;
        _database.ObjectReappended += OnStructureChanged;
        _database.DatabaseToBeDestroyed += OnDatabaseDestroyed;
        _documents.DocumentToBeDestroyed += OnDocumentDestroyed;
    }

    public static LayerToolContext ForDocument(Document document)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));

        if (document.UserData.Contains(UserDataKey))
        {
            var raw = document.UserData[UserDataKey];
            // A slot holding another object or a disposed context throws instead of being silently
            // replaced.
            if (raw is not LayerToolContext existing || existing._disposed)
                throw new InvalidOperationException("图层工具文档上下文已失效或被替换。");
            existing.Validate(document.Database);
            return existing;
        }

        var created = new LayerToolContext(document);
        document.UserData.Add(UserDataKey, created);
        return created;
    }

    public bool HasActiveIsolation => _session.Count > 0;
    internal long Revision => _revision;
    internal Guid SessionId { get; private set; } = Guid.Empty;
    internal IReadOnlyDictionary<ObjectId, LayerSessionEntry> Session => _session;
    internal bool TrackingReliable => _trackingReliable;

    internal void Validate(Database database)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(LayerToolContext));
        if (Environment.CurrentManagedThreadId != _threadId)
            throw new InvalidOperationException("图层工具只能在所属 CAD 线程调用。");
        if (database is null || !ReferenceEquals(database.UnmanagedObject, _database.UnmanagedObject) && database.UnmanagedObject != _database.UnmanagedObject)
            throw new InvalidOperationException("图层上下文不属于此数据库。");
        // The caller must close its own transactions first.
        if (database.TransactionManager.NumberOfActiveTransactions != 0)
            throw new InvalidOperationException("图层服务拥有事务，请先结束外层事务。");
        if (_writing)
            throw new InvalidOperationException("图层工具正在执行，不能重入。");
    }

    internal IDisposable BeginWrite()
    {
        // While this flag is set, every event handler returns early; disposing the returned scope
        // clears it again.
        if (_writing) throw new InvalidOperationException("不能重入图层写入。");
        _writing = true;
        return new WriteScope(this);
    }

    internal void StartSession(IEnumerable<LayerSessionEntry> entries)
    {
        if (HasActiveIsolation) throw new InvalidOperationException("已有隔离会话。");
        // A duplicate Id makes Dictionary.Add throw ArgumentException.
        foreach (var entry in entries) _session.Add(entry.Id, entry);
        SessionId = Guid.NewGuid();
        _trackingReliable = true;
        // Callers can compare Revision values taken before and after to detect any change.
        _revision++;
    }

    internal void EndSession()
    {
        _session.Clear();
        SessionId = Guid.Empty;
        _trackingReliable = true;
        _revision++;
    }

    private void OnModified(object? sender, ObjectEventArgs args)
    {
        if (_writing || _disposed) return;
        _revision++;
        // The revision has already increased here, so untracked objects still count as changes.
        if (!_session.TryGetValue(args.DBObject.ObjectId, out var tracked)) return;

        try
        {
            if (args.DBObject is not LayerTableRecord layer)
            {
                // A tracked id that no longer yields a layer record makes all tracking suspect,
                // not just this entry.
                _trackingReliable = false;
                return;
            }

            var off = layer.IsOff;
            // Example: LastObservedIsOff is true and the layer is now on, so off is false, the
            // values differ and the entry is flagged; an undo flags it even when the state
            // matches.
            if (off != tracked.LastObservedIsOff || layer.IsUndoing)
                tracked.ExternallyChanged = true;
            tracked.LastObservedIsOff = off;
        }
        catch (Exception ex)
        {
            _trackingReliable = false;
            Debug.WriteLine(
                "[Alrato.CAD.Kit][Layers] tracking failed; recovery is conservative: " + ex);
        }
    }

    private void OnErased(object? sender, ObjectErasedEventArgs args)
    {
        if (_writing || _disposed) return;
        _revision++;
        if (_session.TryGetValue(args.DBObject.ObjectId, out var tracked))
            tracked.ExternallyChanged = true;
    }

    private void OnStructureChanged(object? sender, ObjectEventArgs args)
    {
        if (_writing || _disposed) return;
        _revision++;
        if (_session.TryGetValue(args.DBObject.ObjectId, out var tracked))
            tracked.ExternallyChanged = true;
    }

    private void OnDocumentDestroyed(object? sender, DocumentCollectionEventArgs args)
    {
        // Ignores the destruction of documents whose database is not this one.
        if (_disposed || args.Document.Database.UnmanagedObject != _database.UnmanagedObject) return;
        DisposeCore(removeUserData: true);
    }

    private void OnDatabaseDestroyed(object? sender, EventArgs args)
    {
        // Marks the context dead and clears the session, but detaches only the document-manager
        // handler and leaves the UserData entry in place.
        _disposed = true;
        _session.Clear();
        _documents.DocumentToBeDestroyed -= OnDocumentDestroyed;
    }

    public void Dispose()
    {
        if (_disposed) return;
        Validate(_database);
        // Dispose refuses while isolation is active; destruction events go straight to DisposeCore
        // and drop the session.
        if (HasActiveIsolation)
            throw new InvalidOperationException("先恢复并结束隔离会话，再释放上下文。");
        DisposeCore(removeUserData: true);
    }

    private void DisposeCore(bool removeUserData)
    {
        // Repeat calls return here, so detaching runs once.
        if (_disposed) return;
        _disposed = true;
        _database.ObjectModified -= OnModified;
        _database.ObjectErased -= OnErased;
        _database.ObjectAppended -= OnStructureChanged;
        _database.ObjectUnappended -= OnStructureChanged;
        _database.ObjectReappended -= OnStructureChanged;
        _database.DatabaseToBeDestroyed -= OnDatabaseDestroyed;
        _documents.DocumentToBeDestroyed -= OnDocumentDestroyed;
        _session.Clear();
        // Removing the slot lets a later ForDocument call create a fresh context.
        if (removeUserData) _document.UserData.Remove(UserDataKey);
    }

    private sealed class WriteScope(LayerToolContext context) : IDisposable
    {
        public void Dispose() => context._writing = false;
    }
}

/// <summary>
/// Session state for one layer: Id, Name and OriginalIsOff are fixed, and OnModified updates the
/// two mutable flags.
/// </summary>
internal sealed class LayerSessionEntry(ObjectId id, string name, bool originalIsOff)
{
    internal ObjectId Id { get; } = id;
    internal string Name { get; } = name;
    internal bool OriginalIsOff { get; } = originalIsOff;
    /// <summary>
    /// Starts as true before any event has been seen, so the first modification that reports the
    /// layer on flags the entry.
    /// </summary>
    internal bool LastObservedIsOff { get; set; } = true;
    internal bool ExternallyChanged { get; set; }
}
