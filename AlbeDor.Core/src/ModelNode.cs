/*
 * Wraps one document element as a renderable scene node. It casts DocObj to component or
 * 3D-element views, reads and writes flags on Status, and pushes visibility and highlight state
 * onto the Object3D items in RenderObj. Several values are computed on first access and kept in
 * fields: building context, level, document level, path, snap objects and hash. Raycasting tests
 * snap objects before meshes and wraps each mesh hit with this node. Bounding boxes are built by
 * walking RenderObj with accumulated local matrices, and level context parameters are written into
 * one reused parameter set on each request.
 */
using AlbeDor.Core.Component;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using ThreeJs4Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace AlbeDor.Core
{
    public class ModelNode : ModelObject
    {
        private ModelOptions _modelOptions;
        public ModelOptions ModelOptions
        {
            get => _modelOptions;
            set
            {
                if (_modelOptions != value)
                {
                    _modelOptions = value;
                }
                // LOD is copied even when the same options object is assigned again, so a null
                // value fails here.
                LOD = value.LOD;
            }
        }
        private BuildingContext buildingContext;
        /// <summary>
        /// 为BuildingContext的数据建立缓存
        /// </summary>
        public BuildingContext BuildingContext
        {
            get
            {
                // If GetBuildingContext returns null, nothing is cached and the lookup runs again
                // on the next access.
                if (buildingContext == null)
                    buildingContext = GetBuildingContext();
                return buildingContext;
            }
        }
        private ModelLevel level;
        public ModelLevel Level
        {
            get
            {
                if (level == null)
                    level = GetLevel();
                return level;
            }
        }
        private LcLevel docLevel;
        public LcLevel DocLevel
        {
            get
            {
                // Picks the first level whose Document is the same as this node's document; a null
                // Level or Levels list leaves it null, and a null result is looked up again next
                // time.
                if (docLevel == null)
                    docLevel = Level?.Levels?.FirstOrDefault(l => l.Document == DocObj.Document);
                return docLevel;
            }
        }

        public ModelLOD LOD
        {
            get => _lod;
            set
            {
                if (_lod != value)
                {
                    _lod = value;
                    // Only a real LOD change touches DirtyType: None becomes Change, and an
                    // existing Change is set to None and back to Change instead of being left as
                    // it is, while other dirty states are kept.
                    if (this.DirtyType == DirtyType.None) this.DirtyType = DirtyType.Change;
                    else if (this.DirtyType == DirtyType.Change) { this.DirtyType = DirtyType.None; this.DirtyType = DirtyType.Change; }
                }
            }
        }
        private ModelLOD _lod = ModelLOD.Middle;

        /// <summary>
        /// Both views read the same DocObj; each cast yields null when the element lacks that
        /// interface, and assigning a value that is not an LcElement stores null in DocObj.
        /// </summary>
        public IComponentInstance Component
        {
            get => DocObj as IComponentInstance;
            private set => DocObj = value as LcElement;
        }

        public IElement3d Element3d
        {
            get => DocObj as IElement3d;
            set => DocObj = value as LcElement;
        }

        public override IEnumerable<ModelObject> Children
        {
            // 注意:模型节点没有子节点
            get { return null; }
        }

        // 视图包围盒
        public override Box3 ComputeBoundingBox(Box3 target = null)
        {
            // Adds the geometry box of obj, moved by m, to target, then recurses into the children
            // with m times each child's local matrix. Every box therefore ends up in the space of
            // the top-level object's parent. Boxes are computed lazily and cloned, so the cached
            // geometry box itself is not moved.
            void traverse(Object3D obj, Matrix4 m)
            {
                BufferGeometry geo = null;
                if (obj is IGeometry igeo) geo = igeo.getGeometry();
                if (geo is not null)
                {
                    if (geo.boundingBox == null) geo.computeBoundingBox();
                    Box3 box = geo.boundingBox.Clone();
                    if (m is not null) box.ApplyMatrix4(m);
                    target.Union(box);
                }
                for (int i = 0; i < obj.children.Length; i++)
                {
                    var child = obj.children[i];
                    // m2 is a fresh matrix for each child, so recursion cannot overwrite the
                    // parent matrix that later siblings still need.
                    Matrix4 m2 = new Matrix4().MultiplyMatrices(m, child.matrix);
                    traverse(child, m2);
                }
            }
            // A passed box is reused and emptied first, so its old extent is lost; when RenderObj
            // is not a sequence of Object3D the result stays empty.
            target = target ?? new Box3(null, null);
            target.MakeEmpty();
            // 把所有渲染对象的包围盒合并
            if (RenderObj is IEnumerable<Object3D> objs) foreach (var obj in objs)
                {
                    traverse(obj, obj.matrix);
                }
            return target;
        }

        public override void Raycast(Raycaster raycaster, ListEx<ModelIntersection> intersects = null)
        {
            // 先与吸附对象求交
            if (this.SnapObjects is not null) foreach (var child in this.SnapObjects)
                {
                    // Each snap object gets this node as its Model before testing, so its hits can
                    // refer back to this node.
                    child.Model = this;
                    child.Raycast(raycaster, intersects);
                }
            // 与模型Mesh求交，获取精细的模型交点
            if (RenderObj is IEnumerable<Object3D> objs)
            {
                // Arrays are passed on as they are; other sequences are copied to an array for
                // intersectObjects.
                var objArray = objs as Object3D[] ?? objs.ToArray();
                // The per-thread list is reused between calls and cleared here, so its contents
                // only hold until the next raycast on the same thread. Because recursive is true,
                // child objects of the render objects are tested too.
                var list = ThreeThreadContext.GetCurrThreadContext().RayIntersectionList;
                list.Clear();
                raycaster.intersectObjects(objArray, true, list);
                for (int i = 0; i < list.Length; i++)
                {
                    var inter = list[i];
                    // Each raw hit is wrapped with this node so callers can tell which node was
                    // hit; nothing is pushed when intersects is null.
                    ModelIntersection modelInter = new ModelIntersection(inter, this);
                    // 批量推送交点
                    intersects?.Push([modelInter]);
                }
            }
        }

        public const uint SELECT_Model_COLOR = 0x409CFF;
        public uint HighlightColor
        {
            get => _highlightColor;
            set
            {
                // Flags a pending status change only when the color really changes, so setting the
                // same color does nothing.
                if (_highlightColor != value)
                {
                    _highlightColor = value;
                    _statusChanged = true; // 设置状态为改变
                }
            }
        }
        private uint _highlightColor = 0xFFFFFF;

        public string ModelPath
        {
            get
            {
                // A null or empty cached path triggers GetNodePath; once set, the path is not
                // rebuilt here even if the parent chain changes.
                if (string.IsNullOrEmpty(modelPath))
                {
                    modelPath = GetNodePath();
                }
                return modelPath;
            }
        }
        private string modelPath;

        public string GetNodePath()
        {
            // Appends this element's Id to the parent prefix and strips all spaces; for entries a
            // and b gathered in that order and Id 42, the result is "b,a,42".
            return (GetNodePathWithoutThisID() + DocObj.Id.ToString()).Replace(" ", "");
        }
        public string GetNodePathWithoutThisID()
        {
            var list = new List<string>();
            GetParent(list, DocObj.Document);
            var res = "";
            // Entries are joined in reverse of the order GetParent added them, each followed by a
            // comma, so a non-empty prefix always ends with a comma.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                res += list[i];
                res += ",";
            }
            return res.Replace(" ", "");
        }


        // 节点吸附点,部分复杂的图元无需加入本字段
        public IEnumerable<SnapObject> SnapObjects
        {
            get
            {
                if (_snapObjects == null)
                {
                    // The static handler may be unset or return null; then nothing is cached and
                    // the handler is asked again on the next read, while ResetSnapObjects clears a
                    // cached result.
                    _snapObjects = SnapObject.GetModelSnapObjectsHandler?.Invoke(this);
                }
                return _snapObjects;
            }
        }
        private IEnumerable<SnapObject> _snapObjects;

        public void HighLight(Color highlightColor = null)
        {
            IsHighlight = true;
            // Without a color, white is used; the HighlightColor setter only marks a status change
            // when the color differs.
            if (highlightColor != null) { HighlightColor = highlightColor.GetHexARGB(); }
            else { HighlightColor = 0xffffff; }
            Status |= NodeStatus.Highlight;
        }
        public bool IsHighlight
        {
            get => Status.HasFlag(NodeStatus.Highlight);
            set
            {
                if (value) Status |= NodeStatus.Highlight;
                else Status &= ~NodeStatus.Highlight;
            }
        }
        public void ResetSnapObjects()
        {
            _snapObjects = null;
        }
        public ModelGroup GetTopGroup()
        {
            ModelObject pre = this;
            var parent = pre.Parent;
            // Climbs while the parent's DocObj is an LcElement and returns the last node whose
            // parent is not, cast to ModelGroup. The result is null when that node is not a
            // ModelGroup, and every parent on the way must be non-null.
            while (parent.DocObj is LcElement)
            {
                pre = parent;
                parent = pre.Parent;
            }
            return pre as ModelGroup;
        }
        /// <summary>
        /// 构建上下文参数
        /// </summary>
        public ParameterSetDefinition GetContextParams()
        {
            //参数设置
            void SetParam(string name, string displayName, StorageType dataType, object val)
            {
                // The same ParameterSetDefinition is kept across calls, so each name is added once
                // and later calls overwrite display name, type and value in place; callers holding
                // the returned set see these updates.
                if (!ctxParams.Contains(name))
                    ctxParams.Add(new ParameterDefinition { Name = name });
                ParameterDefinition paramDef = ctxParams[name];
                paramDef.DisplayName = displayName;
                paramDef.DataType = dataType;
                paramDef.Value = val;
            }

            if (ctxParams == null) ctxParams = new ParameterSetDefinition();

            //标高上下文
            LevelData lhData = GetLevelData();
            SetParam("LevelHeight", "楼层高度", StorageType.Double, lhData.Height);
            SetParam("LevelElevation", "楼层标高", StorageType.Double, lhData.Elevation);

            return ctxParams;
        }
        public LevelData GetLevelData()
        {
            if (BuildingContext != null)
                return BuildingContext.GetLevelData(this);
            // Without a building context, a default level at elevation 0 with height 3000 is
            // returned.
            return new LevelData { Name = "", Elevation = 0, Height = 3000 };
        }

        private ParameterSetDefinition ctxParams;

        public override void UpdateRenderStatus()
        {
            // 按alpha混合两种颜色，返回混合后的颜色值
            uint mixColor(uint? c1, uint c2, float alpha)
            {
                // Alpha weights c1, and each channel is c1*alpha + c2*(1-alpha) truncated. For
                // 0x409CFF and 0xFFFFFF at 0.8: red 64*0.8+255*0.2=102.2 gives 0x66, green 175.8
                // gives 0xAF and blue 255 gives 0xFF, so the result is 0x66AFFF. A null c1 returns
                // c2 unchanged.
                if (c1 is null) return c2;

                var cp = c1 >> 16 & 0xFF; uint cx = c2 >> 16 & 0xFF;
                var cs = c1 >> 8 & 0xFF; uint cy = c2 >> 8 & 0xFF;
                var cd = c1 & 0xFF; uint cz = c2 & 0xFF;

                uint dx = (uint)(cp * alpha + cx * (1 - alpha));
                uint dy = (uint)(cs * alpha + cy * (1 - alpha));
                uint dz = (uint)(cd * alpha + cz * (1 - alpha));

                return (dx << 16) + (dy << 8) + (dz);
            }

            // 修改颜色和透明度
            if (!(RenderObj is IEnumerable<Object3D> objs)) return;
            // Hidden nodes only switch visibility off and keep their previous highlight and gray
            // flags on the render objects.
            if (!Visible) // 不可见
            {
                // 渲染对象都设置为不可见
                foreach (var obj in objs)
                {
                    obj.visible = false;
                }
                return;
            }
            var highLight = false; uint? highLightColor = null;
            // Selection alone gives 0x409CFF, highlight alone gives HighlightColor, and both give
            // their mix; with neither, IsHighLight is false and uint.MaxValue is written as the
            // color.
            if (IsHighlight || IsSelected)
            {
                highLight = true;
                if (IsSelected)
                {
                    highLightColor = SELECT_Model_COLOR;
                }
                if (IsHighlight)
                {
                    highLightColor = mixColor(highLightColor, HighlightColor, 0.8f);
                }
            }
            if (RenderObj is not null) // 渲染对象
                foreach (var obj in RenderObj as IEnumerable<Object3D>)
                {
                    obj.visible = true;
                    obj.IsHighLight = highLight;
                    obj.HighLightColor = highLightColor ?? uint.MaxValue;
                    obj.IsGrayShow = IsGrayShow;
                }
        }

        public Matrix4 GetMatrix4WithoutZ()
        {
            var arr = this.WorldMatrix.Elements;
            // In the 16-element column-major layout of three.js matrices, index 14 is the Z
            // translation, so the result keeps X and Y placement and rotation but drops the
            // vertical offset.
            arr[arr.Length - 2] = 0;
            return new Matrix4 { Elements = arr };
        }
        public string GetCategoryName()
        {
            var ins = DocObj as IComponentInstance;
            var com = ins?.Definition;
            // Null when DocObj is not a component instance or its Definition is null.
            return com?.CategoryName;
        }
        public int HashCode
        {
            get
            {
                // Both 0 and -1 mean not computed, so a hash that happens to be 0 or -1 is
                // recomputed on every read; assigning -1 forces a recomputation.
                if (hashCode == -1 || hashCode == 0)
                    hashCode = GetHashCode();
                return hashCode;
            }
            set => hashCode = value;
        }

        private int GetHashCode()
        {
            // For each Mesh, the world matrix, the vertex positions and the component's solid and
            // 2D material names are concatenated, so the name bytes repeat once per mesh; a node
            // with no meshes hashes the empty string.
            List<byte> bytes = new List<byte>();
            if (RenderObj is IEnumerable<Object3D> objs)
            {
                foreach (var obj in objs.OfType<Mesh>())
                {
                    bytes.AddRange(MemoryMarshal.AsBytes(obj.matrixWorld.Elements.AsSpan()).ToArray());
                    bytes.AddRange(MemoryMarshal.AsBytes(obj.geometry.attributes.position.array.AsSpan()).ToArray());
                    bytes.AddRange(GetComMat2dHashByte());
                }
            }
            // The bytes are decoded as ASCII, where bytes above 127 become '?', and the hash of
            // that string is used; string hashes in .NET Core differ between processes, so the
            // value is only comparable within one run.
            return Encoding.ASCII.GetString(bytes.ToArray()).GetHashCode();
        }
        private List<byte> GetComMat2dHashByte()
        {
            // Requires DocObj to be an IComponentInstance, since Component is used without a null
            // check; a solid with no 2D material contributes only its name.
            var names = this.Component.GetSolidNames();
            List<byte> bytes = new List<byte>();
            foreach (var name in names)
            {
                bytes.AddRange(MemoryMarshal.AsBytes<char>(name.AsSpan()).ToArray());
                MaterialInfo2d matinfo = this.Component.GetSolidMaterial2d(name);
                if (matinfo != null)
                {
                    bytes.AddRange(MemoryMarshal.AsBytes<char>(matinfo.MaterialName.AsSpan()).ToArray());
                }
            }
            return bytes;
        }
        private int hashCode = -1;
    }
}
