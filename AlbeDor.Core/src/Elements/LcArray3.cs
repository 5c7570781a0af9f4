/*
 * Base for 3D array elements. The entities to be arrayed live in a block, SourceEntities, and
 * subclasses build this group's Elements from it in Regen. On insertion the block is tied to the
 * array's document and, if the document's Blocks lack it, registered under a generated free name;
 * removal takes the block out again. Snap points are gathered lazily from the child elements and
 * cached until ResetCache. Serialization stores the block by Id and resolves it through
 * Document.Blocks on load, so the block has to be present there first.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    public abstract class LcArray3 : LcGroup, IElement3d
    {
        
        public abstract LcArray3 Regen();
        /// <summary>
        /// 用于阵列的块
        /// </summary>
        protected LcBlock SourceEntities { get; set; }
        /// <summary>
        /// Filled on the first read of Snap3dPoints and kept until ResetCache clears it, even if
        /// the children change.
        /// </summary>
        private ListEx<Vector3> _snapPoints = new ListEx<Vector3>();
        public ListEx<Vector3> Snap3dPoints
        {
            get
            {
                // An empty list means rebuild, so when no child has snap points the scan repeats
                // on every read.
                if (_snapPoints.Count == 0)
                {

                    foreach (var item in this.Elements)
                    {
                        if (item is IElement3d element)
                        {
                            element.Snap3dPoints?.ForEach(p =>
                            {
                                // The cache holds clones, not the children's own point objects.
                                var clone = p.Clone();
                                _snapPoints.Add(clone);
                            });
                        }
                    }


                }

                return _snapPoints;
            }
        }
        public Transform3d Transform3d { get; set; }
        object _action;
        public object Rt3DAction
        {
            get
            {
                // Looks up the action registered for this Type; if none exists _action stays null
                // and the lookup runs again on the next read.
                if (_action == null)
                {
                    LcDocument.Element3dActions.TryGetValue(this.Type, out _action);
                }

                return _action;
            }
        }

        public LcArray3()
        {
            this.SourceEntities = new LcBlock();
            this.Type = BuiltinElementType.Array3;
        }
        public LcArray3(LcBlock sourceEntities)
        {
            this.SourceEntities = sourceEntities;
            this.Type = BuiltinElementType.Array3;
        }

        public override void OnInsertAfter(ILcCollection parent)
        {
            base.OnInsertAfter(parent);

            // Ties the block to the array's document before it is added to that document's Blocks.
            if (SourceEntities.Document != this.Document)
            {
                this.SourceEntities.Initilize(this.Document);
            }
            if (!this.Document.Blocks.Contains(SourceEntities))
            {
                //处理未添加进来的图元组，生成一个块名称
                int idx = 0;
                LcBlock block;
                // Tries names with idx 0, 1, 2 and keeps the first that the lookup does not find;
                // for example, if only "*u200*0" exists, the loop stops at "*u200*1".
                do
                {
                    this.SourceEntities.Name = $"*u200*{idx}";
                    idx++;
                    block = this.Document?.Blocks[this.SourceEntities.Name];
                } while (block != null);

                this.Document?.Blocks?.Add(this.SourceEntities);
            }
        }
        public override void OnRemoveAfter(ILcCollection parent)
        {
            base.OnRemoveAfter(parent);
            // The block goes out of the document together with the array.
            this.Document?.Blocks?.Remove(this.SourceEntities);
        }

        protected LcArray3 AddSourceEntity(LcElement element)
        {
            using(Document?.BeginDriveGraphElementMoveScope())
            {
                // Detaches the element from its current set so that it ends up only in the block.
                if (element.Parent != null)
                {
                    (element.Parent as IElementSet).RemoveElement(element);
                }

                this.SourceEntities.InsertElement(element);
            }


            return this;
        }

        public LcArray3 AddSourceEntities(IEnumerable<LcElement> elements)
        {
            foreach (var element in elements)
            {
                AddSourceEntity(element);
            }

            return this;
        }

        /// <summary>
        /// currIdx is taken as the last index to keep. After the increment it equals the number
        /// kept, and every element from there to the end is removed. Example: 5 elements and
        /// currIdx 2 gives currIdx 3, so indices 4 and 3 are removed and 3 remain.
        /// </summary>
        protected LcArray3 RemoveInvalids(ref int currIdx)
        {
            if (++currIdx < this.Elements.Count)
            {
                // Goes from the end so that each removal leaves the indices still to be visited
                // unchanged.
                for (int i = this.Elements.Count - 1; currIdx <= i; i--)
                {
                    LcElement item = this.Elements.ElementAt(i);
                    this.RemoveElement(item);
                }
            }
            return this;
        }

        public void ResetCache()
        {
            _snapPoints.Clear();
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);

            var sourceArray = src as LcArray3;
            this.Transform3d = sourceArray.Transform3d?.Clone();
            // The cloned block is in no document's Blocks until OnInsertAfter registers it.
            this.SourceEntities = sourceArray.SourceEntities?.Clone();
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            LcBlock block;
            // If the key is missing or the Id is not among the document's blocks, SourceEntities
            // keeps the block set by the constructor.
            if (props.ContainsKey("SourceEntities") && this.Document.Blocks.TryGetValue(props.GetLong("SourceEntities"), out block))
            {
                SourceEntities = block;
            }

            if (props.ContainsKey("Transform3d"))
            {
                this.Transform3d = props.GetTransform3("Transform3d");
            }
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            // Only the block's Id is written, matching the lookup in FromDictionary.
            dict.Add("SourceEntities", this.SourceEntities.Id);
            dict.Add("Transform3d", this.Transform3d);

            return dict;
        }

        public void OnModelCreateAfter(ModelObject node)
        {
            
        }

        public void OnNodeRenderAfter(ModelNode node)
        {
            
        }

        public void OnModelRemoveAfter(ModelObject node)
        {
            
        }

        public void OnModelChangeAfter(ModelObject node)
        {
          
        }

        public void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes)
        {
            // Of the model hooks, only this one acts; the others are empty.
            this.DefaultOnModelBatchNotify(groupedNodes);
        }
    }
}
