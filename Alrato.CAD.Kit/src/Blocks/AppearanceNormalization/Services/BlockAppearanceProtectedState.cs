/*
 * Builds a text fingerprint of block entities as they would read once the chosen layer and color
 * options are applied, without changing the source objects. Capture sorts the roots by handle. For
 * each root it writes the handles, metadata and a normalized form of the root, then walks
 * breadth-first through owned objects, extension dictionaries and dictionary entries.
 * NormalizedRoot picks one of three paths. Solids, bodies, regions and surfaces are exported to
 * DXF and SAT from a scratch database. Polylines are cloned into a scratch database with their
 * xdata reduced to application names. Every other entity is cloned in memory. On the scratch
 * paths, alias maps turn scratch handles back into the source handles.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Blocks.AppearanceNormalization.Models;
using Alrato.CAD.Kit.Blocks.Common;
using System.Text;

namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Services;

internal static class BlockAppearanceProtectedState
{
    /// <summary>
    /// 256 is the AutoCAD color index that means ByLayer.
    /// </summary>
    private const short ByLayerColorIndex = 256;

    /// <summary>
    /// Roots are ordered by handle value, so the same set given in any order yields the same
    /// string.
    /// </summary>
    internal static string Capture(Database database, Transaction sourceTransaction,
        ObjectId[] roots, BlockAppearanceOptions options, CancellationToken token)
    {
        Dictionary<ObjectId, string> aliases = [];
        StringBuilder builder = new();
        foreach (ObjectId rootId in roots.OrderBy(id => id.Handle.Value))
        {
            token.ThrowIfCancellationRequested();
            Entity root = (Entity)sourceTransaction.GetObject(rootId, OpenMode.ForRead);
            builder.Append(rootId.Handle).Append('|').Append(root.OwnerId.Handle).Append('|')
                .Append(BlockMetadataState.Capture(root, sourceTransaction)).Append('|');
            builder.Append(NormalizedRoot(database, root, options));
            Queue<ObjectId> queue = new(BlockStoredStateFiler.ReadOwned(root));
            HashSet<ObjectId> visited = [];
            while (queue.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                ObjectId id = queue.Dequeue();
                // The visited set is reset for each root and stops an object reached by more than
                // one path from being written twice.
                if (!visited.Add(id)) continue;
                var value = sourceTransaction.GetObject(id, OpenMode.ForRead);
                // Under a 2D or 3D polyline root, entity children are written with the metadata
                // capture, and all other objects with the canonical filer text.
                builder.Append(id.Handle).Append(':').Append(value.GetRXClass().Name).Append(':')
                    .Append(root is Polyline2d or Polyline3d &&
                            value is Entity ? BlockMetadataState.Capture(value, sourceTransaction) :
                        BlockStoredStateFiler.Canonical(value, aliases))
                    .Append(';');
                foreach (ObjectId owned in BlockStoredStateFiler.ReadOwned(value)) queue.Enqueue(owned);
                // Extension dictionaries and dictionary entries are queued as well, so their
                // contents become part of the string.
                if (!value.ExtensionDictionary.IsNull) queue.Enqueue(value.ExtensionDictionary);
                if (value is DBDictionary dictionary)
                    foreach (DBDictionaryEntry entry in dictionary) queue.Enqueue(entry.Value);
            }
        }
        return builder.ToString();
    }

    private static string NormalizedRoot(Database database, Entity original,
        BlockAppearanceOptions options)
    {
        if (original is Solid3d or Body or Region or Surface)
            return ModelerState(database, original, options);
        // Other non-modeler, non-polyline entities are cloned in memory and canonicalized with an
        // empty alias map; the clone is disposed afterwards.
        if (original is not (Polyline2d or Polyline3d))
        {
            using Entity copy = (Entity)original.Clone();
            return NormalizedCopy(copy, database.LayerZero, options, new Dictionary<ObjectId, string>());
        }
        using Database scratch = new(true, true);
        using var scratchTransaction = scratch.TransactionManager.StartTransaction();
        ObjectId modelSpaceId = ((BlockTable)scratchTransaction.GetObject(scratch.BlockTableId,
            OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        using IdMapping mapping = new();
        database.WblockCloneObjects(new ObjectIdCollection([original.ObjectId]), modelSpaceId,
            mapping, DuplicateRecordCloning.Replace, false);
        Dictionary<ObjectId, string> aliases = [];
        // Aliases map each scratch id to its source handle, scratch model space to the original
        // owner, and scratch layer zero to source layer zero, so the canonical text names source
        // objects.
        foreach (IdPair pair in mapping) if (!pair.Value.IsNull)
                aliases[pair.Value] = pair.Key.Handle.ToString();
        aliases[modelSpaceId] = original.OwnerId.Handle.ToString();
        aliases[scratch.LayerZero] = database.LayerZero.Handle.ToString();
        Entity clone = (Entity)scratchTransaction.GetObject(mapping[original.ObjectId].Value,
            OpenMode.ForWrite);
        if (options.SetLayerToZero) clone.LayerId = scratch.LayerZero;
        if (options.SetColorByLayer) clone.ColorIndex = ByLayerColorIndex;
        StringBuilder builder = new();
        var queue = new Queue<ObjectId>([clone.ObjectId]);
        HashSet<ObjectId> visited = [];
        while (queue.Count > 0)
        {
            ObjectId id = queue.Dequeue();
            if (!visited.Add(id)) continue;
            DBObject value = scratchTransaction.GetObject(id, OpenMode.ForRead);
            if (value is Entity)
            {
                // Setting XData needs the object open for write.
                if (!value.IsWriteEnabled) value.UpgradeOpen();
                using ResultBuffer buffer = value.XData;
                // Assigning a buffer that holds only an application name clears that application's
                // xdata, so xdata values drop out of the canonical text.
                foreach (string application in buffer is null ? [] : buffer.AsArray()
                    .Where(value => value.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    .Select(value => (string)value.Value!))
                {
                    using ResultBuffer resetBuffer = new(new TypedValue(
                        (short)DxfCode.ExtendedDataRegAppName, application));
                    value.XData = resetBuffer;
                }
                builder.Append(BlockStoredStateFiler.Canonical(value, aliases, true));
            }
            // Only owned objects are followed here; extension dictionaries are not queued on this
            // path.
            foreach (ObjectId owned in BlockStoredStateFiler.ReadOwned(value)) queue.Enqueue(owned);
        }
        return builder.ToString();
    }

    private static string NormalizedCopy(Entity copy, ObjectId layerZero,
        BlockAppearanceOptions options, IReadOnlyDictionary<ObjectId, string> aliases)
    {
        if (options.SetLayerToZero) copy.LayerId = layerZero;
        if (options.SetColorByLayer) copy.ColorIndex = ByLayerColorIndex;
        return BlockStoredStateFiler.Canonical(copy, aliases, true);
    }

    /// <summary>
    /// Applies the options to a scratch clone, writes the scratch database to DXF and the clone to
    /// SAT, then joins the clone's DXF group pairs with the SAT body text.
    /// </summary>
    private static string ModelerState(Database source, Entity original,
        BlockAppearanceOptions options)
    {
        using Database collectionScratch = new(true, true);
        // Keys are handle strings matched without regard to case, because DXF values are compared
        // as plain text.
        Dictionary<string, string> aliases = new(StringComparer.OrdinalIgnoreCase);
        string cloneHandle; ObjectId cloneId;
        using (var transaction = collectionScratch.TransactionManager.StartTransaction())
        {
            ObjectId modelSpaceId = ((BlockTable)transaction.GetObject(collectionScratch.BlockTableId,
                OpenMode.ForRead))[BlockTableRecord.ModelSpace];
            using IdMapping mapping = new();
            source.WblockCloneObjects(new ObjectIdCollection([original.ObjectId]), modelSpaceId,
                mapping, DuplicateRecordCloning.Replace, false);
            foreach (IdPair pair in mapping) if (!pair.Value.IsNull)
                    aliases[pair.Value.Handle.ToString()] = pair.Key.Handle.ToString();
            aliases[modelSpaceId.Handle.ToString()] = original.OwnerId.Handle.ToString();
            aliases[collectionScratch.LayerZero.Handle.ToString()] = source.LayerZero.Handle.ToString();
            var copy = (Entity)transaction.GetObject(mapping[original.ObjectId].Value, OpenMode.ForWrite);
            cloneHandle = copy.Handle.ToString();
            cloneId = copy.ObjectId;
            if (options.SetLayerToZero) copy.LayerId = collectionScratch.LayerZero;
            if (options.SetColorByLayer) copy.ColorIndex = ByLayerColorIndex;
            // Committing puts the clone and its option changes into the database before DxfOut
            // writes it.
            transaction.Commit();
        }
        string sat = Path.Combine(Path.GetTempPath(),
            $"FsCadKitAppearance-{Guid.NewGuid():N}.sat");
        string dxf = Path.ChangeExtension(sat, "dxf");
        try
        {
            // 16 is the decimal precision of the DXF output.
            collectionScratch.DxfOut(dxf, 16, DwgVersion.Current);
            string[] rawOutput;
            using (var outputTransaction = collectionScratch.TransactionManager.StartTransaction())
            {
                DBObjectCollection objects = [];
                objects.Add(outputTransaction.GetObject(cloneId, OpenMode.ForRead));
                using (objects) Body.AcisOut(sat, objects);
            }
            rawOutput = File.ReadAllLines(sat);
            // Three lines or fewer means the SAT holds no body data beyond its header, so the
            // capture fails.
            if (rawOutput.Length <= 3)
                throw new InvalidOperationException("三维模型数据为空，本次未提交。");
            string[] lines = File.ReadAllLines(dxf);
            StringBuilder identity = new();
            bool structural = false, ownsClone = false;
            string entityType = string.Empty;
            // DXF is read as code/value line pairs, and each code 0 starts a new object and clears
            // the identity. Once code 5 matches the clone's handle, the next code 0 ends the loop
            // with structural set. For example, pairs 0/3DSOLID, 5/2A, 100/AcDbEntity, then 0/…
            // keep only the clone's pairs.
            for (int pair = 0; pair + 1 < lines.Length; pair += 2)
            {
                int code = int.Parse(lines[pair], System.Globalization.CultureInfo.InvariantCulture);
                string value = lines[pair + 1];
                if (code == 0)
                {
                    if (ownsClone) { structural = true; break; }
                    identity.Clear(); entityType = string.Empty;
                }
                if (code == 5 && string.Equals(value, cloneHandle, StringComparison.OrdinalIgnoreCase))
                    ownsClone = true;
                if (code == 100) entityType = value;
                // A GUID in group 2 of the AcDbModelerGeometry subclass is replaced with fixed
                // text, so that value does not vary the result.
                if (code == 2 && entityType == "AcDbModelerGeometry" &&
                    Guid.TryParse(value, out _))
                    value = "modeler-identity";
                // These are the DXF handle and pointer group codes, and their values are mapped
                // through the aliases, so 5/2A becomes 5/<source handle>.
                bool handleBearing = code is 5 or 105 or 1005 or >= 320 and <= 369 or
                    >= 390 and <= 399 or 480 or 481;
                if (handleBearing && aliases.TryGetValue(value, out string? alias)) value = alias;
                // The length prefix keeps pair boundaries unambiguous when a value contains ':' or
                // ';'.
                identity.Append(code).Append(':').Append(value.Length)
                    .Append(':').Append(value).Append(';');
            }
            // Reaching the end without a code 0 after the clone's handle means its record was not
            // read completely.
            if (!structural)
                throw new InvalidOperationException("无法读取三维实体的完整模型数据，本次未提交。");
            return identity.Append('|').Append(rawOutput[0]).Append('|').Append(rawOutput[2]).Append('|')
                .Append(string.Join("\n", rawOutput.Skip(3))).ToString();
        }
        finally
        {
            // The nested finally still deletes the SAT file if deleting the DXF throws.
            try { File.Delete(dxf); }
            finally { File.Delete(sat); }
        }
    }
}
