/*
 * Snapshots the stored state of objects before a change and later confirms that none of them
 * changed. Add records each object once, together with everything StoredStateFiler reports as
 * owned, and follows that ownership recursively. Verify rereads every recorded object and throws
 * if one is no longer live or its state string differs.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Runtime;
using System.Threading;

namespace Alrato.CAD.Kit.Layouts.Viewports.Services;
/// <summary>记录变更前涉及的对象、图层和附加数据。</summary>
internal sealed class ViewportWitness
{
  /// <summary>加入一个对象及其从属数据。</summary>
  /// <param name="transaction">事务。</param><param name="id">对象标识。</param>
  internal void Add(Transaction transaction, ObjectId id)
  {
    // Skipping null and already-recorded ids stops ownership cycles from recursing forever and
    // keeps Dictionary.Add from throwing on a duplicate key.
    if (id.IsNull || _states.ContainsKey(id)) return;
    var value = transaction.GetObject(id, OpenMode.ForRead);
    _states.Add(id, StoredStateFiler.Read(value));
    foreach (var owned in StoredStateFiler.ReadOwned(value)) Add(transaction, owned);
  }

  /// <summary>加入已打开对象的从属数据。</summary>
  /// <param name="transaction">事务。</param><param name="value">对象。</param>
  internal void AddOwned(Transaction transaction, DBObject value)
  {
    foreach (var owned in StoredStateFiler.ReadOwned(value)) Add(transaction, owned);
  }

  /// <summary>复查变更前的对象状态。</summary>
  /// <param name="db">数据库。</param><param name="transaction">事务。</param><param name="token">取消标记。</param>
  internal void Verify(Database db, Transaction transaction, CancellationToken token)
  {
    foreach (var state in _states)
    {
      ViewportCad.CheckCancellation(token);
      // Because of the short-circuit, an id that fails the Live check throws without being opened.
      if (!ViewportCad.Live(db, state.Key) ||
        StoredStateFiler.Read(transaction.GetObject(state.Key, OpenMode.ForRead)) != state.Value)
        throw new InvalidOperationException("预览涉及的对象、图层或附加数据已改变，请重新预检。对象：" + state.Key.Handle);
    }
  }

  private readonly Dictionary<ObjectId, string> _states = new();
}
