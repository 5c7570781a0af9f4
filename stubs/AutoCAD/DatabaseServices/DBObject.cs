// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// the base of every database-resident object: id, handle, owner, open state, erase, extended data,
// extension dictionary, reactors, and DwgOut of its own fields.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Marks a field whose ids are owned by the object (written as ownership ids).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class OwnsAttribute : Attribute { }

    /// <summary>Marks a bookkeeping field that is not part of the object's data.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NotFiledAttribute : Attribute { }

    public abstract class DBObject : Drawable
    {
        [NotFiled] ObjectSlot _slot;
        [NotFiled] internal OpenMode OpenState = OpenMode.ForWrite;
        ObjectId _ownerId;
        [Owns] ObjectId _extensionDictionary;
        List<TypedValue> _xdata = new List<TypedValue>();
        List<ObjectId> _reactors = new List<ObjectId>();
        AnnotativeStates _annotative = AnnotativeStates.NotApplicable;
        DuplicateRecordCloning _mergeStyle = DuplicateRecordCloning.Ignore;

        protected DBObject() { }
        protected DBObject(IntPtr unmanagedObjPtr, bool autoDelete) : base(unmanagedObjPtr, autoDelete) { }

        internal void Attach(ObjectSlot slot, ObjectId owner)
        {
            _slot = slot;
            _ownerId = owner;
        }

        internal void Detach()
        {
            _slot = null;
            _ownerId = ObjectId.Null;
        }

        /// <summary>Called once the object has an id, to create what it owns from the start.</summary>
        internal virtual void OnAppended(Database database) { }

        /// <summary>Saves the state before a change so an aborted transaction can put it back.</summary>
        internal void Touch()
        {
            if (_slot != null && !_slot.Removed) _slot.Database.TransactionManager.Touching(_slot);
        }

        internal DBObject Snapshot()
        {
            var copy = (DBObject)MemberwiseClone();
            Fields.DeepenCollections(copy);
            return copy;
        }

        /// <summary>A copy that is not in any database.</summary>
        public override object Clone()
        {
            var copy = (DBObject)base.Clone();
            Fields.DeepenCollections(copy);
            copy._slot = null;
            copy._ownerId = ObjectId.Null;
            copy._extensionDictionary = ObjectId.Null;
            copy._reactors = new List<ObjectId>();
            copy.OpenState = OpenMode.ForWrite;
            copy.AfterClone();
            return copy;
        }

        /// <summary>Drops what a non-resident copy cannot own.</summary>
        internal virtual void AfterClone() { }

        internal ObjectSlot Slot => _slot;

        public ObjectId ObjectId => _slot == null || _slot.Removed ? ObjectId.Null : new ObjectId(_slot);
        public ObjectId Id => ObjectId;
        public Handle Handle => _slot?.Handle ?? default;
        public ObjectId OwnerId { get => _ownerId; set { Touch(); _ownerId = value; } }
        public Database Database => _slot?.Database;
        public bool IsErased => _slot != null && _slot.Erased;
        public bool IsWriteEnabled => OpenState == OpenMode.ForWrite;
        public bool IsUndoing => false;
        public virtual bool HasFields => false;
        public ObjectId ExtensionDictionary => _extensionDictionary;
        public AnnotativeStates Annotative { get => _annotative; set { Touch(); _annotative = value; } }
        public DuplicateRecordCloning MergeStyle { get => _mergeStyle; set { Touch(); _mergeStyle = value; } }

        public void UpgradeOpen()
        {
            OpenState = OpenMode.ForWrite;
            _slot?.Database.TransactionManager.TopTransaction?.MarkWritten(this);
        }

        public void DowngradeOpen() { OpenState = OpenMode.ForRead; }
        public void Close() { }
        public void Cancel() { }

        public void Erase() => Erase(true);

        public virtual void Erase(bool erasing)
        {
            if (_slot == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            if (_slot.Erased == erasing) throw new Runtime.Exception(erasing ? ErrorStatus.WasErased : ErrorStatus.NotApplicable);
            Touch();
            _slot.Erased = erasing;
            foreach (var owned in OwnedIds())
                if (owned.Slot != null && owned.Slot.Object != null && owned.Slot.Erased != erasing) owned.Slot.Object.Erase(erasing);
            _slot.Database.RaiseErased(this, erasing);
        }

        /// <summary>Ids of the objects this one owns (erased along with it).</summary>
        internal IEnumerable<ObjectId> OwnedIds() => Fields.OwnedIds(this);

        // ---- extension dictionary -------------------------------------------------------------

        public void CreateExtensionDictionary()
        {
            if (!_extensionDictionary.IsNull && !_extensionDictionary.IsErased) return;
            if (_slot == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase, "The object must be in a database first.");
            Touch();
            _extensionDictionary = _slot.Database.AddInternal(new DBDictionary(), ObjectId);
        }

        // ---- persistent reactors --------------------------------------------------------------

        public ObjectIdCollection GetPersistentReactorIds() => new ObjectIdCollection(_reactors.ToArray());

        // ---- extended data ------------------------------------------------------------------

        /// <summary>All extended data, grouped under their 1001 application names; null when there is none.</summary>
        public ResultBuffer XData
        {
            get => _xdata.Count == 0 ? null : new ResultBuffer(_xdata.ToArray());
            set
            {
                Touch();
                if (value == null) return;
                // Each application named in the new data replaces its own group; other groups stay.
                var groups = Group(_xdata);
                foreach (var group in Group(value.AsArray().ToList()))
                {
                    var index = groups.FindIndex(g => string.Equals(g.App, group.App, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0) groups.RemoveAt(index);
                    if (group.Values.Count > 1) groups.Add(group);
                }
                _xdata = groups.SelectMany(g => g.Values).ToList();
            }
        }

        struct XGroup
        {
            public string App;
            public List<TypedValue> Values;
        }

        static List<XGroup> Group(List<TypedValue> values)
        {
            var groups = new List<XGroup>();
            foreach (var v in values)
            {
                if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    groups.Add(new XGroup { App = v.Value as string ?? "", Values = new List<TypedValue> { v } });
                else if (groups.Count != 0) groups[groups.Count - 1].Values.Add(v);
                else throw new Runtime.Exception(ErrorStatus.BadDxfSequence, "Extended data must start with a 1001 application name.");
            }
            return groups;
        }

        /// <summary>Transforms world positions (1011), displacements (1012), directions (1013), distances and scales.</summary>
        public void XDataTransformBy(Matrix3d transform)
        {
            Touch();
            var scale = transform.GetScale();
            for (int i = 0; i < _xdata.Count; i++)
            {
                var v = _xdata[i];
                object value = v.Value;
                switch (v.TypeCode)
                {
                    case 1011 when value is Point3d p: value = p.TransformBy(transform); break;
                    case 1012 when value is Point3d d: value = new Point3d(d.GetAsVector().TransformBy(transform).ToArray()); break;
                    case 1013 when value is Point3d n: value = new Point3d(n.GetAsVector().TransformBy(transform).GetNormal().ToArray()); break;
                    case 1041 when value is double dist: value = dist * scale; break;
                    case 1042 when value is double s: value = s * scale; break;
                    default: continue;
                }
                _xdata[i] = new TypedValue(v.TypeCode, value);
            }
        }

        // ---- filing ---------------------------------------------------------------------------

        /// <summary>Writes the object's handle, owner and every data field to <paramref name="filer"/>.</summary>
        public void DwgOut(DwgFiler filer)
        {
            filer.WriteHandle(Handle);
            filer.WriteSoftPointerId(_ownerId);
            Fields.Write(this, filer);
        }
    }
}
