/*
 * Coordinates model data for a main document and its linked documents. Init builds one
 * DocModelData per document in priority order and then flushes the changes it produced. Each
 * Insert, Remove and Change call is routed through Excute to the DocModelData of the object's
 * Document, and objects from unloaded documents are ignored. PostModelUpdateNotify drains every
 * DocModelData's AffectNodes, first as batches per 3D element split by dirty type, then as one
 * event per node.
 */
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    #region 变更项
    public class ChangeItem
    {
        public LcObject obj;
    }
    public class ObjChangeItem : ChangeItem
    {
        public long id;
        public ILcCollection parent;
        public ObjectChangeType type;
    }
    public class PropChangeItem : ChangeItem
    {
        public string propName;
        public Object oldVal;
        public Object newVal;
    }
    #endregion
    public sealed class DocModelDataManager
    {
        public LcDocument MainDocument { get; set; }
        public ModelSpace ModelSpace { get; set; }
        public ModelGroup FreeGroup { get; set; }
        public Dictionary<LcDocument, DocModelData> DocModelDatas { get; internal set; } = new Dictionary<LcDocument, DocModelData>();
        /// <summary>
        /// Load order of documents, filled and sorted by Init.
        /// </summary>
        public ListEx<LcDocument> OrderDocuments = new ListEx<LcDocument>();

        public void Init(ModelSpace modelSpace, ModelGroup freeGroup)
        {
            void LoadDocModel(LcDocument doc)
            {
                DocModelData docData = new DocModelData(doc, modelSpace, freeGroup, doc == MainDocument);
                // Each document may appear only once in OrderDocuments, since Dictionary.Add
                // throws on a duplicate key.
                DocModelDatas.Add(doc, docData);
                docData.Init();
            };

            // Linked documents come first and the main document is appended, then all are ordered
            // by discipline priority.
            OrderDocuments.Clear();
            OrderDocuments.AddRange(MainDocument.LinkDocs);
            OrderDocuments.Add(MainDocument);
            OrderDocuments.Sort(GetDocumentLoadPriority);

            // Data from an earlier Init is discarded so the documents are rebuilt from scratch.
            DocModelDatas.Clear();
            foreach (var doc in OrderDocuments)
            {
                LoadDocModel(doc);
            }
            // Dispatches the node changes recorded while the documents were loading.
            PostModelUpdateNotify();
        }
        public List<ModelObject> GetEleMap(LcElement ele)
        {
            // Returns null for an element whose document has no model data.
            if (DocModelDatas.TryGetValue(ele.Document, out DocModelData docData))
                return docData.FindEleMap(ele);
            return null;
        }

        private int GetDocumentLoadPriority(LcDocument docA, LcDocument docB)
        {
            // 优先级从高到低
            var priority = new List<string> {
                    "A",
                    "S",
                    "H",
                    "W",
                    "E"
                };
            // IndexOf gives -1 for a MajorName not in the list, so such documents sort ahead of
            // all listed ones. For example, "S" (1) against "E" (4) gives -3, so S loads first,
            // and an unknown name against "A" gives -1.
            var a = priority.IndexOf(docA.MajorName);
            var b = priority.IndexOf(docB.MajorName);
            if (a != b)
                return a - b;
            return OrderDocuments.IndexOf(docA) - OrderDocuments.IndexOf(docB);
        }

        #region 建筑模型单元的操作
        /// <summary> 插入建筑 </summary>
        public void InsertBuiding(LcBuilding building)
        {
            Excute(building, (docData) => docData.InsertBuilding(building));
        }
        /// <summary> 删除建筑 </summary>
        public void RemoveBuilding(LcBuilding building)
        {
            Excute(building, (docData) => docData.RemoveBuilding(building));
        }
        /// <summary> 修改建筑 </summary>
        public void ChangeBuilding(LcBuilding building, PropChangeItem changeItem)
        {
        }
        public ModelBuilding FindModelBuilding(string buildingName)
        {
            // The indexer throws if the main document has not been loaded by Init.
            return DocModelDatas[MainDocument].FindModelBuilding(buildingName);
        }
        /// <summary> 插入楼层 </summary>
        public void InsertLevel(LcLevel level)
        {
            Excute(level, (docData) => docData.InsertLevel(level));
        }
        /// <summary> 删除楼层 </summary>
        public void RemoveLevel(LcLevel level)
        {
            Excute(level, (docData) => docData.RemoveLevel(level));
        }
        /// <summary> 修改楼层 </summary>
        public void ChangeLevel(LcLevel level, PropChangeItem changeItem)
        {
            Excute(level, (docData) => docData.ChangeLevel(level, changeItem.propName, changeItem.oldVal, changeItem.newVal));
        }
        #endregion
        #region 图元引用单元的操作
        public void InsertBlock(LcBlock block, LcBlockCollection blocks)
        {
            Excute(block, (docData) => docData.InsertBlock(block, blocks));
        }
        public void RemoveBlock(LcBlock block, LcBlockCollection blocks)
        {
            Excute(block, (docData) => docData.RemoveBlock(block, blocks));
        }
        public void ChangeBlock(LcBlock block)
        {
            Excute(block, (docData) => { });
        }
        #endregion
        #region 图元单元的操作
        public void InsertElement(IElementSet parent, LcElement ele)
        {
            Excute(ele, (docData) => docData.InsertElement(parent, ele));
        }
        public void RemoveElement(IElementSet parent, LcElement ele)
        {
            Excute(ele, (docData) => docData.RemoveElement(parent, ele));
        }
        public void ChangeElement(LcElement ele)
        {
            Excute(ele, (docData) => docData.ChangeElement(ele));
        }
        #endregion

        private void Excute(LcObject lcObj, Action<DocModelData> action)
        {
            // Does nothing when the object's document is not loaded.
            if (DocModelDatas.TryGetValue(lcObj.Document, out DocModelData docData))
                action(docData);
        }


        #region 模型单元的变化通知
        public event Action<DirtyType, ModelNode> ModelupdateNotify;
        public void PostModelUpdateNotify()
        {
            foreach (var docData in DocModelDatas.Values)
            {
                // 统一派发一个3D元素上的节点变化
                foreach (var kv in docData.AffectNodes
                    .Where(nc => nc.node.Element3d != null)
                    .GroupBy(nc => nc.node.Element3d, nc => (nc.node, nc.dirtyType))
                    .ToDictionary(g => g.Key, g => g.Select(nc => nc.node).ToList()))
                {
                    // Only entries whose node has an Element3d are grouped here, keyed by that
                    // element. Each element's nodes are then split by the node's own DirtyType
                    // property, so an element with two added nodes and one deleted node receives a
                    // map with two entries.
                    var ele3d = kv.Key;
                    var nodes = kv.Value;
                    var nodesMap = nodes.GroupBy(n => n.DirtyType)
                        .ToDictionary(g => g.Key, g => g.ToList());
                    ele3d.OnModelBatchNotify(nodesMap);
                }
                // 统一派发一个所有节点变化
                foreach (var (node, dirtyType) in docData.AffectNodes)
                {
                    // Fires once per recorded entry, including nodes without an Element3d, using
                    // the dirty type stored with the entry.
                    ModelupdateNotify?.Invoke(dirtyType, node);
                }
                // Clearing ensures each change is dispatched once; the next call sees only newer
                // changes.
                docData.AffectNodes.Clear();
            }
        }
        #endregion
    }
}
