/*
 * Follows one batch of elements per document while their models are created, under a single static
 * lock. OnBatchProcessBefore opens a fresh record for the document holding the batch elements and
 * its batch type. Each OnModelCreateAfter call matches the owner of its first node against that
 * record, collects the nodes and reports whether the owner belongs to the batch. Once every batch
 * element has produced models, the record is removed. OnBatchInsertAfter only sets a flag on the
 * open record.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    public class BatchProcessElesManager
    {
        /// <summary>
        /// One record per document; every read and write happens under _lock.
        /// </summary>
        private static readonly Dictionary<LcDocument, DocumentPasteInfo> _documentMap = new();
        private static readonly object _lock = new();

        private class DocumentPasteInfo
        {
            //批量处理的对象，触发AddBefore事件。
            public List<LcElement> BatchInsertBeforeEles { get; }  = new();

            public List<ModelObject> AllNodes { get; } = new();
            /// <summary>
            /// Batch membership is tested against this set by element id.
            /// </summary>
            public HashSet<LcElement> PendingElements { get; } = new(); // 用HashSet保证唯一

            public BatchType BatchType { get; set; }

            public bool BatchInsertAfterTriggered { get; set; }
        }

        public static void OnBatchProcessBefore(List<LcElement> elements, LcDocument doc, BatchType batchType) 
        {
            lock (_lock)
            {
                var info = new DocumentPasteInfo();
                // Any earlier record for the same document is replaced, which drops its collected
                // nodes.
                _documentMap[doc] = info;
                info.BatchInsertBeforeEles.AddRange(elements);
                info.BatchType = batchType;
                elements.ForEach(x => info.PendingElements.Add(x));
            }
        }

        public static bool OnModelCreateAfter(List<ModelObject> nodes, LcDocument doc)
        {
            bool shouldProcess = false;
            lock (_lock) 
            {
                // With no open record for the document, the method returns false.
                if (_documentMap.TryGetValue(doc, out DocumentPasteInfo info)) 
                {
                    if (nodes.Count == 0) return false;
                    // 添加节点并清理已处理元素
                    if (nodes.FirstOrDefault().DocObj is LcElement beforeEle)
                    {
                        info.BatchInsertBeforeEles.Remove(beforeEle);
                        // Matching is by Id, so an equal-id element counts as part of the batch
                        // even if it is a different instance.
                        if (info.PendingElements.Select(x=>x.Id).ToList().Contains(beforeEle.Id))
                        {
                            shouldProcess = true;
                        }
                    }
                    else
                    {
                        return false;
                    }

                    info.AllNodes.AddRange(nodes);

                    // For a batch of A and B, the call for A returns true and leaves B waiting;
                    // the call for B empties the list and closes the record, so later calls return
                    // false.
                    if (info.BatchInsertBeforeEles.Count == 0) 
                    {
                        // Clear takes the same lock again, which works because C# locks are
                        // reentrant on the same thread.
                        Clear(doc);
                    }
                }
            }
            return shouldProcess;
        }

        public static void OnBatchInsertAfter(LcElement element, LcDocument doc)
        {
            lock (_lock)
            {
                if (_documentMap.TryGetValue(doc, out DocumentPasteInfo info))
                {
                    // The flag is set only while a record is still open for the document.
                    info.BatchInsertAfterTriggered = true;
                    // 仅当全部元素处理完成才触发逻辑
                    if (info.PendingElements.Count == 0)
                    {
                        var collectedNodes = new List<ModelObject>(info.AllNodes);
                    }
                }
            }
        }


        public static void Clear(LcDocument doc)
        {
            lock (_lock)
            {
                // Removing a document that has no record does nothing.
                _documentMap.Remove(doc);
            }
        }
    }
}
