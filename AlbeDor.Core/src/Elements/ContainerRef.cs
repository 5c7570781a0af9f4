/*
 * Holds a placed reference to an ElementSpace container, positioned by a Transform3d, together
 * with a block-specific subclass. The transform is stored behind the property-id mechanism: the
 * setter routes PN_Transform through SetProps. SetProp then notifies listeners, clears the cached
 * snap points and informs bound 3D dimensions. Snap points are computed lazily from the
 * container's 3D elements under the transform and cached until ResetCache. LcBlockRef3 adds the
 * block name and a parameter set, writes the block as its Id and resolves it from Document.Blocks
 * on load.
 */
using AlbeDor.MathLib;

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 包装图块的通用引用对象
    /// </summary>
    public abstract class LcContianerRef3 : LcElement, IElementContainerRef, IElement3d
    {
        /// <summary>
        /// Property id that SetProp and GetProp use to dispatch the Transform3d value.
        /// </summary>
        public const int PN_Transform = 10100;

        Transform3d _transform3d;
        public Transform3d Transform3d
        {
            get
            {
                return _transform3d;
            }
            set
            {
                SetProps((PN_Transform, value));
            }
        }

        #region Rt3D相关接口

        /// <summary>
        /// Handles only PN_Transform and returns true for it; other ids fall through to the base.
        /// The cache is reset before bound dimensions are told, so they see cleared snap points and
        /// an updated transform. A value that is not a Transform3d is stored as null.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (propId == PN_Transform)
            {
                Transform3d oldVal = _transform3d;
                OnPropertyChangedBefore("Transform3d", oldVal, propVal);
                _transform3d = propVal as Transform3d;

                //重置图块的矩阵样式等缓存数据
                ResetCache();

                BingDimmensions3?.ForEach(d => d.OnReferenceEleChange(this));

                OnPropertyChangedAfter("Transform3d", oldVal, propVal);
                return true;
            }
            return base.SetProp(propId, propVal);
        }

        protected override object GetProp(int propId)
        {
            if (propId == PN_Transform) return _transform3d;
            return base.GetProp(propId);
        }

        #endregion

        public ElementSpace Container { get; protected set; }
        object _action = null;
        /// <summary>
        /// Looked up lazily in LcDocument.Element3dActions by element Type and cached once found;
        /// while no entry exists, the lookup repeats on each read.
        /// </summary>
        public object Rt3DAction
        {
            get
            {
                if (_action == null)
                {
                    LcDocument.Element3dActions.TryGetValue(Type,out _action);
                }
                return _action;
            }
        }

        ListEx<Vector3> _snapPoints = new ListEx<Vector3>();
        /// <summary>
        /// 图块引用捕捉点
        /// 应用矩阵获得转换后的捕捉点坐标
        /// </summary>
        public ListEx<Vector3> Snap3dPoints
        {
            get
            {
                // Built on first read from every IElement3d in the container. Each point is cloned
                // so the source elements' points stay untouched, then mapped through the
                // transform's Matrix. The list stays cached until ResetCache clears it; a
                // container with no snap points is rescanned on every read.
                if (_snapPoints.Count == 0)
                {
                    foreach (var ele in Container.Elements)
                    {
                        if (ele is IElement3d ele3d)
                        {
                            ele3d.Snap3dPoints?.ForEach(p => 
                            {
                                Vector3 pt = p.Clone().ApplyMatrix4(Transform3d?.Matrix);
                                _snapPoints.Add(pt);
                            });
                        }
                    }
                }
                return _snapPoints;
            }
        }

        public LcContianerRef3() : base() { }

        public LcContianerRef3(ElementSpace eleSpace)
        {
            Container = eleSpace;
        }

        /// <summary>
        /// Called from SetProp after a new transform is stored: it empties the snap cache so the
        /// points are rebuilt with the new matrix, and calls Update on the transform.
        /// </summary>
        public void ResetCache()
        {
            _snapPoints.Clear();
            _transform3d?.Update();
        }

        /// <summary>
        /// Creates the runtime type through Activator, which needs a public parameterless
        /// constructor on the subclass, then fills it through Copy.
        /// </summary>
        public override LcElement Clone()
        {
            LcContianerRef3 ele = System.Activator.CreateInstance(this.GetType()) as LcElement as LcContianerRef3;
            ele.Copy(this);
            return ele;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            LcContianerRef3 containerRef = src as LcContianerRef3;

            // Three cases: a null source transform clears this one, a missing local transform is
            // replaced by a clone, and otherwise the values are copied in place. The in-place
            // branch bypasses the setter, so SetProp's notifications and ResetCache do not run for
            // it.
            if (containerRef.Transform3d == null) Transform3d = null;
            else if (Transform3d == null) Transform3d = containerRef.Transform3d.Clone();
            else Transform3d.Copy(containerRef.Transform3d);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            PropertyObjectExt.Add(dict, "Transform3d", Transform3d);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Goes through the setter, so loading raises the same notifications and cache reset as
            // an edit.
            Transform3d = PropertyObjectExt.GetTransform3(props, "Transform3d");
        }

        #region IElement3d接口实现

        public void OnModelCreateAfter(ModelObject node) { }

        public void OnNodeRenderAfter(ModelNode node) { }

        public void OnModelRemoveAfter(ModelObject node) { }

        public void OnModelChangeAfter(ModelObject node) { }

        public void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes)
        {
            this.DefaultOnModelBatchNotify(groupedNodes);
        }

        #endregion
    }

    /// <summary>
    /// 图块引用对象
    /// </summary>
    public class LcBlockRef3 : LcContianerRef3
    {
        public string Name { get; set; }

        /// <summary>
        /// Excluded from JSON serialization; ToDictionary writes only the block Id.
        /// </summary>
        [JsonIgnore]
        public LcBlock Block
        {
            get => Container as LcBlock;
            // Assigning a block also replaces ParamSet with a new set built from the block's
            // ParamSetDef, which discards earlier parameter values, and copies the block's Name.
            set
            {
                Container = value;
                if (value.ParamSetDef != null)
                {
                    ParamSet = new LcParameterSet(value.ParamSetDef);
                }
                else
                {
                    ParamSet = null;
                }
                Name =value.Name;
            }
        }

        public LcParameterSet ParamSet { get; set; }

        #region 构造函数

        public LcBlockRef3() : base()
        {
            Type = BuiltinElementType.BlockRef3;
        }

        /// <summary>
        /// Passes the block to the base constructor, which sets Container only; Name and ParamSet
        /// stay unset, unlike when Block is assigned.
        /// </summary>
        public LcBlockRef3(LcBlock blk) : base(blk)
        {
            Type = BuiltinElementType.BlockRef3;
        }

        #endregion

        #region 图元动态粘贴
        public override LcElement Clone()
        {
            // The clone references the same block object; Copy then brings over the transform,
            // Name and a cloned ParamSet.
            LcBlockRef3 blockRef = new LcBlockRef3(Block);
            blockRef.Copy(this);
            return blockRef;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            LcBlockRef3 blkRef = src as LcBlockRef3;
            Name = blkRef.Name;
            ParamSet = blkRef.ParamSet?.Clone();
        }

        #endregion

        #region 序列化
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            PropertyObjectExt.Add(dict, "Block", Block?.Id);
            if (ParamSet != null)
            {
                Dictionary<int, object> values = new Dictionary<int, object>();
                // Stores parameter values keyed by definition Id, with material values reduced to
                // their Uuid. Two definitions with the same Id would make Dictionary.Add throw.
                foreach (ParameterDefinition def in ParamSet.Definition)
                {
                    object val = ParamSet.Values.GetValue(def);
                    if (val != null && def.DataType == StorageType.Material)
                    {
                        val = (val as MaterialInfo).Uuid;
                    }
                    values.Add(def.Id, val);
                }
                PropertyObjectExt.Add(dict, "ParamSet", values);
            }
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Block must be restored before ParamSet because the set is built from
            // Block.ParamSetDef. The Block setter already creates a default set, which the
            // ParamSet branch replaces and fills by id.
            if (props.ContainsKey("Block") && props["Block"] != null)
            {
                long id = PropertyObjectExt.GetLong(props, "Block");
                Block = Document.Blocks[id];
            }
            if (props.ContainsKey("ParamSet"))
            {
                ParamSet = new LcParameterSet(Block.ParamSetDef);
                var dict = PropertyObjectExt.GetParameterDictionary(props, "ParamSet", Block.ParamSetDef);
                foreach (var item in dict)
                {
                    ParamSet.SetValueById(item.Key, item.Value);
                }
            }

        }
        #endregion

    }
}
