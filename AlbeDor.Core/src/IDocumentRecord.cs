/*
 * Undo/redo recording contract: actions are bracketed by begin and end calls, and individual
 * property and collection changes are recorded, then committed or rolled back.
 */
namespace AlbeDor.Core
{
    public interface IDocumentRecord
    {
        DocumentRecordState State { get; set; }
        void BeginActionRecord(string name);
        void EndActionRecord();
        void Undo();
        void Redo();
        IDocumentRecord StartRecordChange();

        void RecordPropertyChange(LcObject host, int propId, object oldPropVal, object newPropVal);
        void RecordPropertyChange(LcDocument host, int propId, object oldPropVal, object newPropVal);
        /// <summary>
        /// Collection changes carry the index and the item, matching the index-based operations of
        /// ILcCollection.
        /// </summary>
        void RecordCollectionAddChange(ILcCollection collection, int idx, object item);
        void RecordCollectionRemoveChange(ILcCollection collection, int idx, object item);
        void RecordCollectionSetChange(ILcCollection collection, int idx, object olditem, object newItem);
        void CommitRecordChange();
        void RollBackRecordChange();
        bool IsJustRecording();
        IRecordRestorePoint CreateRestorePoint(string name);
    }
}
