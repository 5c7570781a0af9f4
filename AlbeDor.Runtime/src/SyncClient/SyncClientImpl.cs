using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Runtime.SyncClient
{
    /// <summary>
    /// The live-sync connection of one open document: DocumentRecord pushes each change as a JSON
    /// message under the document's Uuid. No sync server is named in this program, so the messages
    /// are kept, in order, with the connection.
    /// </summary>
    public class SyncClientImpl
    {
        private readonly object gate = new object();
        private readonly List<KeyValuePair<string, string>> pushed = new List<KeyValuePair<string, string>>();

        private LcDocument document;

        public void InitConnection(LcDocument document)
        {
            this.document = document;
        }

        public void Push(string docUuid, string json)
        {
            lock (gate)
                pushed.Add(new KeyValuePair<string, string>(docUuid, json));
        }
    }
}
