// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// deep cloning within a database and wblock cloning between databases, with the id mapping and the
// re-pointing of references from the source objects to their clones.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class ObjectCloner
    {
        internal static void DeepClone(Database db, ObjectIdCollection ids, ObjectId owner, IdMapping mapping)
        {
            var clones = new List<DBObject>();
            foreach (ObjectId id in ids) Clone(id, owner, mapping, clones, true, DuplicateRecordCloning.Ignore, null);
            Translate(clones, mapping);
        }

        internal static void WblockClone(Database db, ObjectIdCollection ids, ObjectId owner, IdMapping mapping, DuplicateRecordCloning cloning)
        {
            var dest = owner.Database ?? throw new Runtime.Exception(ErrorStatus.NullObjectId, "The owner must be in a database.");
            mapping.DuplicateRecordCloning = cloning;
            var clones = new List<DBObject>();
            foreach (ObjectId id in ids) Clone(id, owner, mapping, clones, true, cloning, null);
            if (dest != db)
            {
                // Bring along the named records the clones point at (layers, linetypes, styles, blocks).
                for (int i = 0; i < clones.Count; i++)
                    foreach (var id in Fields.Ids(clones[i]).ToList())
                    {
                        if (id.Database != db || mapping.Contains(id) || !(id.Slot?.Object is SymbolTableRecord record)) continue;
                        var table = TableFor(dest, record);
                        if (table.IsNull) continue;
                        Clone(id, table, mapping, clones, false, DuplicateRecordCloning.Ignore, null);
                    }
            }
            Translate(clones, mapping);
        }

        static ObjectId TableFor(Database db, SymbolTableRecord record)
        {
            switch (record)
            {
                case BlockTableRecord _: return db.BlockTableId;
                case LayerTableRecord _: return db.LayerTableId;
                case TextStyleTableRecord _: return db.TextStyleTableId;
                case LinetypeTableRecord _: return db.LinetypeTableId;
                case DimStyleTableRecord _: return db.DimStyleTableId;
                case RegAppTableRecord _: return db.RegAppTableId;
                case ViewTableRecord _: return db.ViewTableId;
                case UcsTableRecord _: return db.UcsTableId;
                default: return ObjectId.Null;
            }
        }

        static ObjectId Clone(ObjectId id, ObjectId owner, IdMapping mapping, List<DBObject> clones, bool primary, DuplicateRecordCloning cloning, string key)
        {
            if (mapping.TryGet(id, out var done)) return done.Value;
            var source = id.Slot?.Object ?? throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var ownerObject = owner.Slot?.Object ?? throw new Runtime.Exception(ErrorStatus.NullObjectId, "No owner to clone into.");

            if (source is SymbolTableRecord record && ownerObject is SymbolTable table)
            {
                var name = record.Name;
                var existing = table.Find(name);
                if (!existing.IsNull && existing != id)
                {
                    if (cloning == DuplicateRecordCloning.Ignore || cloning == DuplicateRecordCloning.NotApplicable || cloning == DuplicateRecordCloning.Merge)
                    {
                        mapping.Add(new IdPair(id, existing, false, primary, true));
                        return existing;
                    }
                    if (cloning == DuplicateRecordCloning.Replace)
                    {
                        ReplaceRecord((SymbolTableRecord)existing.Slot.Object, record, mapping, clones, cloning);
                        mapping.Add(new IdPair(id, existing, true, primary, true));
                        return existing;
                    }
                    int n = 0;
                    while (table.Has("$" + n + "$" + name)) n++;
                    name = "$" + n + "$" + name;
                }
                var copy = (SymbolTableRecord)record.Clone();
                copy.Name = name;
                var newId = table.Add(copy);
                mapping.Add(new IdPair(id, newId, true, primary, true));
                clones.Add(copy);
                if (record is BlockTableRecord block)
                {
                    // The new record made its own begin and end markers; they stand for the source's.
                    var copyBlock = (BlockTableRecord)copy;
                    mapping.Add(new IdPair(block.BlockBeginId, copyBlock.BlockBeginId, true, false, true));
                    mapping.Add(new IdPair(block.BlockEndId, copyBlock.BlockEndId, true, false, true));
                    foreach (var entity in block) Clone(entity, newId, mapping, clones, false, cloning, null);
                }
                CloneOwned(source, copy, mapping, clones, cloning);
                return newId;
            }

            var clone = (DBObject)source.Clone();
            ObjectId cloneId;
            switch (ownerObject)
            {
                case BlockTableRecord b when clone is Entity e: cloneId = b.AppendEntity(e); break;
                case DBDictionary d:
                    var name = key ?? (source.OwnerId.Slot?.Object as DBDictionary)?.NameAt(id) ?? ("*" + id.Handle);
                    var unique = name;
                    for (int n = 1; d.Contains(unique); n++) unique = name + "_" + n;
                    cloneId = d.SetAt(unique, clone);
                    break;
                case BlockReference r when clone is AttributeReference a: cloneId = r.AppendAttribute(a); break;
                default: throw new NotSupportedException("Cloning a " + source.GetType().Name + " into a " + ownerObject.GetType().Name + " is not in the stand-in.");
            }
            mapping.Add(new IdPair(id, cloneId, true, primary, true));
            clones.Add(clone);
            CloneOwned(source, clone, mapping, clones, cloning);
            return cloneId;
        }

        static void CloneOwned(DBObject source, DBObject clone, IdMapping mapping, List<DBObject> clones, DuplicateRecordCloning cloning)
        {
            if (source is BlockReference sourceReference)
                foreach (ObjectId attribute in sourceReference.AttributeCollection) Clone(attribute, clone.ObjectId, mapping, clones, false, cloning, null);
            if (source is DBDictionary sourceDictionary)
                foreach (var entry in sourceDictionary) Clone(entry.Value, clone.ObjectId, mapping, clones, false, cloning, entry.Key);
            if (!source.ExtensionDictionary.IsNull && !source.ExtensionDictionary.IsErased && source.ExtensionDictionary.Slot.Object is DBDictionary ext)
            {
                clone.CreateExtensionDictionary();
                mapping.Add(new IdPair(source.ExtensionDictionary, clone.ExtensionDictionary, true, false, true));
                foreach (var entry in ext) Clone(entry.Value, clone.ExtensionDictionary, mapping, clones, false, cloning, entry.Key);
            }
        }

        /// <summary>Replaces a record's data by the source's, keeping its id; a block also gets the source's entities.</summary>
        static void ReplaceRecord(SymbolTableRecord target, SymbolTableRecord source, IdMapping mapping, List<DBObject> clones, DuplicateRecordCloning cloning)
        {
            target.Touch();
            var copy = source.Clone();
            foreach (var f in Fields.Of(target.GetType()))
            {
                if (f.Name == "_ownerId" || f.Name == "_extensionDictionary" || f.Name == "_entities" || f.Name == "_blockBegin" ||
                    f.Name == "_blockEnd" || f.Name == "_layout") continue;
                f.SetValue(target, f.GetValue(copy));
            }
            clones.Add(target);
            if (target is BlockTableRecord block && source is BlockTableRecord sourceBlock)
            {
                mapping.Add(new IdPair(sourceBlock.BlockBeginId, block.BlockBeginId, false, false, true));
                mapping.Add(new IdPair(sourceBlock.BlockEndId, block.BlockEndId, false, false, true));
                foreach (var old in block.ToList()) old.Slot.Object.Erase();
                foreach (var entity in sourceBlock) Clone(entity, block.ObjectId, mapping, clones, false, cloning, null);
            }
        }

        static void Translate(List<DBObject> clones, IdMapping mapping)
        {
            foreach (var clone in clones)
                Fields.MapIds(clone, id => mapping.TryGet(id, out var pair) ? pair.Value : id);
        }
    }
}
