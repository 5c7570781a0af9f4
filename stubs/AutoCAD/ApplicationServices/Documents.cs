// Stand-in for the AutoCAD .NET API (not the real library), namespace Autodesk.AutoCAD.ApplicationServices:
// the open drawings (documents), their locks, command events and the command line queue of SendStringToExecute.
// Documents hold an in-memory database; opening a file is refused (no DWG reading here).
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public delegate void ExecuteInApplicationContextCallback(object userData);

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentDestroyedEventArgs : EventArgs
    {
        public DocumentDestroyedEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public enum DocumentLockMode
    {
        NotLocked = 0,
        AutoWrite = 1,
        Write = 2,
        ProtectedAutoWrite = 4,
        Read = 8,
        ExclusiveWrite = 16,
    }

    /// <summary>A lock on a document; disposing it releases the lock.</summary>
    public sealed class DocumentLock : Runtime.DisposableWrapper
    {
        readonly Document _document;

        internal DocumentLock(Document document, DocumentLockMode mode)
        {
            _document = document;
            Mode = mode;
            document.LockCount++;
        }

        public DocumentLockMode Mode { get; }

        protected override void DeleteUnmanagedObject() => _document.LockCount--;
    }

    public sealed class DocumentCollection : IEnumerable
    {
        readonly List<Document> _documents = new List<Document>();
        Document _current;

        internal DocumentCollection() { }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentBecameCurrent;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentDestroyedEventHandler DocumentDestroyed;

        public int Count => _documents.Count;

        public Document MdiActiveDocument
        {
            get => _current;
            set
            {
                if (value != null && !_documents.Contains(value)) throw new ArgumentException("The document is not open.", nameof(value));
                if (ReferenceEquals(_current, value)) return;
                _current = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
                if (value == null) return;
                DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs(value));
                DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        public IEnumerator GetEnumerator() => _documents.ToArray().GetEnumerator();

        /// <summary>Makes a new empty drawing and opens it (the stand-in has no templates).</summary>
        public Document Add(string templateFileName)
        {
            var document = new Document(new Database(true, false), "Drawing" + (++_drawingNumber) + ".dwg");
            _documents.Add(document);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
            return document;
        }

        int _drawingNumber;

        /// <summary>Opening a drawing file needs DWG reading, which the stand-in does not have.</summary>
        public Document Open(string fileName, bool forReadOnly) =>
            throw new NotSupportedException("Opening drawing files (" + fileName + ") is not in the stand-in: it has no DWG reading.");

        public void Close(Document document)
        {
            if (document == null || !_documents.Contains(document)) return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
            _documents.Remove(document);
            if (ReferenceEquals(_current, document)) MdiActiveDocument = _documents.Count > 0 ? _documents[_documents.Count - 1] : null;
            var name = document.Name;
            document.Database.Dispose();
            DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs(name));
        }

        /// <summary>Runs the callback now: the stand-in's commands already run in the application's context.</summary>
        public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object data) => callback(data);
    }

    public static class DocumentCollectionExtension
    {
        public static Document Add(this DocumentCollection collection, string templateFileName) => collection.Add(templateFileName);
        public static Document Open(this DocumentCollection collection, string fileName, bool forReadOnly) => collection.Open(fileName, forReadOnly);
        public static Document Open(this DocumentCollection collection, string fileName) => collection.Open(fileName, false);
    }

    public sealed class Document : Runtime.DisposableWrapper
    {
        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
            Window = new Windows.Window(name);
            database.ObjectAppended += (s, e) => Modified = true;
            database.ObjectModified += (s, e) => Modified = true;
            database.ObjectErased += (s, e) => Modified = true;
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }
        public Windows.Window Window { get; }
        public Hashtable UserData { get; } = new Hashtable();
        public DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;
        public bool IsNamedDrawing => false;
        public bool IsReadOnly => false;

        /// <summary>Global name of the running command, empty when none runs.</summary>
        public string CommandInProgress { get; private set; } = "";

        internal bool Modified { get; set; }
        internal int LockCount { get; set; }

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;

        public DocumentLock LockDocument() => new DocumentLock(this, DocumentLockMode.Write);
        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails) =>
            new DocumentLock(this, lockMode);

        /// <summary>Queues the text for the command line: it runs after the running command ends, as typed
        /// (a space or newline is Enter, ^C or Esc cancels). Callers name the flags in two ways (activate,
        /// wrapUpInactiveDoc, echoCommand; echoCommand, noUndoMark, wrapUpInactiveDoc): both are taken.</summary>
        public void SendStringToExecute(string command, bool activate = true, bool wrapUpInactiveDoc = false, bool echoCommand = true, bool noUndoMark = false)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            CommandLine.Current.Queue(command);
        }

        /// <summary>There is no screen to capture: the preview is a blank bitmap of the size asked.</summary>
        public System.Drawing.Bitmap CapturePreviewImage(uint width, uint height) => new System.Drawing.Bitmap((int)width, (int)height);

        // ---- called by the host (stand-in only) ----------------------------------------------------------

        /// <summary>Marks a command as started and raises CommandWillStart.</summary>
        public void BeginCommand(string globalName)
        {
            CommandInProgress = globalName;
            Editor.CancelledInCommand = false;
            CommandWillStart?.Invoke(this, new CommandEventArgs(globalName));
        }

        /// <summary>Marks the command as ended: failed when it threw, cancelled when one of its prompts was
        /// cancelled, else ended; raises the matching event.</summary>
        public void EndCommand(bool failed)
        {
            var name = CommandInProgress;
            CommandInProgress = "";
            var args = new CommandEventArgs(name);
            if (failed) CommandFailed?.Invoke(this, args);
            else if (Editor.CancelledInCommand) CommandCancelled?.Invoke(this, args);
            else CommandEnded?.Invoke(this, args);
        }
    }
}
