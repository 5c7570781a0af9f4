/*
 * Defines the abstract base for document elements. It holds their style, runtime state and
 * persistence. The style setters all go through SetProps into SetProp, which refuses edits on a
 * locked layer and raises before and after change events. The GetColorValue, GetTransparencyValue,
 * GetLineType and GetLayerValue methods turn the stored style strings into effective values:
 * "ByLayer" follows the layer, and "ByBlock" follows ParentBlock. While rendering, a per async
 * flow stack of container references, pushed by PushRenderContainerRef, sends layer lookups to an
 * external reference's source document. ToDictionary and FromDictionary persist elements and leave
 * out default values, and FromDictionary leaves association placeholders that ReadObjectRefs must
 * later swap for loaded objects.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AlbeDor.Core
{
    /// <summary>
    /// Registers type discriminators so that these four subclasses keep their concrete type when
    /// System.Text.Json serializes or deserializes them through an LcElement reference.
    /// </summary>
    [System.Text.Json.Serialization.JsonDerivedType(typeof(LcLine), "LcLine")]
    [System.Text.Json.Serialization.JsonDerivedType(typeof(LcCircle), "LcCircle")]
    [System.Text.Json.Serialization.JsonDerivedType(typeof(LcGroup), "LcGroup")]
    [System.Text.Json.Serialization.JsonDerivedType(typeof(LcBlockRef), "LcBlockRef")]
    public abstract class LcElement : LcObject, IBoundingBox, IRenderObject
    {
        #region 属性
        public bool Renderable { get; set; } = true;
        public List<LcDim> BingDimmensions = new List<LcDim>();
        /// <summary>
        /// Three-dimensional dimensions bound to this element, added through AddBindDimension3 with
        /// PushNoRepeat and removed with RemoveBindDimension3.
        /// </summary>
        public LcList<LcDimension3> BingDimmensions3 = new LcList<LcDimension3>();
        /// <summary>
        /// Points each bound dimension attaches to on this element, keyed by the dimension and
        /// filled by AddBingDimensionPs.
        /// </summary>
        public Dictionary<LcDim, List<Vector2>> BingDimensionPoints = new Dictionary<LcDim, List<Vector2>>();
        public Dictionary<LcElement, bool> TipDimensionPoints = new Dictionary<LcElement, bool>();

        /// <summary>
        /// Flags recording which of color, transparency and line type were resolved through ByBlock
        /// on the last call. Each resolver clears its own flag first and sets it again only if it
        /// reaches its ByBlock branch.
        /// </summary>
        public RenderByBlockEnum ByBlockState { get; protected set; }
        #region Properties Ids
        //常规
        public const int PN_Color = 10001;
        /// <summary>
        /// These ids continue on from PN_Color. GetProp and SetProp switch on them, but only after
        /// the base class has had its turn, so an id the base class handles never reaches these
        /// switches.
        /// </summary>
        public const int PN_Layer = 10002;
        public const int PN_LineType = 10003;
        public const int PN_LineTypeScale = 10004;
        public const int PN_PlotStyleName = 10005;
        public const int PN_LineWeight = 10006;
        public const int PN_Transparency = 10007;
        public const int PN_Visible = 10008;
        public const int PN_ModelingFilter = 10009;
        #endregion

        /// <summary>
        /// Raw color text, which can be "ByLayer", "ByBlock", a decimal ARGB number or an HTML
        /// color string. GetColorValue interprets it when rendering.
        /// </summary>
        private string color;
        public string Color
        {
            get { return color; }
            // Like every style setter here, this one goes through SetProps. It is therefore
            // dropped when the cached layer is locked, and it raises change events. Direct field
            // writes in CopyStyle and FromDictionary bypass both.
            set { SetProps((PN_Color, value)); }
        }
        private string layer;
        public string Layer
        {
            get { return layer; }
            set { SetProps((PN_Layer, value)); }
        }
        private string lineType;
        public string LineType
        {
            get { return lineType; }
            set { SetProps((PN_LineType, value)); }
        }
        /// <summary>
        /// Defaults to 1. ToDictionary omits the value 1 and FromDictionary restores 1 when the key
        /// is absent, so the default must stay the same in all three places.
        /// </summary>
        private double lineTypeScale = 1;
        public double LineTypeScale
        {
            get { return lineTypeScale; }
            set { SetProps((PN_LineTypeScale, value)); }
        }
        /// <summary>
        /// "ByColor" is the default that ToDictionary skips and FromDictionary assumes when the key
        /// is missing.
        /// </summary>
        private string plotStyleName = "ByColor";
        public string PlotStyleName
        {
            get { return plotStyleName; }
            set { SetProps((PN_PlotStyleName, value)); }
        }
        /// <summary>
        /// "ByLayer" is the default that ToDictionary skips and FromDictionary assumes when the key
        /// is missing.
        /// </summary>
        private string lineWeight = "ByLayer";
        public string LineWeight
        {
            get { return lineWeight; }
            set { SetProps((PN_LineWeight, value)); }
        }
        /// <summary>
        /// Starts as null until Initilize copies the document's active transparency or
        /// FromDictionary sets it. Through SetProp it only ever holds "ByLayer", "ByBlock", integer
        /// text from 0 to 90, or null.
        /// </summary>
        private string transparency;
        public string Transparency
        {
            get { return transparency; }
            set { SetProps((PN_Transparency, value)); }
        }
        private bool visible = true;
        /// <summary>
        /// The DefaultValue attribute matches the field initializer, so an element that has never
        /// been set counts as visible.
        /// </summary>
        [System.ComponentModel.DefaultValue(true)]
        public bool Visible
        {
            get { return visible; }
            set { SetProps((PN_Visible, value)); }
        }
        /// <summary>
        /// Backing field for the modeling filter. SetProp keeps the filter's Host and
        /// DocumentGetter pointing at the element that owns it.
        /// </summary>
        private ModelingFilter _modelingFilter;
        /// <summary>
        /// 建模过滤器
        /// </summary>
        public ModelingFilter ModelingFilter
        {
            get { return _modelingFilter; }
            set { SetProps((PN_ModelingFilter, value)); }
        }
        [System.Text.Json.Serialization.JsonIgnore]
        public ElementType Type { get; protected set; }
        public ParameterProvider ParameterProvider { get; set; }
        /// <summary>
        /// 所属宿主
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public LcElement Host { get; set; }
        /// <summary>
        /// 基础图元标识
        /// </summary>
        public bool IsBaseElement { get; set; }
        /// <summary>
        /// 元素标签
        /// </summary>
        public string Tag { get; set; }
        /// <summary>
        /// The block reference this element is drawn through. The ByBlock branches of the resolvers
        /// follow it only when Parent is an LcBlock.
        /// </summary>
        public LcContainerRef ParentBlock { get; set; }
        /// <summary>
        /// Cache of the resolved layer object. SetProp refreshes it on a layer change, and so do
        /// Initilize and Copy. GetLayerValue fills it lazily, and SetProp reads it for the lock
        /// check.
        /// </summary>
        protected LcLayer layerValue;
        private bool isSelectChange;
        [System.Text.Json.Serialization.JsonIgnore]
        public virtual bool IsSelected { get; set; }
        /// <summary>
        /// Setting this also marks the element dirty with DirtyType.Change, whatever the value, so
        /// that observers redraw the selection state.
        /// </summary>
        public bool IsSelectChange { get => isSelectChange; set { isSelectChange = value; DirtyType = DirtyType.Change; } }
        [System.Text.Json.Serialization.JsonIgnore]
        public ElementStatus RtStatus { get; set; }
        /// <summary>
        /// Sets or clears the given flags without touching the others. For example, with RtStatus
        /// at 0b0101, clearing 0b0100 leaves 0b0001.
        /// </summary>
        public void SetStatus(ElementStatus status,bool state)
        {
            if (state)
                RtStatus |= status;
            else
                RtStatus &=~ status;
        }
        /// <summary>
        /// Requires every bit of the mask to be present, so a multi-flag mask fails if any one flag
        /// is missing, and a zero mask always returns true.
        /// </summary>
        public bool HasStatus(ElementStatus status)
        {
            return (RtStatus & status) == status;
        }
        private object _action;
        [System.Text.Json.Serialization.JsonIgnore]
        public object RtAction
        {
            // The action is looked up in LcDocument.ElementActions by element type and cached
            // after the first hit. A null Type yields null, and a missing entry throws on every
            // access until one is registered.
            get
            {
                if (Type == null) return null;
                if (_action == null)
                    LcDocument.ElementActions.TryGetValue(Type, out _action);
                if (_action == null)
                    throw new System.Exception($"Can't find Action. (ElementType={Type})");
                return _action;
            }
        }
        /// <summary>
        /// Cached bounding box. A null value means stale, and the next BoundingBox read recomputes
        /// it.
        /// </summary>
        protected AlbeDor.MathLib.Box2 _boudingBox;
        [System.Text.Json.Serialization.JsonIgnore]
        public AlbeDor.MathLib.Box2 BoundingBox
        {
            // Computes the box once through the virtual GetBoundingBox and reuses it until
            // ResetBoundingBox clears it. If GetBoundingBox returns null, nothing is cached and
            // the next access tries again.
            get
            {
                if (this._boudingBox == null)
                    _boudingBox = GetBoundingBox();
                if (this._boudingBox == null)
                    return null;
                return this._boudingBox;
            }
        }

        // ---------------------------------------------------------------------
        // UserData：供功能模块/用户挂载任意数据（不影响内核业务逻辑）
        // 首次访问时才创建字典。
        // ---------------------------------------------------------------------
        private Dictionary<string, object> _userData;
        /// <summary>
        /// The dictionary is created on first read. Assigning null is allowed, and the next read
        /// then creates a fresh empty dictionary; ToDictionary's check reads it this way as well.
        /// </summary>
        public Dictionary<string, object> UserData
        {
            get
            {
                if (_userData == null)
                    _userData = new Dictionary<string, object>();
                return _userData;
            }
            set { _userData = value; }
        }

        /// <summary>
        /// 渲染所属块块参照
        /// </summary>
        private static readonly AsyncLocal<Stack<LcContainerRef>> RenderContainerRefs = new AsyncLocal<Stack<LcContainerRef>>();

        /// <summary>
        /// An IRenderObject view of ParentBlock. Assigning anything that is not an LcContainerRef
        /// stores null.
        /// </summary>
        public IRenderObject ContainerRef
        {
            get => ParentBlock;
            set
            {
                ParentBlock = value as LcContainerRef;
            }
        }

        /// <summary>
        /// 进入嵌套元素树
        /// </summary>
        /// <param name="containerRef"></param>
        /// <returns></returns>
        public static System.IDisposable PushRenderContainerRef(LcContainerRef containerRef)
        {
            // A null reference returns a shared no-op disposable, so callers can always wrap
            // rendering in a using block.
            if (containerRef == null) return EmptyDisposable.Instance;
            // AsyncLocal gives each async flow its own stack, so concurrent renders do not see
            // each other's container references. The stack is created lazily on the first push in
            // a flow.
            var stack = RenderContainerRefs.Value;
            if (stack == null)
            {
                stack = new Stack<LcContainerRef>();
                RenderContainerRefs.Value = stack;
            }
            // The returned scope pops the top entry, not necessarily this one, so nested pushes
            // must be disposed in reverse order.
            stack.Push(containerRef);
            return new RenderContainerRefScope(stack);
        }

        /// <summary>
        /// 获取图层
        /// </summary>
        public LcLayer GetLayerValue()
        {
            // An external reference layer is checked first and is never cached, because it depends
            // on the render stack at the moment of the call.
            var xrefLayer = GetXrefLayerValue();
            if (xrefLayer != null) return xrefLayer;

            // Resolves the layer name only once and caches it in layerValue, which SetProp,
            // Initilize and Copy refresh on change.
            if (this.layerValue == null)
            {
                if (this.Layer != null)
                    layerValue = Document?.Layers.GetByName(this.layer);
                // An unknown name falls back to the active layer and silently rewrites the layer
                // field, without events or a lock check. For example, "Walls" missing from Layers
                // becomes the active layer's name.
                if (this.layerValue == null)
                {
                    this.layer = Document?.ActiveLayer.Name;
                    layerValue = Document?.ActiveLayer;
                }
            }
            return this.layerValue;
        }

        /// <summary>
        /// 外部参照渲染解析到源文档图层表。
        /// </summary>
        private LcLayer GetXrefLayerValue()
        {
            // Maps this element's layer name through the innermost external reference's document.
            // It returns null when no external reference is being rendered, which lets
            // GetLayerValue use the local table.
            var xrefRef = GetRenderXrefRef();
            return xrefRef?.Document?.GetEffectiveXrefLayer(xrefRef.Xref, Layer);
        }

        /// <summary>
        /// 获取当前渲染状态中最近的外部参照引用。
        /// </summary>
        private LcXrefRef GetRenderXrefRef()
        {
            var stack = RenderContainerRefs.Value;
            if (stack == null) return null;
            // Enumerating a Stack starts at the most recently pushed item, so the innermost
            // external reference wins.
            foreach (var item in stack)
            {
                if (item is LcXrefRef xrefRef) return xrefRef;
            }
            return null;
        }

        /// <summary>
        /// 获取图元实际透明度
        /// </summary>
        public int GetTransparencyValue()
        {
            // Records that transparency came from the block, then asks the block reference. It
            // yields 0 when the element is not in a block definition or has no ParentBlock.
            int ByBlock()
            {
                ByBlockState |= RenderByBlockEnum.Transparency;
                if (this.Parent is LcBlock && this.ParentBlock != null)
                    return this.ParentBlock.GetTransparencyValue();
                return default;
            }

            // Clears any flag left from an earlier call, so ByBlockState reflects only this
            // resolution.
            if (this.ByBlockState.HasFlag(RenderByBlockEnum.Transparency))
                ByBlockState ^= RenderByBlockEnum.Transparency;
            // These are exact, case-sensitive comparisons. SetProp stores the normalized spellings
            // "ByLayer" and "ByBlock", but FromDictionary assigns text unchanged.
            if (this.transparency == "ByLayer")
            {
                // Inside a block definition, layer "0" acts like ByBlock and takes the reference's
                // transparency instead of the layer's.
                if (this.Parent is LcBlock && this.Layer == "0")
                    return ByBlock();
                else
                    return this.GetLayerValue()?.Transparency ?? 0;
            }
            else if (this.transparency == "ByBlock")
            {
                return ByBlock();
            }
            else
            {
                // Anything else is parsed as an integer. Null or unparsable text leaves value at
                // 0.
                int.TryParse(this.transparency, out int value);
                return value;
            }
        }

        /// <summary>
        /// 获取图元实际颜色
        /// </summary>
        public uint GetColorValue()
        {
            // Falls back to uint.MaxValue when there is no block reference to inherit from, and
            // sets the Color flag in ByBlockState before asking.
            uint ByBlock()
            {
                this.ByBlockState |= RenderByBlockEnum.Color;
                if (this.Parent is LcBlock && this.ParentBlock != null)
                    return this.ParentBlock.GetColorValue();
                return uint.MaxValue;
            }

            if (this.ByBlockState.HasFlag(RenderByBlockEnum.Color))
                this.ByBlockState ^= RenderByBlockEnum.Color;
            // A missing layer gives 0xFF000000. As with transparency, layer "0" inside a block
            // definition defers to the block reference.
            if (this.color == "ByLayer")
            {
                if (this.Parent is LcBlock && this.Layer == "0")
                    return ByBlock();
                else
                    return this.GetLayerValue()?.Color ?? 0xFF000000;
            }
            else if (this.color == "ByBlock")
            {
                return ByBlock();
            }
            else
            {
                // The pattern matches any text containing at least one non-hexadecimal character.
                // Examples: "#FF0000" or "Red" matches, while "ABCDEF" does not and falls through
                // to 0xFF000000.
                string regex = @"([^A-Fa-f0-9]|\s+?)+";
                // Decimal ARGB text is tried first, then HTML parsing through
                // ColorTranslator.FromHtml, whose Color is converted with ToArgb and reinterpreted
                // as uint. Null text returns 0xFF000000.
                if (uint.TryParse(this.color, out uint c_))
                    return c_;
                else if (this.color != null && System.Text.RegularExpressions.Regex.IsMatch(color, regex))
                    return (uint)System.Drawing.ColorTranslator.FromHtml(this.color).ToArgb();
                else
                    return 0xFF000000;
            }
        }

        /// <summary>
        /// 获取图元实际线型
        /// </summary>
        public LcLineType GetLineType()
        {
            // Yields null, meaning no pattern, when there is no block reference. Otherwise it
            // recurses into the reference's own line type resolution.
            LcLineType ByBlock()
            {
                this.ByBlockState |= RenderByBlockEnum.LineType;
                if (this.Parent is LcBlock && this.ParentBlock != null)
                    return this.ParentBlock.GetLineType();
                return null;
            }

            if (this.ByBlockState.HasFlag(RenderByBlockEnum.LineType))
                this.ByBlockState ^= RenderByBlockEnum.LineType;
            // LineType must be non-null here; Initilize and FromDictionary always supply one.
            // "Continuous" in any case, or "连续", returns null, meaning a solid line.
            if (this.LineType.Equals("Continuous", System.StringComparison.CurrentCultureIgnoreCase) || LineType == "连续")
                return null;
            // Needs Document to be set, because the line type table comes from it.
            var lts = this.Document.LineTypes;
            if (this.LineType.Equals("ByLayer", System.StringComparison.CurrentCultureIgnoreCase))
            {
                if (this.Parent is LcBlock && this.Layer == "0")
                    return ByBlock();
                var layer = this.GetLayerValue();
                string name = layer?.LineTypeName;
                // A layer whose line type is unset, ByLayer or continuous also yields a solid
                // line. A layer set to ByBlock defers to the block reference.
                if (name == null || name.Equals("ByLayer", System.StringComparison.CurrentCultureIgnoreCase) || name.Equals("Continuous", System.StringComparison.CurrentCultureIgnoreCase) || name == "连续")
                    return null;
                else if (name.Equals("ByBlock", System.StringComparison.CurrentCultureIgnoreCase))
                    return ByBlock();
                return lts[name];
            }
            else if (this.LineType.Equals("ByBlock", System.StringComparison.CurrentCultureIgnoreCase))
            {
                return ByBlock();
            }
            else
                return lts[this.lineType];
        }

        /// <summary>
        /// 获取图元实际可见性
        /// </summary>
        public bool GetVisible()
        {
            // The element's own flag is checked first. After that the layer must resolve and be
            // neither off nor frozen.
            if (!this.Visible) return false;
            var layer = this.GetLayerValue();
            return layer != null && !layer.IsOff && !layer.IsFrozen;
        }

        /// <summary>
        /// 获取图元实际可选择性
        /// </summary>
        public bool GetSelectable()
        {
            // Same rule as GetVisible, except that a locked layer also makes the element
            // unselectable.
            var layer = GetLayerValue();
            return layer != null && !layer.IsFrozen && !layer.IsOff && !layer.IsLocked && this.Visible;
        }
        #endregion

        #region 方法

        public abstract LcElement Clone();

        #region 绘制、编辑操作
        /// <summary>
        /// 移动
        /// </summary>
        /// <param name="startPoint">开始点</param>
        /// <param name="endPoint">结束点</param>
        public virtual void Move(Vector2 startPoint, Vector2 endPoint)
        {
            // Turns two points into a delta. For example, (1,2) to (4,6) calls Translate(3,4). The
            // base Translate does nothing, so subclasses must override Translate for Move to have
            // any effect.
            Translate(endPoint.X - startPoint.X, endPoint.Y - startPoint.Y);
        }

        /// <summary>
        /// 比例缩放
        /// </summary>
        /// <param name="basePoint">缩放基点</param>
        /// <param name="scaleFactor">缩放比例（等比例缩放）</param>
        public virtual void Scale(Vector2 basePoint, double scaleFactor)
        {

        }
        /// <summary>
        /// As with the other transform hooks in this region, nothing happens unless a subclass
        /// overrides this method.
        /// </summary>
        public virtual void Matrixtranslate(Matrix3 matrix3)
        {

        }
        /// <summary>
        /// Nothing happens here unless overridden.
        /// </summary>
        public virtual void Scale(double scaleFactor, Matrix3 matrix3)
        {

        }

        /// <summary>
        /// 比例缩放
        /// </summary>
        /// <param name="basePoint">缩放基点</param>
        /// <param name="scaleVector">X、Y缩放比例（不等比例缩放）</param>
        public virtual void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
           
        }

        /// <summary>
        /// 旋转
        /// </summary>
        /// <param name="basePoint">旋转基点</param>
        /// <param name="rotateAngle">旋转角度（°）</param>
        public virtual void Rotate(Vector2 basePoint, double rotateAngle)
        {
           
        }

        /// <summary>
        /// 镜像
        /// </summary>
        /// <param name="axisStart">对称轴的起点</param>
        /// <param name="axisEnd">对称轴的终点</param>
        public virtual void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
        }

        /// <summary>
        /// 拉伸
        /// </summary>
        /// <param name="translate">拉伸诫偏移向量</param>
        /// <param name="selectBox">拉伸框选</param>
        public virtual void Stretch(Vector2 translate, Box2 selectBox)
        {

        }
        /// <summary>
        /// The base returns null, so callers must handle elements that have no start and end
        /// points.
        /// </summary>
        public virtual List<Vector2> GetStartPEndP()
        {
            return null;
        }

        /// <summary>
        /// Any property change drops the cached bounding box. ResetBoundingBox may then reposition
        /// the element in its ElementSpace tree.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName, LcPropertyGroup extPropGroup, LcProperty extProp)
        {
            this.ResetBoundingBox();
        }
        #endregion

        /// <summary>
        /// 与目标多边形相交
        /// </summary>
        /// <param name="testPoly"></param>
        /// <param name="intersectChildren"></param>
        /// <returns></returns>
        public virtual bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {

            // Base elements never report an intersection and leave intersectChildren untouched.
            return false;
        }
        /// <summary>
        /// 被目标多边形包含
        /// </summary>
        /// <param name="testPoly"></param>
        /// <param name="includedChildren"></param>
        /// <returns></returns>
        public virtual bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // Only bounding boxes are compared, so a polygon counts as containing the element
            // whenever its box contains the element's box.
            return testPoly.BoundingBox.ContainsBox(BoundingBox);
        }

        /// <summary>
        /// 获取元素曲线对象曲线集
        /// </summary>
        /// <returns></returns>
        public virtual Curve2d[] GetCurves() => new Curve2d[0];
        /// <summary>
        /// The base returns null. EqualElement treats two elements without curves as geometrically
        /// equal.
        /// </summary>
        public virtual Curve2d GetCurve()
        {
            return null;
        }
        /// <summary>
        /// The base returns this instance unchanged.
        /// </summary>
        public virtual LcElement ApplyMatrix(Matrix3 matrix)
        {
            return this;
        }
        /// <summary>
        /// Returns a Box2 with null corners rather than null, so BoundingBox caches it and does not
        /// recompute on every access.
        /// </summary>
        public virtual Box2 GetBoundingBox()
        {
            return new Box2(null, null);
        }
        /// <summary>
        /// 图块中判断元素是否相同的方法
        /// </summary>
        public virtual bool EqualElement(LcElement lcElement, Vector2 offset)
        {
            // Types must match. After that, either both sides have no curve or this element's
            // curve must compare equal to the other's under the given offset.
            if (this.Type == lcElement.Type)
            {
                if ((this.GetCurve() == null && lcElement.GetCurve() == null) || this.GetCurve().EqualElement(lcElement.GetCurve(),offset))
                {
                    // Property-level comparison uses the serialized dictionaries, so it covers
                    // every field that ToDictionary writes.
                    var dict1 = ToDictionary();                     
                    var dict2 = lcElement.ToDictionary();
                    foreach (var item in dict1)
                    {
                        // Keys compared without regard to case are excluded, because they hold
                        // identity or geometry that the curve check and offset already account
                        // for.
                        if (item.Key.ToUpper() != "ID" && item.Key.ToUpper()!="BASECURVE" && item.Key.ToUpper() != "TRANSFORM3D" && item.Key.ToUpper() != "POINTS" && item.Key.ToUpper()!= "MIDLINE")
                        {
                            if (item.Value != dict2[item.Key.ToString()])
                            {
                                return false;
                            } 
                        }
                    }
                        


                    return true;
                }
                else return false;
            }
            else return false;
        }
        /// <summary>
        /// Transforms the cached box as a polygon and boxes it again. For example, the unit square
        /// rotated 45° about the origin becomes a box about 1.414 wide and tall.
        /// </summary>
        public virtual Box2 GetBoundingBox(Matrix3 matrix)
        {
            return BoundingBox.ToPolygon(matrix).BoundingBox;
        }
        public virtual Dictionary<LcElement, Matrix3> GetChildElementsBybox(Box2 bbox)
        {
            var childElements = new Dictionary<LcElement, Matrix3>();
            // A plain element is its own only child, paired with a new Matrix3, and is included
            // only when its box intersects bbox.
            if (BoundingBox.IntersectsBox(bbox))
                childElements.Add(this, new Matrix3());
            return childElements;
        }
        public virtual Dictionary<LcElement, Matrix3> GetChildElements()
        {
            // Returns just this element paired with a new Matrix3.
            return new Dictionary<LcElement, Matrix3>() { { this, new Matrix3() } };
        }

        /// <summary>
        /// 重置包围盒以及通知空间对象重置树节点包围盒
        /// </summary>
        public void ResetBoundingBox()
        {
            // The old box must be captured before the cache is cleared, so the element space can
            // find the tree node that still sits under the old extent.
            var bbox = this._boudingBox;
            this._boudingBox = null;
            var elementSpace = this.Parent as ElementSpace;
            if (elementSpace != null)
            {
                // Reading BoundingBox recomputes the box. The tree is told only when the box
                // actually changed, or when no old box existed, since then the null-conditional
                // gives null, which is not true.
                if (bbox?.Equals(this.BoundingBox) != true)
                {
                    elementSpace.RestElementTree(this, bbox);
                }
            }
        }
        /// <summary>
        /// The base does nothing; Move and Translate(Vector2) both end here.
        /// </summary>
        public virtual void Translate(double dx, double dy)
        {
        }
        /// <summary>
        /// 图形匹配方法
        /// 　①	线形（Linetype）只影响非连续线形的图元，非连续线形由点画组成，点画之间没有实体连接。连续线形的图元不受此命令的影响。
        ///  ②	图层（Layer）无论选择何种非连续线形，被修改的图元内的点画均要作为一个整体，不能拆散。
        /// ③	线型比例（LinetypeScale）仅影响包含点画的非连续线形。渲染连续线形的图元不受此命令的影响。
        /// ④	线宽（Lineweight）只影响设置后图形对象在布局空间所输出的图形的宽度。当视图的bViewLineweight【显示线宽】属性设为非0值时，才会显示出线宽，否则无论线宽多大，都按最细的宽度显示。
        /// ⑤	颜色（Color）用此命令可以变更颜色。
        /// ⑥	打印样式（Printstyle）　打印样式与命名打印样式共用，被修改图元所用的颜色应为“颜色相关的打印样式”。
        /// 打印样式（Printstyle）　打印样式与命名打印样式共用，被修改图元所用的颜色应为“命名打印样式”。否则该选项无效。
        /// </summary>
        /// <param name="lcElement"></param>
        /// <param name="matchpropSet"></param>
        public virtual void MatchpropElement(LcElement lcElement, MatchpropSet matchpropSet)
        {
            // Copies the chosen raw style strings from the source, not resolved values, through
            // the public setters, so each copy is subject to the lock check. Visible and
            // ModelingFilter are never matched.
            if (matchpropSet.LineType == true)
            {
                this.LineType = lcElement.lineType;
            }
            if(matchpropSet.Layer==true)
            {
                // Line type is applied before the layer, so its lock check uses the old layer.
                // Every setter after this line checks against the new layer's cached lock state.
                this.Layer = lcElement.Layer;
            }
            if(matchpropSet.LineTypeScale==true)
            {
                this.LineTypeScale = lcElement.lineTypeScale;
            }
            if (matchpropSet.LineWeight == true)
            {
                this.LineWeight = lcElement.lineWeight;
            }
            if (matchpropSet.Color == true)
            {
                this.Color = lcElement.color;
            }
                
            if (matchpropSet.PlotStyleName == true)
            {
                this.PlotStyleName = lcElement.plotStyleName;
            }          
            if (matchpropSet.Transparency == true)
            {
                this.Transparency = lcElement.transparency;
            }
        }
        public void AddBindDimension3(LcDimension3 dim3)
        {
            this.BingDimmensions3.PushNoRepeat(dim3);
        }
        public void RemoveBindDimension3(LcDimension3 dim3)
        {
            BingDimmensions3.Remove(dim3);
        }
        /// <summary>
        /// Appends even duplicate points. The first point for a dimension starts a list with
        /// capacity 1.
        /// </summary>
        public void AddBingDimensionPs(LcDim lcDim, Vector2 vector)
        {
            if (BingDimensionPoints.ContainsKey(lcDim))
                BingDimensionPoints[lcDim].Add(vector);
            else
                BingDimensionPoints.Add(lcDim, new List<Vector2>(1) { vector });
        }
        /// <summary>
        /// Forwards the vector's components to Translate(double, double).
        /// </summary>
        public virtual void Translate(Vector2 vec)
        {
            this.Translate(vec.X, vec.Y);
        }
        /// <summary>
        /// Fills only style fields still null from the document's active settings. Values already
        /// loaded by FromDictionary, which always assigns them, are kept.
        /// </summary>
        public override void Initilize(LcDocument document)
        {
            base.Initilize(document);
            if (this.layer == null)
                this.layer = document.ActiveLayer.Name;
            // Resolves the layer object by name. An unknown name leaves layerValue null, which
            // GetLayerValue later handles by falling back to the active layer.
            this.layerValue = document.Layers.GetByName(layer);
            if (this.color == null)
                this.color = document.ActiveColor;
            if (this.lineType == null)
                this.lineType = document.ActiveLineType.Name;
            if (this.transparency == null)
                this.transparency = document.ActiveTransparency;

            // Each connector gets its host and document first, and UpdateConnectors runs once
            // after all of them are initialized.
            if (this is IConnect con)
            {
                con.Connectors.ForEach(c =>
                {
                    c.Host = con;
                    c.Initilize(document);
                });
                con.UpdateConnectors();
            }
        }
        /// <summary>
        /// Visible goes through its setter, so it is checked against this element's current layer
        /// before CopyStyle overwrites the style fields. A cloned parameter provider is rebound to
        /// this element.
        /// </summary>
        public virtual void Copy(LcElement src)
        {
            base.Copy(src);
            this.IsBaseElement = src.IsBaseElement;
            this.Visible = src.Visible;
            this.ParameterProvider = src.ParameterProvider?.CloneTo(this);
            // CopyStyle writes fields directly, so layerValue is refreshed from the new layer name
            // just below it.
            CopyStyle(src);
            this.layerValue = Document?.Layers.GetByName(this.Layer);
        }
        /// <summary>
        /// Direct field writes mean no lock check, no change events and no layerValue refresh.
        /// Callers other than Copy must refresh layerValue themselves.
        /// </summary>
        public virtual void CopyStyle(LcElement src)
        {
            this.layer = src.Layer;
            this.color = src.Color;
            this.lineType = src.LineType;
            this.lineTypeScale = src.LineTypeScale;
            this.lineWeight = src.LineWeight;
            this.transparency = src.Transparency;
            this.plotStyleName = src.PlotStyleName;
        }
        /// <summary>
        /// A non-null value from the base class wins, and only unknown ids fall through to the
        /// style switch. Double and bool values come back boxed.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var value = base.GetProp(propId);
            if (value != null)
                return value;
            switch (propId)
            {
                case PN_Color: return this.Color;
                case PN_Layer: return this.Layer;
                case PN_LineType: return this.LineType;
                case PN_LineTypeScale: return this.LineTypeScale;
                case PN_PlotStyleName: return this.PlotStyleName;
                case PN_LineWeight: return this.LineWeight;
                case PN_Transparency: return this.Transparency;
                case PN_Visible: return this.Visible;
                case PN_ModelingFilter: return this.ModelingFilter;
                default: return null;
            }
        }
        /// <summary>
        /// The base accepts every integer, does nothing and reports success.
        /// </summary>
        public virtual bool SetIntEger(int integer)
        {
            return true;
        }
        /// <summary>
        /// The base class handles its own ids first. This method returns false for ids it does not
        /// handle, so the caller can tell that the id was unhandled.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
                return true;
            // The lock state comes from the cached layer before any change. A layer change is
            // therefore checked against the layer being left, not the target.
            bool locked = this.layerValue?.IsLocked ?? false;
            switch (propId)
            {
                case PN_Color:
                    // RasieAndSet receives the new value after an "as string" conversion, so a
                    // non-string value becomes null.
                    if (locked) return false;
                    this.RasieAndSet<string>("Color", ref color, propVal as string);
                    return true;
                case PN_Layer:
                    {
                        if (locked) return false;
                        OnPropertyChangedBefore("Layer", layer, propVal);
                        string old = layer;
                        layer = propVal as string;
                        // layerValue is refreshed between the before and after events, so
                        // after-change handlers see the new layer object.
                        layerValue = Document?.Layers?.GetByName(layer);
                        OnPropertyChangedAfter("Layer", old, layer);
                        return true;
                    }
                case PN_LineType:
                    {
                        if (locked) return false;
                        OnPropertyChangedBefore("LineType", lineType, propVal);
                        string old = lineType;
                        lineType = propVal as string;
                        OnPropertyChangedAfter("LineType", old, lineType);
                        return true;
                    }
                case PN_LineTypeScale:
                    {
                        if (locked) return false;
                        OnPropertyChangedBefore("LineTypeScale", lineTypeScale, propVal);
                        double old = lineTypeScale;
                        // The value must be a boxed double, because unboxing a boxed int here
                        // throws InvalidCastException.
                        lineTypeScale = (double)propVal;
                        OnPropertyChangedAfter("LineTypeScale", old, lineTypeScale);
                        return true;
                    }
                case PN_PlotStyleName:
                    {
                        if (locked) return false;
                        OnPropertyChangedBefore("PlotStyleName", plotStyleName, propVal);
                        string old = plotStyleName;
                        plotStyleName = propVal as string;
                        OnPropertyChangedAfter("PlotStyleName", old, plotStyleName);
                        return true;
                    }
                case PN_LineWeight:
                    {
                        if (locked) return false;
                        OnPropertyChangedBefore("LineWeight", lineWeight, propVal);
                        string old = lineWeight;
                        lineWeight = propVal as string;
                        OnPropertyChangedAfter("LineWeight", old, lineWeight);
                        return true;
                    }
                case PN_Transparency:
                    {
                        if (locked) return false;
                        // Null clears the transparency without validation and still raises both
                        // events.
                        if (propVal == null)
                        {
                            OnPropertyChangedBefore("Transparency", transparency, propVal);
                            string oldValue = transparency;
                            transparency = null;
                            OnPropertyChangedAfter("Transparency", oldValue, transparency);
                            return true;
                        }
                        string text = (string)propVal;
                        bool isByLayer = text.Equals("ByLayer", System.StringComparison.CurrentCultureIgnoreCase);
                        bool isByBlock = text.Equals("ByBlock", System.StringComparison.CurrentCultureIgnoreCase);
                        // Accepts integers from 0 to 90 or ByLayer and ByBlock in any case. For
                        // example, "byblock" is stored as "ByBlock", "45" is kept as text, and
                        // "95" or "abc" returns false without raising events.
                        if ((int.TryParse(text, out int number) && number >= 0 && number <= 90) || isByLayer || isByBlock)
                        {
                            OnPropertyChangedBefore("Transparency", transparency, propVal);
                            string old = transparency;
                            if (isByLayer)
                                transparency = "ByLayer";
                            else if (isByBlock)
                                transparency = "ByBlock";
                            else
                                transparency = text;
                            OnPropertyChangedAfter("Transparency", old, transparency);
                            return true;
                        }
                        return false;
                    }
                case PN_Visible:
                    {
                        // Unlike the other styles, a locked layer makes this report success while
                        // leaving visibility unchanged.
                        if (locked) return true;
                        OnPropertyChangedBefore("Visible", visible, propVal);
                        bool old = visible;
                        // The value must be a boxed bool.
                        visible = (bool)propVal;
                        OnPropertyChangedAfter("Visible", old, visible);
                        return true;
                    }
                case PN_ModelingFilter:
                    {
                        // Not gated by the layer lock. The outgoing filter is detached before the
                        // new one takes Host and a getter that reads Document when it is called.
                        OnPropertyChangedBefore("ModelingFilter", _modelingFilter, propVal);
                        var old = _modelingFilter;
                        if (old != null)
                        {
                            old.Host = null;
                            old.DocumentGetter = null;
                        }
                        _modelingFilter = propVal as ModelingFilter;
                        if (_modelingFilter != null)
                        {
                            _modelingFilter.Host = this;
                            _modelingFilter.DocumentGetter = () => Document;
                        }
                        OnPropertyChangedAfter("ModelingFilter", old, _modelingFilter);
                        return true;
                    }
                default:
                    return false;
            }
        }
        /// <summary>
        /// Forwards to OnInsertAfter with Parent cast to ILcCollection, which is null when the
        /// parent is not a collection.
        /// </summary>
        public virtual void OnBatchInsertAfter()
        {
            OnInsertAfter(this.Parent as ILcCollection);
        }
        public virtual void OnBatchInsertBefore() { }
        public virtual void OnTransformAfter() { }
        public virtual void OnTransformMoveBefore() { }
        public virtual void OnTransformRotateBefore() { }
        /// <summary>
        /// The base cannot be exploded and returns null.
        /// </summary>
        public virtual List<LcElement> ExplodeLcElement()
        {
            return null;
        }

        public virtual void Offset(Vector2 selectPoint, Vector2 distanceVec)
        {
        }
        #region Explode

        #endregion

        /// <summary>
        /// LcDocument.ParseEntities前
        /// </summary>
        /// <param name="document"></param>
        public virtual void OnParseBefore(LcDocument sourceDoc, LcDocument targetDoc) { }
        /// <summary>
        /// LcDocument.ParseEntities后
        /// </summary>
        /// <param name="document"></param>
        public virtual void OnParseAfter(LcDocument sourceDoc, LcDocument targetDoc, string raplaceOrNot = "")
        {
            // A layer missing from the target is cloned through a dictionary round trip,
            // initialized for the target, and then assigned back by name through the setter.
            if (!targetDoc.Layers.Any(l => l.Name == this.Layer))
            {
                var layer = sourceDoc.Layers.FirstOrDefault(l => l.Name == this.Layer);
                if (layer != null)
                {
                    var dict = layer.ToDictionary();
                    var newLayer = new LcLayer();
                    newLayer.FromDictionary(dict);
                    newLayer.Initilize(targetDoc);
                    targetDoc.Layers.Add(newLayer);
                    this.Layer = newLayer.Name;
                }
            }

            // ByLayer needs no table entry. Any other name absent from the target is copied from
            // the source only if the source has it.
            if (this.LineType != "ByLayer" && !targetDoc.LineTypes.Any(l => l.Name == this.LineType))
            {
                var lineType = sourceDoc.LineTypes.FirstOrDefault(l => l.Name == this.LineType);
                if (lineType != null)
                {
                    var dict = lineType.ToDictionary();
                    var newLineType = new LcLineType();
                    newLineType.FromDictionary(dict);
                    targetDoc.LineTypes.AddLineType(newLineType);
                    this.LineType = newLineType.Name;
                }
            }
        }
        public virtual void OnGroupCloneAfter(IElementSet elementSet) { }
        public virtual Dictionary<string, Dictionary<string, PropertyObject>> GetCopyRelatedObject(Dictionary<string, Dictionary<string, PropertyObject>> relatedObjDict = null)
        {
            // Packs this element's layer and line type under the keys "Layer" and "LineType", so
            // SetCopyRelatedObject can recreate them in another document. Both must exist in
            // Document, and a passed dictionary must not already hold these keys, because
            // Dictionary.Add throws on duplicates.
            relatedObjDict = relatedObjDict ?? new Dictionary<string, Dictionary<string, PropertyObject>>();
            var layer = Document.Layers.FirstOrDefault(l => l.Name == this.Layer);
            relatedObjDict.Add("Layer", layer.ToDictionary());
            var lt = Document.LineTypes[this.LineType];
            relatedObjDict.Add("LineType", lt.ToDictionary());
            return relatedObjDict;
        }
        public virtual void SetCopyRelatedObject(Dictionary<string, Dictionary<string, PropertyObject>> relatedObjDict)
        {
            // Recreates the layer and the non-ByLayer line type only when the current document
            // lacks them and the packed dictionary supplies them.
            if (!Document.Layers.Any(l => l.Name == this.Layer) && relatedObjDict.TryGetValue("Layer", out var layerDict))
            {
                var newLayer = new LcLayer();
                newLayer.FromDictionary(layerDict);
                newLayer.Initilize(Document);
                Document.Layers.Add(newLayer);
                Layer = newLayer.Name;
            }
            if (this.LineType != "ByLayer" && !Document.LineTypes.Any(l => l.Name == this.LineType) && relatedObjDict.TryGetValue("LineType", out var ltDict))
            {
                var lineType = new LcLineType();
                lineType.FromDictionary(ltDict);
                Document.LineTypes.AddLineType(lineType);
                LineType = lineType.Name;
            }
        }
        /// <summary>
        /// The base resolves no references and returns null.
        /// </summary>
        public virtual object GetObjByRef(string stableRespresentation)
        {
            return null;
        }
        public virtual object GetObjByRef(LcReference reference)
        {
            // Forwards the reference's stable representation to the string overload.
            return this.GetObjByRef(reference.StableRepresentation);
        }
        public void SetText(LcText text)
        {
            // Adopts the text as a child by setting its parent and document; it does not add the
            // text to any collection.
            text.Parent = this;
            text.Document = Document;
        }
        public void SetSonElement(LcElement element)
        {
            // Adopts the element as a child by setting its parent and document; it does not add
            // the element to any collection.
            element.Parent = this;
            element.Document = Document;
        }
        public virtual string GetPromptMessage()
        {
            return string.Empty;
        }
        /// <summary>
        /// 执行参数绑定
        /// </summary>
        /// <returns></returns>
        public bool ExcuteParam()
        {
            // Uses the executor registered for this document. The return value says only whether a
            // provider existed, not whether execution succeeded.
            if (this.ParameterProvider != null)
            {
                ParamExecutor executor = ParamExecutor.Get(Document);
                this.ParameterProvider.Execute(executor);
                return true;
            }
            return false;
        }
        /// <summary>
        /// 执行参数绑定
        /// </summary>
        /// <returns></returns>
        public bool ExcuteParam(ParamExecutor executor)
        {
            // Same as the parameterless overload, but runs on a caller-supplied executor.
            bool isSuccess = false;
            if (this.ParameterProvider != null)
            {
                this.ParameterProvider.Execute(executor);
                isSuccess |= true;
            }
            return isSuccess;
        }
        public void BindParams(int? propertyNumber, string pm)
        {
            // Any provider that is not a UsuallyParameterProvider is replaced by a newly created
            // one.
            UsuallyParameterProvider p = this.ParameterProvider as UsuallyParameterProvider;
            if (p == null)
            {
                p = AlbeDor.Core.ParameterProvider.CreateProvider(this) as UsuallyParameterProvider;
                this.ParameterProvider = p;
            }

            // A null property number only ensures that a provider exists.
            if (propertyNumber == null)
            {
                return;
            }
            int number = propertyNumber.Value;
            // A router exists only when the element belongs to a document. The edit request is
            // built once and shared by both branches.
            var router = this.Document != null ? new DriveIntentRouter(this.Document) : null;
            var request = router?.CreateEditBoundPropertyRequest(this, number, pm, nameof(BindParams));
            // A null parameter unbinds. It removes the local entry and, for an element in a
            // document with a positive Id, deletes the graph binding, through the router when one
            // exists.
            if (pm == null)
            {
                if (p.Params.ContainsKey(number))
                    p.Params.Remove(number);
                if (this.Document != null && this.Id > 0)
                {
                    string graphId = GraphMutator.CreatePropertyBindingGraphId(this.Id);
                    string bindingKey = GraphMutator.CreatePropertyBindingKey(this.Id, number);
                    if (router != null)
                    {
                        router.ExecuteMutation(request, () => new GraphMutator(this.Document).RemoveBinding(graphId, bindingKey));
                    }
                    else
                        new GraphMutator(this.Document).RemoveBinding(graphId, bindingKey);
                }
                return;
            }

            // The local parameter is stored even for elements that have no document or no positive
            // Id yet. The graph binding is skipped for them.
            p.Params[number] = pm;
            if (this.Document == null || this.Id <= 0)
                return;

            var mutator = new GraphMutator(this.Document);
            // The Id is copied into a local before the lambda, so the deferred mutation binds to
            // the Id held at this moment.
            long elementId = this.Id;
            string propertyKey = GraphMutator.CreatePropertyBindingKey(elementId, number);
            if (router != null)
            {
                router.ExecuteMutation(request, () => mutator.BindProperty(
                    GraphMutator.CreatePropertyBindingGraphId(elementId),
                    pm,
                    propertyKey,
                    elementId,
                    number));
            }
            else
                mutator.BindProperty(GraphMutator.CreatePropertyBindingGraphId(elementId), pm, propertyKey, elementId, number);
        }
        /// <summary>
        /// 仅判断是否为源组件实例
        /// </summary>
        /// <returns></returns>
        public string GetBaseType()
        {
            // IsSubclassOf is false for the type itself, so only classes derived from
            // DirectComponent or LcComponentInstance get those names.
            if (this.Type.ClassType.IsSubclassOf(typeof(DirectComponent)))
                return "DirectComponent";
            if (this.Type.ClassType.IsSubclassOf(typeof(LcComponentInstance)))
                return "LcComponentInstance";
            return "LcElement";
        }
        #endregion

        #region IO
        /// <summary>
        /// Writes only non-default style values; FromDictionary supplies the same defaults when a
        /// key is absent.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // The type name is always written, so Type must be set before serialization.
            dict.Add("TypeName", this.Type.Name);

            if (this is IComponentInstance) dict.Add("BaseType", new PropertyObject(PropertyObjectType.String, GetBaseType()));

            // Layer "0" is omitted, and FromDictionary restores "0" when the key is absent.
            if (this.Layer != "0")
                dict.Add("Layer", this.Layer);
            if (this.Color != "ByLayer")
                dict.Add("Color", this.Color);
            if (this.LineType != "ByLayer")
                dict.Add("LineType", this.LineType);
            if (this.LineTypeScale != 1)
                dict.Add("LineTypeScale", this.LineTypeScale);
            if (this.LineWeight != "ByLayer")
                dict.Add("LineWeight", this.LineWeight);
            if (this.Transparency != "ByLayer")
                dict.Add("Transparency", this.Transparency);
            if (this.PlotStyleName != "ByColor")
                dict.Add("PlotStyleName", this.PlotStyleName);
            // Visibility is written only when it is false.
            if (this.Visible != true)
                dict.Add("Visible", this.Visible);
            if (this.IsBaseElement == true)
                dict.Add("IsBaseElement", this.IsBaseElement);

            // ---------------------------------------------------------------------
            // UserData：可选持久化
            // 约定：仅当 UserData 非空时写入，避免对 DXF/旧文件产生无意义字段。
            // ---------------------------------------------------------------------
            if (this.UserData != null && this.UserData.Count > 0)
                dict.Add("UserData", this.UserData);

            if (this is IComponentInstance com)
            {
                if (com.Definition != null)
                    dict.Add("ComponentId", com.Definition.Uuid);
                if (com.Transform3d != null && !com.Transform3d.IsIdentity())
                    dict.Add("Transform3d", com.Transform3d);

                // Parameter values are keyed by property definition id. Null values are skipped,
                // and materials are stored by their Uuid.
                var pvs = new Dictionary<int, object>();
                foreach (var it in com.Properties.Definition)
                {
                    object v = com.Properties.Values.GetValue(it);
                    if (v != null)
                    {
                        if (it.DataType == StorageType.Material)
                        {
                            v = (v as MaterialInfo).Uuid;
                        }
                        pvs.Add(it.Id, v);
                    }

                }
                dict.Add("ParameterValues", pvs);
            }
            if (this is IConnect con)
            {
                // Serializing has side effects. Each association records this element's Id in
                // UserIds, is initialized if it has no Id or document, and is registered in
                // Document.Associations, so Document must be set.
                dict.Add("Connectors", con.Connectors);
                var ids = new List<long>();
                foreach (var item in con.FromAssociations)
                {
                    item.UserIds.Add(this.Id);
                    if (item.Id == -1 || item.Document == null)
                        item.Initilize(this.Document);
                    ids.Add(item.Id);
                    if (!this.Document.Associations.ContainsKey(item.Id))
                        this.Document.Associations.Add(item.Id, item);
                }
                dict.Add("FromAssociations", ids);
                ids.Clear();
                foreach (var item in con.ToAssociations)
                {
                    item.UserIds.Add(this.Id);
                    if (item.Id == -1 || item.Document == null)
                        item.Initilize(this.Document);
                    ids.Add(item.Id);
                    if (!this.Document.Associations.ContainsKey(item.Id))
                        this.Document.Associations.Add(item.Id, item);
                }
                dict.Add("ToAssociations", ids);
            }
            // Roads are written whole. Their associations are only initialized and registered with
            // the document, and their ids are not listed separately.
            if (this is IConnectWithInternal conInter)
            {
                foreach (var cr in conInter.InternalConnects)
                    foreach (var item in cr.Road)
                    {
                        item.UserIds.Add(this.Id);
                        if (item.Id == -1 || item.Document == null)
                            item.Initilize(this.Document);
                        if (!this.Document.Associations.ContainsKey(item.Id))
                            this.Document.Associations.Add(item.Id, item);
                    }
                dict.Add("InternalConnects", conInter.InternalConnects);
                foreach (var cr in conInter.LibInternalConnects)
                    foreach (var item in cr.Road)
                    {
                        item.UserIds.Add(this.Id);
                        if (item.Id == -1 || item.Document == null)
                            item.Initilize(this.Document);
                        if (!this.Document.Associations.ContainsKey(item.Id))
                            this.Document.Associations.Add(item.Id, item);
                    }
                dict.Add("LibInternalConnects", conInter.LibInternalConnects);
            }
            // Embed associations are stored by id only, and each one is registered with the
            // document like the connect associations.
            if (this is IEmbed emb)
            {
                var ids = new List<long>();
                foreach (var item in emb.EmbedAssociations)
                {
                    item.UserIds.Add(this.Id);
                    if (item.Id == -1 || item.Document == null)
                        item.Initilize(this.Document);
                    ids.Add(item.Id);
                    if (!this.Document.Associations.ContainsKey(item.Id))
                        this.Document.Associations.Add(item.Id, item);
                }
                dict.Add("EmbedAssociations", ids);
            }
            if (this.ParameterProvider != null)
                dict.Add("ParameterProvider", this.ParameterProvider);
            if(this.ModelingFilter!=null)
                dict.Add("ModelingFilter", this.ModelingFilter);

            // The tag is always written, even when it is null.
            dict.Add("Tag", this.Tag);

            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Layer goes through its setter, which raises events and refreshes layerValue. The
            // other style fields are assigned directly without validation or case normalization.
            this.Layer = props.ContainsKey("Layer") ? props.GetString("Layer") : "0";
            this.color = props.ContainsKey("Color") ? props.GetString("Color") : "ByLayer";
            this.lineType = props.ContainsKey("LineType") ? props.GetString("LineType") : "ByLayer";
            this.lineTypeScale = props.ContainsKey("LineTypeScale") ? props.GetDouble("LineTypeScale") : 1;
            this.lineWeight = props.ContainsKey("LineWeight") ? props.GetString("LineWeight") : "ByLayer";
            this.transparency = props.ContainsKey("Transparency") ? props.GetString("Transparency") : "ByLayer";
            this.plotStyleName = props.ContainsKey("PlotStyleName") ? props.GetString("PlotStyleName") : "ByColor";
            // Visibility is set through its setter only when stored, so an absent key keeps the
            // current value.
            if (props.ContainsKey("Visible"))
                this.Visible = props.GetBool("Visible");
            if (props.ContainsKey("IsBaseElement"))
                this.IsBaseElement = props.GetBool("IsBaseElement");

            // ---------------------------------------------------------------------
            // UserData：可选反序列化
            // ---------------------------------------------------------------------
            if (props.ContainsKey("UserData"))
                this.UserData = props.GetDictionary("UserData");

            // Component parameters are restored by position from a list, or by id from a
            // dictionary. Both ways need com.Definition to be set already, because its
            // PropertyDefs2 drives the parsing.
            if (this is IComponentInstance com)
            {
                if (props.ContainsKey("Transform3d"))
                    com.Transform3d = props.GetTransform3("Transform3d");
                if (props.ContainsKey("ParameterValues"))
                {
                    var pvs = props["ParameterValues"];
                    if (pvs.Type == PropertyObjectType.List)
                    {
                        var l = props.GetParameterList("ParameterValues", com.Definition.PropertyDefs2);
                        for (int i = 0; i < l.Count; i++)
                        {
                            object v = l[i];
                            com.Properties.SetValue(i, v);
                        }
                    }       
                    else if (pvs.Type == PropertyObjectType.Dictionary)
                    {
                        foreach(var item in props.GetParameterDictionary("ParameterValues", com.Definition.PropertyDefs2))
                        {
                            com.Properties.SetValueById(item.Key, item.Value);
                        }
                    }
                }
            }
            if (this is IConnect con)
            {
                // A connector gets this element as host only when its stored hostId equals this
                // element's Id, so base.FromDictionary must have restored the Id first.
                con.Connectors.Clear();
                foreach (var item in props.GetObjects<ListEx<Connector>, Connector>("Connectors"))
                {
                    con.Connectors.Add(item);
                    if (item.hostId == this.Id)
                        item.Host = con;
                }
                con.FromAssociations.Clear();
                foreach (long id in props.GetLongArray<ListEx<long>>("FromAssociations"))
                {
                    // Only the Id is known at this point. These placeholder associations are
                    // swapped for loaded objects in ReadObjectRefs.
                    con.FromAssociations.Add(new ConnectAssociation() { Id = id });
                }
                con.ToAssociations.Clear();
                foreach (long id in props.GetLongArray<ListEx<long>>("ToAssociations"))
                {
                    con.ToAssociations.Add(new ConnectAssociation() { Id = id });
                }
            }
            if (this is IConnectWithInternal conInter)
            {
                conInter.InternalConnects.Clear();
                foreach (var item in props.GetObjects<ListEx<ConnectRoad>, ConnectRoad>("InternalConnects"))
                {
                    conInter.InternalConnects.Add(item);
                }
                conInter.LibInternalConnects.Clear();
                foreach (var item in props.GetObjects<ListEx<ConnectRoad>, ConnectRoad>("LibInternalConnects"))
                {
                    conInter.LibInternalConnects.Add(item);
                }
            }
            if (this is IEmbed emb)
            {
                emb.EmbedAssociations.Clear();
                foreach (long id in props.GetLongArray<ListEx<long>>("EmbedAssociations"))
                {
                    emb.EmbedAssociations.Add(new EmbedAssociation() { Id = id });
                }
            }
            if (props.ContainsKey("ParameterProvider"))
            {
                // A fresh provider bound to this element is created, then filled from the stored
                // properties.
                this.ParameterProvider = AlbeDor.Core.ParameterProvider.CreateProvider(this);
                props.SetObjectProperty("ParameterProvider", this.ParameterProvider);
            }

            if (props.ContainsKey("ModelingFilter"))
            {
                // The setter attaches the new filter to this element before it is filled from the
                // raw stored dictionary.
                this.ModelingFilter = new ModelingFilter(this);
                var v = props["ModelingFilter"].Value as Dictionary<string, PropertyObject>;
                this.ModelingFilter.FromDictionary( v);
            }
            if (props.ContainsKey("Tag"))
                this.Tag = props.GetString("Tag");
        }
        /// <summary>
        /// Must run after every object is loaded. Each placeholder is swapped for the object in
        /// objs with the same Id and matching type.
        /// </summary>
        public override void ReadObjectRefs<T>(ICollection<T> objs)
        {
            if (this is IConnect con)
            {
                foreach (Connector cr in con.Connectors)
                    cr.ReadObjectRefs(objs);
                ListEx<ConnectAssociation> fromAssociations = new ListEx<ConnectAssociation>();
                foreach (var item in con.FromAssociations)
                {
                    // An id with no matching object adds a null entry here, while the embed branch
                    // below drops such ids.
                    fromAssociations.Add(objs.FirstOrDefault(e => e is ConnectAssociation conAss && e.Id == item.Id) as ConnectAssociation);
                }
                con.FromAssociations.Clear();
                con.FromAssociations.AddRange(fromAssociations);
                ListEx<ConnectAssociation> toAssociations = new ListEx<ConnectAssociation>();
                foreach (var item in con.ToAssociations)
                {
                    toAssociations.Add(objs.FirstOrDefault(e => e is ConnectAssociation conAss && e.Id == item.Id) as ConnectAssociation);  
                }
                con.ToAssociations.Clear();
                con.ToAssociations.AddRange(toAssociations);
            }
            if (this is IConnectWithInternal conInter)
            {
                foreach (ConnectRoad road in conInter.InternalConnects)
                    road.ReadObjectRefs(objs);
                foreach (ConnectRoad road in conInter.LibInternalConnects)
                    road.ReadObjectRefs(objs);
            }
            if (this is IEmbed emb)
            {
                ListEx<EmbedAssociation> embedAssociations = new ListEx<EmbedAssociation>();
                foreach (var item in emb.EmbedAssociations)
                {
                    var obj = objs.FirstOrDefault(e => e is EmbedAssociation emdAss && e.Id == item.Id);
                    if (obj != null)
                        embedAssociations.Add(obj as EmbedAssociation);
                }
                emb.EmbedAssociations.Clear();
                emb.EmbedAssociations.AddRange(embedAssociations);

            }
        }
        #endregion

        /// <summary>
        /// The disposable returned by PushRenderContainerRef. It pops one entry, clears the
        /// AsyncLocal when the stack empties, and nulls its reference so that a second Dispose does
        /// nothing.
        /// </summary>
        private sealed class RenderContainerRefScope : System.IDisposable
        {
            private Stack<LcContainerRef> stack;

            public RenderContainerRefScope(Stack<LcContainerRef> stack)
            {
                this.stack = stack;
            }

            public void Dispose()
            {
                if (stack == null) return;
                if (stack.Count > 0)
                    stack.Pop();
                // Resetting to null lets the next push in this flow start a fresh stack.
                if (stack.Count == 0)
                    RenderContainerRefs.Value = null;
                stack = null;
            }
        }

        /// <summary>
        /// A shared do-nothing scope, returned when no container reference is pushed.
        /// </summary>
        private sealed class EmptyDisposable : System.IDisposable
        {
            public static readonly EmptyDisposable Instance = new EmptyDisposable();

            public void Dispose()
            {
            }
        }
    }
}
