/*
 * Curve-namespace wrappers over the runtime entity types. CurveInputState only passes the database
 * to EntityInputState. CurveMetadata keeps an EntityMetadata captured within a transaction and
 * forwards copying, clone and transform validation, coverage checks and XData helpers to it.
 */
using System.Collections.Generic;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Runtime.Entities;

namespace Alrato.CAD.Kit.Curves.Common;

internal sealed class CurveInputState : EntityInputState
{
    internal CurveInputState(Database database) : base(database)
    {
    }
}

internal sealed class CurveMetadata
{
    private readonly EntityMetadata _inner;

    /// <summary>
    /// The constructor is private, so instances come only from Capture.
    /// </summary>
    private CurveMetadata(EntityMetadata inner) => _inner = inner;

    internal static CurveMetadata Capture(Entity value, Transaction tr, CancellationToken token) =>
        new(EntityMetadata.Capture(value, tr, token));

    internal void CopyTo(Entity target, Transaction tr, CancellationToken token) =>
        _inner.CopyTo(target, tr, token);

    internal void ValidateClone(Entity target, Transaction tr,
        IReadOnlyDictionary<ObjectId, ObjectId> map, CancellationToken token) =>
        _inner.ValidateClone(target, tr, map, token);

    internal void ValidateTransformed(Entity expected, Entity target, Transaction tr,
        IReadOnlyDictionary<ObjectId, ObjectId> map, CancellationToken token) =>
        _inner.ValidateTransformed(expected, target, tr, map, token);

    internal bool Covers(ObjectId id) => _inner.Covers(id);

    internal static bool ValuesEqual(TypedValue[] a, TypedValue[] b) =>
        EntityMetadata.ValuesEqual(a, b);

    internal static TypedValue[] ReadXData(DBObject value) =>
        EntityMetadata.ReadXData(value);
}
