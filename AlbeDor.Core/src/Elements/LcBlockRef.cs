/*
 * Represents one placement of a block definition in a document. The reference stores only the
 * definition's id, resolves it through its document, and draws through Container, which is either
 * the shared definition or a private presentation space when a dynamic definition needs
 * per-instance geometry. The Block setter, Copy, FromDictionary and the cross-document paste hooks
 * all bind in the same order: sync the name, keep or recreate the dynamic state, rebuild ParamSet,
 * then refresh the container. Geometric edits are forwarded to every attribute reference. Dynamic
 * parameter edits write into DynamicInstanceState and ParamSet, then either re-evaluate the
 * presentation or only reset bounds and mark the element changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Compatibility;
using AlbeDor.Core.DynamicBlocks;
using System.Text.Json;
namespace AlbeDor.Core.Elements
{

    /// <summary>
    /// 块引用
    /// </summary>
    public class LcBlockRef : LcContainerRef
    {
        /// <summary>与 DynamicInstanceState 一致的 JSON 字符串：性质面板/DXF 属性包中保存动态块实例状态（字符串值便于 LcPropertyTypes.String 编辑）。</summary>
        public const string DynamicInstanceStateJsonKey = "DynamicInstanceStateJson";

        /// <summary>
        /// Holds the evaluated presentation elements for dynamic definitions that need a
        /// per-instance clone. It is null whenever Container points straight at the shared
        /// definition or no dynamic state exists.
        /// </summary>
        private ElementSpace _dynamicPresentationSpace;

        /// <summary>
        /// 块
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public LcBlock Block
        {
            get
            {
                // Looks up the id in Blocks first and falls back to Profiles, so the same id field
                // can resolve to a profile entry. Without a Document both paths yield null.
                if (Document != null && Document.Blocks.TryGetValue(BlockId, out var b))
                    return b;
                return Document?.Profiles.FirstOrDefault(n => n.Id == BlockId);
            }

            set
            {
                // A null value drops every binding. BlockId 0 then fails later lookups, and
                // Container no longer draws anything.
                if (value == null)
                {
                    BlockId = 0;
                    ParamSet = null;
                    DynamicInstanceState = null;
                    _dynamicPresentationSpace = null;
                    Container = null;
                    return;
                }

                BlockId = value.Id;
                Name = value.Name;
                if (value.DynamicDefinition != null)
                {
                    // Existing state is kept only when it was built for this same definition id,
                    // so reassigning the same block keeps the parameter values. Switching to
                    // another dynamic block starts from that definition's initial values.
                    if (DynamicInstanceState == null || DynamicInstanceState.DefinitionBlockId != value.Id)
                        DynamicInstanceState = LcDynamicBlockInstanceState.CreateInitial(value);
                }
                else
                    DynamicInstanceState = null;
                // This must run before ParamSet is built, because the new LcParameterSet is
                // created from the definition's ParamSetDef, which this call updates.
                value.ApplyDynamicParametersToParamSetDefinition();
                ParamSet = value.ParamSetDef != null ? new LcParameterSet(value.ParamSetDef) : null;
                // This runs last because the container choice depends on the DynamicInstanceState
                // decided above.
                RefreshDynamicContainer(value);
            }
        }

        /// <summary>
        /// Prefers the document's block with this id and uses the base lookup only when the
        /// document has none, for example before the reference is attached to a document.
        /// </summary>
        protected override ElementSpace GetContainer()
        {
            if (Document != null && Document.Blocks.Contains(BlockId))
                return Document.Blocks[BlockId];
            return base.GetContainer();
        }

        /// <summary>
        /// 块参数
        /// </summary>
        public LcParameterSet ParamSet { get; set; }

        /// <summary>
        /// 块ID
        /// </summary>
        public long BlockId { get; set; }
        /// <summary>
        /// Null when the id resolves to nothing.
        /// </summary>
        public string BlockName => Block?.Name;

        /// <summary>
        /// 属性
        /// </summary>
        public LcList<LcAttributeRef> AttributeCollection { get; set; } = new LcList<LcAttributeRef>();

        public LcBlockRef()
        {
            Type = BuiltinElementType.BlockRef;
        }

        /// <summary>
        /// The Block setter already binds and sets BlockId. A null block is cleared by the setter
        /// and then throws when block.Id is read.
        /// </summary>
        public LcBlockRef(LcBlock block) : this()
        {
            this.Block = block;
            this.BlockId = block.Id;

        }

        /// <summary>
        /// Needs a non-null Document, because the new object is created through it before Copy
        /// fills it.
        /// </summary>
        public override LcElement Clone()
        {
            var blockRef = Document.CreateObject<LcBlockRef>();
            blockRef.Copy(this);
            return blockRef;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var blockRef = (LcBlockRef)src;
            this.BlockId = blockRef.BlockId;
            // The state is cloned so that later parameter edits on the copy leave the source
            // unchanged. Because DefinitionBlockId is carried over, the rebind below keeps the
            // source's values instead of resetting them.
            DynamicInstanceState = blockRef.DynamicInstanceState?.Clone();
            foreach (var item in blockRef.AttributeCollection)
            {
                this.AttributeCollection.Add(item.Clone() as LcAttributeRef);
            }
            // Rebinding rebuilds Name, ParamSet and Container from the document's block. Without a
            // Document the fields are copied but Container stays unresolved.
            if (Document != null)
                BindFromDocumentBlock();
        }

        public override Box2 GetBoundingBox()
        {
            // Starts from the base box and adds each attribute's box, so an attribute placed
            // outside the block geometry still enlarges the result.
            var box = base.GetBoundingBox();
            foreach (var attr in AttributeCollection)
            {
                box.Union(attr.BoundingBox);
            }

            return box;
        }

        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            // Each transform applies to the reference first and then to every attribute.
            // Attributes are separate elements kept outside Container, so without the loop they
            // would stay in place while the block moved.
            base.Scale(basePoint, scaleFactor);
            AttributeCollection.ForEach((t) =>
            {
                t.Scale(basePoint, scaleFactor);
                return;
            });
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            base.Scale(scaleFactor, matrix3);
            AttributeCollection.ForEach((t) =>
            {
                t.Scale(scaleFactor, matrix3);
                return;
            });
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            base.Rotate(basePoint, rotateAngle);
            AttributeCollection.ForEach((t) =>
            {
                t.Rotate(basePoint, rotateAngle);
                return;
            });
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            base.Mirror(axisStart, axisEnd);
            AttributeCollection.ForEach((t) =>
            {
                t.Mirror(axisStart, axisEnd);
                return;
            });
        }

        public override void Move(Vector2 startPoint, Vector2 endPoint)
        {
            base.Move(startPoint, endPoint);
            AttributeCollection.ForEach((t) =>
            {
                t.Move(startPoint, endPoint);
                return;
            });
        }

        public override void Translate(double dx, double dy)
        {
            base.Translate(dx, dy);
            AttributeCollection.ForEach((t) =>
            {
                t.Translate(dx, dy);
            });
        }

        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            // Left-multiplying applies the new transform after the existing placement. For
            // example, a rotation matrix applied to a block already translated by (10,0) turns
            // that placed block about the origin. Attributes receive the same matrix, and
            // returning this lets callers chain the call.
            Matrix = matrix * Matrix;
            foreach (var attr in AttributeCollection)
            {
                attr.ApplyMatrix(matrix);
            }

            return this;
        }


        public override List<LcElement> ExplodeLcElement()
        {
            var result = new List<LcElement>();

            // An unresolved or empty container explodes to an empty list rather than failing.
            if (Container?.Elements == null)
                return result;

            foreach (var item in Container.Elements)
            {
                // Each element is cloned and mapped from block-local coordinates into the
                // reference's placement. For a dynamic block that uses a presentation space, the
                // clones reflect the current parameter values. Attribute references are not part
                // of the result.
                result.Add(item.Clone().ApplyMatrix(Matrix));
            }

            return result;
        }


        /// <summary>
        /// 块索引（官方字典：块引用 BlockId 对应一条块表记录）
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // ToDictionary_若Block为null，返回null   
            if (Block == null)
                return null;
            // The base properties are written first. BlockId is taken from the resolved Block, and
            // the attribute list is written only when it is non-empty.
            dict = base.ToDictionary(dict);
            dict.Add(nameof(BlockId), Block.Id);
            if (AttributeCollection.Count > 0)
                dict.Add(nameof(AttributeCollection), AttributeCollection);

            if (DynamicInstanceState != null)
            {
                // The dynamic state is stored as a single JSON string so the property bag can
                // carry it as an ordinary string value.
                string js = JsonSerializer.Serialize(DynamicInstanceState, LcDynamicSerialization.JsonOptions);
                dict.Add(DynamicInstanceStateJsonKey, js);
            }

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            BlockId = props.GetLong(nameof(BlockId));
            // Existing state is replaced only when the key is present and its value is non-empty.
            // An absent key leaves any current state in place.
            if (props.ContainsKey(DynamicInstanceStateJsonKey))
            {
                string js = props.GetString(DynamicInstanceStateJsonKey);
                if (!string.IsNullOrEmpty(js))
                    DynamicInstanceState = JsonSerializer.Deserialize<LcDynamicBlockInstanceState>(js, LcDynamicSerialization.JsonOptions);
            }

            if (props.ContainsKey(nameof(AttributeCollection)))
                AttributeCollection = props.GetElements<LcList<LcAttributeRef>, LcAttributeRef>(nameof(AttributeCollection), Document);
            // The rebind keeps the restored state when its DefinitionBlockId matches the resolved
            // block; otherwise it recreates the initial state.
            if (Document != null)
                BindFromDocumentBlock();
        }

        #region 复制、粘贴、移动到块时参照块的复制
        /// <summary>
        /// Runs before pasted content is parsed into the target. When the target has no block with
        /// this name, the component definitions used by the source block's component instances are
        /// cloned into the target. Blocks are matched by name because ids differ between documents.
        /// </summary>
        public override void OnParseBefore(LcDocument sourceDoc, LcDocument targetDoc)
        {
            base.OnParseBefore(sourceDoc, targetDoc);
            //如果目标文件不存在该块名，就把原块中的构件定义复制到目标文件
            if (!targetDoc.Blocks.Any(b => b.Name == this.Name))
            {
                var oldBlock = sourceDoc.Blocks.FirstOrDefault(b => b.Name == this.Name);
                if (oldBlock != null)
                {
                    foreach (var t in oldBlock.Elements)
                    {
                        // Both component types are read through IComponentInstance to reach their
                        // definition.
                        if (t is LcComponentInstance || t is DirectComponent)
                        {
                            var old = (t as IComponentInstance).Definition;
                            if (old != null)
                            {
                                LcComponentDefinition def = old.Clone();
                                if (def != null)
                                {
                                    if (!targetDoc.UsedComponentDefinitions.Contains(def))
                                    {
                                        targetDoc.UsedComponentDefinitions.Add(def);
                                    }
                                }
                            }
                        }

                    }
                }
            }
        }
        /// <summary>
        /// When the target lacks this block name, the source block is round-tripped through its
        /// dictionary into a new block owned by the target document. Each of its elements then runs
        /// OnParseAfter, so nested references import their own blocks too. Otherwise the target's
        /// same-named block is reused.
        /// </summary>
        public override void OnParseAfter(LcDocument sourceDoc, LcDocument targetDoc, string raplaceOrNot = "")
        {
            base.OnParseAfter(sourceDoc, targetDoc, "");
            //移动到块中或复制到块中时创建块定义到新文件中
            if (!targetDoc.Blocks.Any(b => b.Name == this.Name))
            {
                var oldBlock = sourceDoc.Blocks.FirstOrDefault(b => b.Name == this.Name);
                if (oldBlock != null)
                {
                    var blockDict = oldBlock.ToDictionary();
                    LcBlock block = new LcBlock
                    {
                        Document = targetDoc
                    };
                    block.FromDictionary(blockDict);
                    block.Initilize(targetDoc);
                    targetDoc.Blocks.Add(block);
                    foreach (var element in block.Elements)
                    {
                        element.OnParseAfter(sourceDoc, targetDoc, "");
                    }
                    // Bounds are recomputed after the elements have been parsed into the target,
                    // and the block is marked as added.
                    block.ResetBoundingBox();

                    block.DirtyType = DirtyType.Add;

                    // DefinitionBlockId is moved to the new id before the Block setter runs. The
                    // setter's id check then keeps the pasted parameter values instead of
                    // resetting them to the initial state.
                    if (DynamicInstanceState != null)
                        DynamicInstanceState.DefinitionBlockId = block.Id;
                    this.Block = block;
                    this.BlockId = block.Id;
                }
            }
            else
            {
                // This name is known to exist because of the Any check above.
                var block = targetDoc.Blocks.FirstOrDefault(b => b.Name == this.Name);
                if (DynamicInstanceState != null)
                    DynamicInstanceState.DefinitionBlockId = block.Id;
                this.Block=block;
                this.BlockId=block.Id;
                
            }
        }

        public override Dictionary<string, Dictionary<string, PropertyObject>> GetCopyRelatedObject(Dictionary<string, Dictionary<string, PropertyObject>> relatedObjDict = null)
        {
            relatedObjDict = base.GetCopyRelatedObject(relatedObjDict);
            // Resolves by name first and falls back to the id-bound Block. The definition is
            // serialized under "Block" so SetCopyRelatedObject can recreate it.
            var block = Document.Blocks.FirstOrDefault(b => b.Name == this.Name) ?? Block;
            relatedObjDict.Add("Block", block.ToDictionary());
            return relatedObjDict;
        }
        
        public override void SetCopyRelatedObject(Dictionary<string, Dictionary<string, PropertyObject>> relatedObjDict)
        {
            base.SetCopyRelatedObject(relatedObjDict);
            // Mirrors OnParseAfter for the current Document: it either builds the block from the
            // serialized "Block" entry or reuses a block of the same name. In both cases
            // DefinitionBlockId is retargeted first so parameter values survive.
            if (!Document.Blocks.Any(b => b.Name == this.Name))
            {
                if (relatedObjDict.TryGetValue("Block", out var blockdic))
                {
                    var block = new LcBlock();
                    block.FromDictionary(blockdic);
                    block.Initilize(Document);
                    Document.Blocks.Add(block);
                    if (DynamicInstanceState != null)
                        DynamicInstanceState.DefinitionBlockId = block.Id;
                    this.Block = block;
                    this.BlockId = block.Id;
                }
            }
            else
            {
                var block = Document.Blocks.FirstOrDefault(b => b.Name == this.Name);
                if (DynamicInstanceState != null)
                    DynamicInstanceState.DefinitionBlockId = block.Id;
                this.Block=block;
                this.BlockId=block.Id;

            }
        }

        #endregion

        #region 动态块
        /// <summary>
        /// 动态块参数值(仅对 <see cref="LcBlock.DynamicDefinition"/> 有效)
        /// </summary>
        public LcDynamicBlockInstanceState DynamicInstanceState { get; set; }

        /// <summary>
        /// True only when the resolved definition is dynamic and instance state exists.
        /// </summary>
        public bool IsDynamicBlock => Block?.DynamicDefinition != null && DynamicInstanceState != null;
        /// <summary>内部：获取或创建动态块演示图元所用的空间。</summary>
        internal ElementSpace GetOrCreateDynamicPresentationSpace()
        {
            // The space is created lazily on first use.
            if (_dynamicPresentationSpace == null)
            {
                _dynamicPresentationSpace = new ElementSpace { Document = Document };
                return _dynamicPresentationSpace;
            }

            // The space follows the reference's current Document, so presentation elements built
            // after a document change belong to that document.
            if (!ReferenceEquals(_dynamicPresentationSpace.Document, Document))
                _dynamicPresentationSpace.Document = Document;
            return _dynamicPresentationSpace;
        }
        /// <summary>实例化下评估演示图元的容器</summary>
        public void RefreshDynamicContainer(LcBlock block)
        {
            // Three outcomes are possible. A dynamic definition that needs a clone evaluates into
            // the private space. A dynamic definition without one shares the definition and only
            // records its Version. Anything else drops the dynamic state and shares the block, and
            // a null block leaves Container untouched.
            if (block?.DynamicDefinition != null && DynamicInstanceState != null)
            {
                if (DynamicBlockEvaluator.DefinitionNeedsPresentationClone(block.DynamicDefinition))
                {
                    GetOrCreateDynamicPresentationSpace();
                    Container = _dynamicPresentationSpace;
                    // Evaluate receives this reference only after Container already points at the
                    // private space.
                    DynamicBlockEvaluator.Evaluate(this);
                }
                else
                {
                    _dynamicPresentationSpace = null;
                    Container = block;
                    // Recording the block Version marks the state as current for this definition
                    // revision.
                    DynamicInstanceState.LastEvaluatedBlockVersion = block.Version;
                    ResetBoundingBox();
                    this.DirtyType = DirtyType.Change;
                }
            }
            else
            {
                _dynamicPresentationSpace = null;
                DynamicInstanceState = null;
                if (block != null)
                    Container = block;
            }
        }

        /// <summary>按当前 <see cref="Block"/> 重建容器/几何（绑定、序列化恢复、块定义变更后调用）。</summary>
        public void BindFromDocumentBlock()
        {
            // Follows the same steps as the Block setter but reads through the existing BlockId.
            // It therefore rebinds after an id has been restored by deserialization, copy or
            // paste. A missing block clears only Container.
            var blk = Block;
            if (blk == null)
            {
                Container = null;
                return;
            }

            Name = blk.Name;
            if (blk.DynamicDefinition != null)
            {
                if (DynamicInstanceState == null || DynamicInstanceState.DefinitionBlockId != blk.Id)
                    DynamicInstanceState = LcDynamicBlockInstanceState.CreateInitial(blk);
            }
            else
                DynamicInstanceState = null;
            blk.ApplyDynamicParametersToParamSetDefinition();
            ParamSet = blk.ParamSetDef != null ? new LcParameterSet(blk.ParamSetDef) : null;
            RefreshDynamicContainer(blk);
        }

        /// <summary>块编辑器：修改动态参数并重算演示图。</summary>
        public void SetDynamicParameterAndEvaluate(string parameterId, double value)
        {
            // Returns silently when the reference is not dynamic, so callers need no check of
            // their own.
            if (DynamicInstanceState == null || Block?.DynamicDefinition == null)
                return;
            DynamicInstanceState.GetParameterValue(parameterId, Block.DynamicDefinition);
            // The indexer adds or overwrites the value, so an id unknown to the state is still
            // stored.
            DynamicInstanceState.ParameterValues[parameterId] = value;
            // ParamSet is mirrored only for ids its definition contains, keeping the property
            // panel in step with the instance state.
            if (ParamSet != null && ParamSet.Definition.Contains(parameterId))
                ParamSet.SetValue(parameterId, value);
            if (DynamicBlockEvaluator.DefinitionNeedsPresentationClone(Block.DynamicDefinition))
                DynamicBlockEvaluator.Evaluate(this);
            else
            {
                ResetBoundingBox();
                this.DirtyType = DirtyType.Change;
            }
        }

        /// <summary>字符串动态参数（可见性）写入 <see cref="DynamicInstanceState.StringParameterValues"/> 并在需要时重算演示图。</summary>
        public void SetDynamicParameterStringAndEvaluate(string parameterId, string value)
        {
            if (DynamicInstanceState == null || Block?.DynamicDefinition == null)
                return;
            // Created lazily with ordinal comparison, so parameter ids match case-sensitively.
            DynamicInstanceState.StringParameterValues ??= new Dictionary<string, string>(StringComparer.Ordinal);
            DynamicInstanceState.GetStringParameterValue(parameterId, Block.DynamicDefinition);
            // Null is stored as an empty string in both the state and ParamSet.
            DynamicInstanceState.StringParameterValues[parameterId] = value ?? "";
            if (ParamSet != null && ParamSet.Definition.Contains(parameterId))
                ParamSet.SetValue(parameterId, value ?? "");
            if (DynamicBlockEvaluator.DefinitionNeedsPresentationClone(Block.DynamicDefinition))
                DynamicBlockEvaluator.Evaluate(this);
            else
            {
                ResetBoundingBox();
                this.DirtyType = DirtyType.Change;
            }
        }

        /// <summary>将 <see cref="ParamSet"/> 中的编辑值写入 <see cref="DynamicInstanceState"/>，再按需克隆演示图并重算。</summary>
        public void SyncDynamicParamsFromParamSetAndEvaluate()
        {
            // Copies values in the opposite direction, from ParamSet into the instance state.
            // Parameters with an empty id, or ids absent from ParamSet, are skipped.
            if (DynamicInstanceState == null || Block?.DynamicDefinition == null || ParamSet == null)
                return;
            DynamicInstanceState.StringParameterValues ??= new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var def in Block.DynamicDefinition.Parameters)
            {
                if (string.IsNullOrEmpty(def.Id) || !ParamSet.Definition.Contains(def.Id))
                    continue;
                object raw = ParamSet[def.Id];
                switch (def.Kind)
                {
                    case LcDynamicParameterKind.Visibility:
                        // Visibility values are kept as text, and a null value becomes "".
                        DynamicInstanceState.StringParameterValues[def.Id] = raw as string ?? raw?.ToString() ?? "";
                        break;
                    case LcDynamicParameterKind.Flip:
                        // Flip becomes 1.0 or 0.0. A bool true gives 1.0, and the string "False"
                        // parses to 0.0. Any other unparsable value leaves the previous entry
                        // unchanged.
                        if (raw is bool bf)
                            DynamicInstanceState.ParameterValues[def.Id] = bf ? 1.0 : 0.0;
                        else if (raw != null && bool.TryParse(raw.ToString(), out var pb))
                            DynamicInstanceState.ParameterValues[def.Id] = pb ? 1.0 : 0.0;
                        break;
                    default:
                        // Parsing uses the current culture, so "2.5" yields 2.5 under an
                        // invariant-style culture. A null or unparsable value keeps the previous
                        // value.
                        if (raw != null && double.TryParse(raw.ToString(), out var d))
                            DynamicInstanceState.ParameterValues[def.Id] = d;
                        break;
                }
            }

            // Re-evaluates only when the definition needs a presentation clone. Otherwise the
            // shared definition already draws the block, so only the bounds and dirty state are
            // updated.
            if (DynamicBlockEvaluator.DefinitionNeedsPresentationClone(Block.DynamicDefinition))
                DynamicBlockEvaluator.Evaluate(this);
            else
            {
                ResetBoundingBox();
                this.DirtyType = DirtyType.Change;
            }
        }
        #endregion
    }
}
