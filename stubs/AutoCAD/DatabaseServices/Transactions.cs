// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// transactions over the in-memory database. Objects opened in a transaction are snapshotted first, so
// Abort (or Dispose without Commit) puts every touched object back as it was and drops objects it created.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class TransactionManager : RXObject
    {
        readonly List<Transaction> _stack = new List<Transaction>();

        internal TransactionManager(Database database) { Database = database; }

        internal Database Database { get; }

        public int NumberOfActiveTransactions => _stack.Count;
        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];

        public virtual Transaction StartTransaction()
        {
            var tr = new Transaction(this);
            _stack.Add(tr);
            return tr;
        }

        public virtual OpenCloseTransaction StartOpenCloseTransaction()
        {
            var tr = new OpenCloseTransaction(this);
            _stack.Add(tr);
            return tr;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObjectInternal(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObjectInternal(id, mode, openErased);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => GetObjectInternal(id, mode, openErased);

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            var top = TopTransaction ?? throw new Runtime.Exception(ErrorStatus.NoActiveTransactions);
            top.AddNewlyCreatedDBObject(obj, add);
        }

        /// <summary>No display in the stand-in: nothing to flush.</summary>
        public void QueueForGraphicsFlush() { }

        internal DBObject GetObjectInternal(ObjectId id, OpenMode mode, bool openErased)
        {
            var top = TopTransaction;
            if (top != null) return top.Open(id, mode, openErased);
            // Outside any transaction the object is handed out as it is (the host would open and close it).
            return Transaction.Resolve(id, mode, openErased);
        }

        internal void Ended(Transaction tr)
        {
            var index = _stack.LastIndexOf(tr);
            if (index < 0) return;
            if (index != _stack.Count - 1) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Inner transactions must end first.");
            _stack.RemoveAt(index);
        }

        internal Transaction Parent(Transaction tr)
        {
            var index = _stack.LastIndexOf(tr);
            return index > 0 ? _stack[index - 1] : null;
        }

        /// <summary>Called when an object joins the database while a transaction is open.</summary>
        internal void Created(ObjectSlot slot) => TopTransaction?.RecordCreated(slot);

        /// <summary>Called before an object is changed outside GetObject (erase, append to an owner).</summary>
        internal void Touching(ObjectSlot slot) => TopTransaction?.Snapshot(slot);
    }

    public class Transaction : RXObject
    {
        struct Saved
        {
            public DBObject Object;
            public bool Erased;
        }

        readonly Dictionary<ObjectSlot, Saved> _saved = new Dictionary<ObjectSlot, Saved>();
        readonly List<ObjectSlot> _order = new List<ObjectSlot>();
        readonly List<ObjectSlot> _created = new List<ObjectSlot>();
        readonly HashSet<ObjectSlot> _written = new HashSet<ObjectSlot>();
        bool _ended;

        internal Transaction(TransactionManager manager) { TransactionManager = manager; }

        public TransactionManager TransactionManager { get; }
        public bool IsCommitted { get; private set; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => Open(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => Open(id, mode, openErased);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => Open(id, mode, openErased);

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (!add) return;
            var slot = obj.ObjectId.Slot ?? throw new Runtime.Exception(ErrorStatus.NotInDatabase, "Append the object to the database first.");
            RecordCreated(slot);
            obj.OpenState = OpenMode.ForWrite;
            _written.Add(slot);
        }

        internal static DBObject Resolve(ObjectId id, OpenMode mode, bool openErased)
        {
            var slot = id.Slot;
            if (slot == null) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            if (slot.Removed || slot.Object == null) throw new Runtime.Exception(ErrorStatus.WasErased);
            if (slot.Erased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            var obj = slot.Object;
            obj.Revive();
            if (mode == OpenMode.ForWrite) obj.OpenState = OpenMode.ForWrite;
            else if (obj.OpenState != OpenMode.ForWrite) obj.OpenState = mode;
            return obj;
        }

        internal DBObject Open(ObjectId id, OpenMode mode, bool openErased)
        {
            if (_ended) throw new Runtime.Exception(ErrorStatus.InvalidOpenState, "The transaction has ended.");
            if (id.Slot != null) Snapshot(id.Slot);
            var obj = Resolve(id, mode, openErased);
            if (mode == OpenMode.ForWrite) MarkWritten(obj);
            return obj;
        }

        internal void MarkWritten(DBObject obj)
        {
            var slot = obj.ObjectId.Slot;
            if (slot == null) return;
            Snapshot(slot);
            if (_written.Add(slot)) slot.Database.RaiseOpenedForModify(obj);
        }

        internal void Snapshot(ObjectSlot slot)
        {
            if (_saved.ContainsKey(slot) || _created.Contains(slot) || slot.Object == null) return;
            _saved[slot] = new Saved { Object = slot.Object.Snapshot(), Erased = slot.Erased };
            _order.Add(slot);
        }

        internal void RecordCreated(ObjectSlot slot)
        {
            if (!_created.Contains(slot)) _created.Add(slot);
        }

        public virtual void Commit()
        {
            if (_ended) throw new Runtime.Exception(ErrorStatus.InvalidOpenState, "The transaction has ended.");
            _ended = true;
            IsCommitted = true;
            var parent = TransactionManager.Parent(this);
            TransactionManager.Ended(this);
            if (parent != null)
            {
                // The outer transaction can still undo what this one did.
                foreach (var slot in _order)
                    if (!parent._saved.ContainsKey(slot) && !parent._created.Contains(slot))
                    {
                        parent._saved[slot] = _saved[slot];
                        parent._order.Add(slot);
                    }
                foreach (var slot in _created) parent.RecordCreated(slot);
                foreach (var slot in _written) parent._written.Add(slot);
                return;
            }
            foreach (var slot in _written)
            {
                if (slot.Removed || slot.Object == null) continue;
                slot.Object.OpenState = OpenMode.ForRead;
                if (!slot.Erased && !_created.Contains(slot)) slot.Database.RaiseModified(slot.Object);
            }
            foreach (var slot in _order) if (slot.Object != null && !_written.Contains(slot)) slot.Object.OpenState = OpenMode.ForRead;
        }

        public virtual void Abort()
        {
            if (_ended) return;
            _ended = true;
            TransactionManager.Ended(this);
            for (int i = _created.Count - 1; i >= 0; i--)
            {
                var slot = _created[i];
                if (_saved.ContainsKey(slot)) continue;
                slot.Database.Unappend(slot);
            }
            foreach (var slot in _order)
            {
                var saved = _saved[slot];
                saved.Object.OpenState = OpenMode.ForRead;
                slot.Object = saved.Object;
                slot.Erased = saved.Erased;
            }
        }

        protected override void DeleteUnmanagedObject()
        {
            if (!_ended) Abort();
        }
    }

    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }
}
