/*
 * While alive, watches a database's ObjectOpenedForModify event and flags any object from a fixed
 * id set that is opened for write. The id set is copied at construction. With refuseOpening the
 * handler throws at once, and otherwise Verify throws later. Dispose unsubscribes, so the scope
 * must be disposed.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

internal sealed class CreationWriteScope : IDisposable
{
    private readonly Database _database;
    private readonly ISet<ObjectId> _originals;
    private readonly bool _refuseOpening;
    private ObjectId _unexpected;

    internal CreationWriteScope(
        Database database,
        ISet<ObjectId> originals,
        bool refuseOpening = false)
    {
        _database = database;
        _originals = new HashSet<ObjectId>(originals);
        _refuseOpening = refuseOpening;
        database.ObjectOpenedForModify += Opened;
    }

    private void Opened(object? sender, ObjectEventArgs args)
    {
        if (!_originals.Contains(args.DBObject.ObjectId)) return;
        // Only the most recent offending id is kept, and that is the one Verify reports.
        _unexpected = args.DBObject.ObjectId;
        if (_refuseOpening)
        {
            throw new InvalidOperationException(
                "拒绝在仅新建批次内打开原对象写入：" + _unexpected.Handle);
        }
    }
    internal void Verify()
    {
        if (!_unexpected.IsNull)
            throw new InvalidOperationException(
                "原对象被打开写入，超出本次仅新建授权，整批未提交：" + _unexpected.Handle);
    }
    public void Dispose() => _database.ObjectOpenedForModify -= Opened;
}
