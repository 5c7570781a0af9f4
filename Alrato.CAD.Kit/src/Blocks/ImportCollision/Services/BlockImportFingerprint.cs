/*
 * Routes fingerprint, reference and ownership reads of a database object to BlockStoredStateFiler
 * and adds no logic of its own.
 */
using Autodesk.AutoCAD.DatabaseServices;

using Alrato.CAD.Kit.Blocks.Common;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Services;

internal static class BlockImportFingerprint {
    internal static string Read(DBObject value) => BlockStoredStateFiler.Read(value);

    internal static IReadOnlyCollection<ObjectId> ReadReferences(DBObject value) =>
        BlockStoredStateFiler.ReadReferences(value);

    internal static IReadOnlyCollection<ObjectId> ReadOwned(DBObject value) =>
        BlockStoredStateFiler.ReadOwned(value);
}
