/*
 * Forwards the block layer's calls for stored state, references, owned ids and canonical streams
 * to the shared runtime filer, passing arguments and results through unchanged.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Blocks.Common;

/// <summary>组块层重新导出共享对象状态过滤器。</summary>
internal static class BlockStoredStateFiler
{
    internal static string Read(DBObject value) => Alrato.CAD.Kit.Runtime.StoredStateFiler.Read(value);
    internal static IReadOnlyCollection<ObjectId> ReadReferences(DBObject value) => Alrato.CAD.Kit.Runtime.StoredStateFiler.ReadReferences(value);
    internal static IReadOnlyCollection<ObjectId> ReadOwned(DBObject value) => Alrato.CAD.Kit.Runtime.StoredStateFiler.ReadOwned(value);
    /// <summary>
    /// Handle normalisation is on unless a caller passes false, as the metadata snapshots do.
    /// </summary>
    internal static string Canonical(DBObject value, IReadOnlyDictionary<ObjectId, string> ids, bool normalizeHandles = true) => Alrato.CAD.Kit.Runtime.StoredStateFiler.Canonical(value, ids, normalizeHandles);
}
