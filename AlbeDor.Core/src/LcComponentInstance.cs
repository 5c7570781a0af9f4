/*
 * Models one placed component that takes its plan shape and 3D solids from a component
 * definition's providers. It holds its own parameter values, a 3D transform, an optional 2D matrix
 * and material overrides. Setters mostly call SetProps, which reaches SetProp; SetProp updates a
 * backing field or the parameter set, raises the before and after change events, and clears the
 * shape, solid and bounding-box caches. Solids are built on demand for each ModelOptions, from a
 * plug-in DLL or an embedded document, and are cached until ResetCache. Plan shapes come from
 * GetShapes, which transforms the provider's curves by the instance placement or projects the
 * solids when no curves exist. Clone, Copy, ToDictionary and FromDictionary carry the instance
 * state across copies and saved data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using System.Reflection;
using AlbeDor.Core.Component;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;
using AlbeDor.Compatibility;

namespace AlbeDor.Core
{
    /// <summary>
    /// Besides geometry, the class carries material lookups, snap points, connector extraction and
    /// model-data hooks, which subclasses can extend through the virtual members.
    /// </summary>
    public class LcComponentInstance : LcElement, IComponentInstance, IElement3d, ISolidMaterialObj
    {
        /// <summary>
        /// These ids choose a case in SetProp and GetProp. The XScale, YScale, TextContent and both
        /// RotationAngle setters pass an id found by name through GetPropId. Their SetProp cases
        /// therefore run only when the parameter definition gives that name the same id as the
        /// constant here.
        /// </summary>
        public const int PN_Definition = 10900;
        public const int PN_Position = 10901;
        public const int PN_Transform = 10902;
        public const int PN_XAngle = 10903;
        public const int PN_XScale = 4660;
        public const int PN_YScale = 4661;
        public const int PN_TextContent = 4662;
        public const int PN_RotationAngle_2d = 4663;
        public const int PN_RotationAngle_3d = 4664;
        public const int PN_ShapeName = 10904;
        public const int PN_SolidName = 10905;
        public const int PN_Name = 10906;
        public const int PN_InstanceTip = 10907;
        public const int PN_CuttingHeight = 10908;
        public const int PN_ViewScale = 10909;
        public const int PN_WipeCurves = 10910;
        public const int PN_XNormal = 10911;
        public const int PN_Matrix = 10912;
        public const int PN_Missing2DProjection = 10913;
        /// <summary>
        /// This is an optional 2D matrix, null by default. When it is set, GetShapes applies it to
        /// every curve, element and hatch, and the transform's tilt, mirror, rotation and position
        /// are not used.
        /// </summary>
        private Matrix3 _matrix3;
        public Matrix3 Matrix3
        {
            get { return _matrix3; }
            set
            {
                SetProps((PN_Matrix, value));
            }
        }

        /// <summary>
        /// SetProp reads this value back with a (double) unbox, so a direct SetProps call for
        /// PN_CuttingHeight must pass a boxed double; a boxed int would throw InvalidCastException.
        /// </summary>
        private double cuttingHeight = 1200; //剖切高度 mm 
        public double CuttingHeight
        {
            get { return cuttingHeight; }
            set
            {
                SetProps((PN_CuttingHeight, value));
            }
        }
        /// <summary>
        /// SetProp unboxes the PN_ViewScale value with (int), so direct SetProps calls must pass a
        /// boxed int.
        /// </summary>
        private int viewScale = 100;
        public int ViewScale
        {
            get { return viewScale; }
            set
            {
                SetProps((PN_ViewScale, value));
            }
        }
        /// <summary>
        /// This holds the instance placement, and Position reads straight through to it. The
        /// definition constructor builds it from Definition.Origin. The parameterless constructor
        /// does not set it.
        /// </summary>
        private Transform3d _transform3d;

        /// <summary>
        /// A set goes through PN_Position, which writes the vector into the existing transform
        /// object and calls Update, rather than swapping in a new transform.
        /// </summary>
        public Vector3 Position
        {
            get { return _transform3d.Position; }
            set
            {
                SetProps((PN_Position, value));
            }
        }

        /// <summary>
        /// The setter replaces the whole reference through PN_Transform. Code that edits the
        /// returned object in place does not go through SetProp, which is why PremulMatrix clones
        /// before it assigns.
        /// </summary>
        public Transform3d Transform3d
        {
            get { return _transform3d; }
            set
            {
                SetProps((PN_Transform, value));
            }
        }
        /// <summary>
        /// This is the accumulated X angle in degrees. SetProp rotates the matrix only by the
        /// difference between the new value and this one, about XNormal.
        /// </summary>
        private double _xAngle;
        /// <summary>
        /// 组件库的x角度，只读属性，实体旋转后除外
        /// </summary>
        public double XAngle
        {
            get
            {
                return _xAngle;
            }
            set
            {
                SetProps((PN_XAngle, value));
            }
        }
        /// <summary>
        /// 专业类型
        /// </summary>
        private string _major;
        /// <summary>
        /// The setter writes the field directly, with no change event and no cache reset.
        /// ToDictionary saves only this explicit value, not the fallback.
        /// </summary>
        public string Major
        {
            get
            {
                // The fallback order is the explicit value, then the definition category's Major,
                // then the definition's own Major. The result is null when all of these are null
                // or when Definition is null.
                return _major ?? Definition?.Category?.Major ?? Definition?.Major;
            }
            set
            {
                _major = value;
            }
        }

        /// <summary>
        /// SetProp writes this mirror of the parameter value, but the getter below reads the
        /// parameter set instead, so the two stay equal only through SetProp.
        /// </summary>
        private double _xScale;
        /// <summary>
        /// X轴比例
        /// </summary>
        public double XScale
        {
            // The value is read by the parameter name "XScale", so it depends on the parameter set
            // defining a property with that name.
            get
            {
                return Properties.GetValue<double>(nameof(XScale));
            }
            // When no parameter is named "XScale", GetPropId returns -1. SetProp then reaches its
            // default case, finds no definition with id -1 and returns false, so nothing is
            // stored.
            set { SetProps((GetPropId(nameof(XScale)), value)); }
        }

        private double _yScale;
        /// <summary>
        /// Y轴比例
        /// </summary>
        public double YScale
        {
            get
            {
                return Properties.GetValue<double>(nameof(YScale));
            }
            set { SetProps((GetPropId(nameof(YScale)), value)); }
        }

        /// <summary>
        /// The getter reads the parameter set, not this field. The field is only written alongside
        /// the parameter value in SetProp.
        /// </summary>
        private string _textContent = "";
        /// <summary>
        /// 文本内容
        /// </summary>
        public string TextContent
        {
            get
            {
                return Properties.GetValue<string>(nameof(TextContent));
            }
            set
            {
                SetProps((GetPropId(nameof(TextContent)), value));
            }
        }

        /// <summary>
        /// This value is in degrees. SetProp converts it with value / 180 * π before it builds the
        /// 2D rotation matrix.
        /// </summary>
        private double _rotationAngle_2d;
        /// <summary>
        /// 2d平面的绕z轴旋转角度
        /// </summary>
        public double RotationAngle_2d
        {
            get
            {
                return Properties.GetValue<double>(nameof(RotationAngle_2d));
            }
            set { SetProps((GetPropId(nameof(RotationAngle_2d)), value)); }
        }

        /// <summary>
        /// This value is in degrees. SetProp turns it into radians and passes it to Rotate about
        /// the insertion point.
        /// </summary>
        private double _rotationAngle_3d;
        /// <summary>
        /// 3d模型中的绕z轴旋转角度
        /// </summary>
        public double RotationAngle_3d
        {
            get
            {
                return Properties.GetValue<double>(nameof(RotationAngle_3d));
            }
            set
            {
                SetProps((GetPropId(nameof(RotationAngle_3d)), value));
            }
        }
        private Vector3 _xNormal = Vector3.XAxis;
        /// <summary>
        /// The rotation axis after 3d rotation, defaults to XAxis.
        /// </summary>
        public Vector3 XNormal { 
            get
            {
                return _xNormal;
            }
            // Setting a new axis keeps the X angle but moves its rotation onto the new axis; the
            // PN_XNormal case in SetProp does this.
            set
            {
                SetProps((PN_XNormal, value));
            }
        }

        /// <summary>
        /// Most geometry methods here read Definition.Shape2dProviders or Solid3dProviders
        /// directly, so Definition must be non-null before shapes, solids or connectors are asked
        /// for.
        /// </summary>
        private LcComponentDefinition _definition;
        /// <summary>
        /// 组件定义
        /// </summary>
        public LcComponentDefinition Definition
        {
            get
            {
                return _definition;
            }
            set
            {
                SetProps((PN_Definition, value));
            }
        }
        /// <summary>
        /// This selects the 2D provider by name. When it is null, empty or unmatched, the first
        /// provider in the definition is used.
        /// </summary>
        private string _shapeName;
        public string ShapeName
        {
            get { return _shapeName; }
            set
            {
                SetProps((PN_ShapeName, value));
            }
        }
        /// <summary>
        /// This selects the 3D provider by name, with the same fallback to the first provider.
        /// Changing it clears only the solid cache and the bounding box.
        /// </summary>
        private string _solidName;
        public string SolidName
        {
            get { return _solidName; }
            set
            {
                SetProps((PN_SolidName, value));
            }
        }
        /// <summary>
        /// Setting the name or InstanceTip calls RefreshDimTipAndName after the field changes.
        /// </summary>
        private string name;
        public string Name
        {
            get { return name; }
            set
            {
                SetProps((PN_Name, value));
            }
        }
        private string instanceTip;
        public string InstanceTip
        {
            get { return instanceTip; }
            set
            {
                SetProps((PN_InstanceTip, value));
            }
        }

        /// <summary>
        /// A plain auto-property with no change events. It is saved and loaded by key, and copied
        /// in Copy.
        /// </summary>
        public string NumberType { get; set; }

        /// <summary>
        /// The setter writes the field directly, without events or a cache reset. ToDictionary
        /// writes it only when it is true.
        /// </summary>
        private bool _crossLevelProjection;
        public bool CrossLevelProjection
        {
            get
            {
                return _crossLevelProjection;
            }
            set
            {
                _crossLevelProjection = value;
            }
        }

        /// <summary>
        /// This is the type symbol whose type parameters seed Properties. Assigning it replaces the
        /// whole parameter set.
        /// </summary>
        private LcComponentSymbol _symbol;

        public LcComponentSymbol Sysmbol
        {
            get
            {
                return _symbol;
            }
            set
            {
                // The early return on the same reference keeps any parameter values already edited
                // on this instance, because the set is not re-cloned.
                if (value == _symbol)
                {
                    return;
                }
                _symbol = value;
                if (_symbol != null)
                {
                    // The symbol's type parameters are cloned, so editing this instance does not
                    // change the symbol. Clearing the symbol rebuilds the parameters from the
                    // definition's defaults.
                    Properties = _symbol.TypeParameterSet.Clone();
                }
                else
                {
                    // Clearing the symbol needs a non-null Definition, because the new set is
                    // built from Definition.PropertyDefs.
                    Properties = new LcParameterSet(Definition.PropertyDefs);
                }
            }
        }

        /// <summary>
        /// ToDictionary always writes this list, even when it is empty. FromDictionary replaces it
        /// with the loaded list.
        /// </summary>
        public List<long> FusionMarkingIds { get; set; } = new List<long>(); //交集标注线的id

        public List<long> OcclusionMarkingIds { get; set; } = new List<long>(); //遮挡标注线的id

        public Dictionary<string, ReferencedManager> ReferencedManagers { get; set; } = new Dictionary<string, ReferencedManager>();

        /// <summary>
        /// This caches the 2D shape collection. GetShapes fills it, GetShapesToDraw passes it by
        /// ref to ComInsExt, and ResetCache, ClearShapes and the ShapeName and Missing2DProjection
        /// cases in SetProp set it to null.
        /// </summary>
        private Curve2dGroupCollection shapes;

        /// <summary>
        /// This is written only through PN_WipeCurves in SetProp, which also resets the caches.
        /// </summary>
        private WipeCurveCollection wipeCurves;

        /// <summary>
        /// This backs SolidMaterial2ds and is assigned directly, with no events. FromDictionary
        /// sets its Host and Name after loading.
        /// </summary>
        private LcSolidMaterials solidMaterial2ds;

        private LcSolidMaterials solidMaterial3ds;

        /// <summary>
        /// Each value is looked up by property name, and its id comes from the set's Definition
        /// list. The constructors and the Sysmbol setter replace the whole set.
        /// </summary>
        public LcParameterSet Properties { get; set; } = new LcParameterSet();
        /// <summary>
        /// Contour is used unless a loaded file stores another value. Changing this clears only the
        /// 2D shapes and the bounding box.
        /// </summary>
        private ProjectionMode _missing2DProjection = ProjectionMode.Contour;
        /// <summary>
        /// 缺失平面表达缺省设置
        /// </summary>
        public ProjectionMode Missing2DProjection
        {
            get
            {
                return _missing2DProjection;
            }
            set
            {
                SetProps((PN_Missing2DProjection, value));
            }
        }
        #region 3D

        /// <summary>
        /// Rt3DAction fills this lazily from LcDocument.Element3dActions. While it stays null, each
        /// read tries the lookup again.
        /// </summary>
        private object _action;

        /// <summary>
        /// This cache is keyed by ModelOptions through ModelOptionsComparer. Being concurrent lets
        /// GetSolids run from several threads, though GetOrAdd may run the factory more than once
        /// for one key and keep only one result.
        /// </summary>
        private ConcurrentDictionary<ModelOptions, Solid3dCollection> _solidsCache = new ConcurrentDictionary<ModelOptions, Solid3dCollection>(new ModelOptionsComparer());

        /// <summary>
        /// 有缓存通过ApplyTransform来延迟计算（transform，材料），这个过程可以缓存和共享
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        public Solid3dCollection GetSolids(ModelOptions options = null)
        {
            // Results are cached per ModelOptions, using ModelOptionsComparer to match keys. Every
            // caller gets a deep clone, so a caller can change the returned solids without
            // changing the cache. Any property change that affects geometry must call ResetCache.
            options = options ?? ModelOptions.Default;
            // When the definition has no solid provider, the factory stores null. Later calls with
            // equal options return null from the cache until ResetCache or a SolidName change
            // clears it.
            return _solidsCache.GetOrAdd(options, (_options) =>
            {
                var provider = GetCurSolidProvider();
                // The instance transform is passed as the parent transform, so plug-in solids come
                // back placed in world space. Only the solids are cached; the materials half of
                // the tuple is dropped.
                return provider != null ? CollectSolidInfos(provider, _options, Transform3d).Item1 : null;
            })?.DeepClone(); ;
        }

        /// <summary>
        /// 根据provider来取出实体信息
        /// </summary>
        /// <param name="solid3dProvider"></param>
        /// <param name="option"></param>
        /// <returns></returns>
        public (Solid3dCollection, List<MaterialInfo[]>) CollectSolidInfos(Solid3dProviderSource solid3dProvider, ModelOptions option, Transform3d parentTransform = null)
        {
            // The materials list runs parallel to the solids list, with one MaterialInfo[] added
            // for each solid added. Code that reads both depends on the indexes lining up.
            Solid3dCollection solids = new Solid3dCollection();
            var mats = new List<MaterialInfo[]>();
            // Only ExternalDll and EmbedDoc produce solids. Every other source type reaches the
            // final return with (null, null).
            switch (solid3dProvider.SourceType)
            {
                case GeometrySouceType.ExternalDll:
                    {
                        var provider = solid3dProvider.DllProvider;
                        // The plug-in builds solids from the definition, this instance's current
                        // parameter values and the options' solid creator. The returned list is
                        // then edited in place, one index at a time.
                        solids = provider.CreateSolid.Invoke(Definition, Properties, option.SolidCreator);

                        for (int i = 0; i < solids.Count; i++)
                        {
                            var solid = solids[i];
                            // For plug-in solids, the instance transform is applied only when a
                            // parent transform is passed in. A null parentTransform returns solids
                            // in the component's local space.
                            if (parentTransform != null)
                            {
                                // The mesh is rebuilt with the parent transform at the options'
                                // level of detail, so materials below are looked up on the placed
                                // solid.
                                solid = solid.CreateMeshWithTrans(parentTransform, option.LOD);
                            }
                            solids[i] = solid;
                            // Materials come from the solid's name and, for multi-group geometry,
                            // from its group names, so each solid contributes exactly one array.
                            var mat = GetSolidMaterials(solid);
                            mats.Add(mat);
                        }
                        return (solids, mats);
                    }
                // The embedded document's elements are updated in place with this instance's
                // parameters before they are walked, so the solids reflect the current values.
                case GeometrySouceType.EmbedDoc:
                    {
                        //应用模型空间中的主动态组件
                        ParamExecutor.ApplyComponentInstanceParameters(solid3dProvider.EmbedDoc, Definition, Properties, Document);

                        // Each top-level element is walked with the parent transform as its
                        // starting transform. Groups and container references inside it build up
                        // their own transforms in Traverse.
                        foreach (var item in solid3dProvider.EmbedDoc.ModelSpace.Elements)
                        {
                            Traverse(item, parentTransform,
                                (solid, transform) =>
                                {
                                    // Base elements inside the embedded document never become
                                    // solids.
                                    if (solid.IsBaseElement) return;
                                    // UpdateSolid rebuilds the solid after the parameters above
                                    // have been applied. GetSolid then returns geometry for the
                                    // requested options.
                                    solid.UpdateSolid();
                                    var s = solid.GetSolid(option);
                                    solids.Add(s.CreateMeshWithTrans(transform, option.LOD));
                                    // A solid without materials still gets one default
                                    // MaterialInfo, so the materials list stays as long as the
                                    // solids list.
                                    mats.Add(solid.Materials?.ToArray() ?? new MaterialInfo[] { new MaterialInfo() });
                                },
                                (cmc, transform) =>
                                {
                                    // Nested instances marked as base elements are skipped, the
                                    // same as solids.
                                    if ((cmc as LcElement).IsBaseElement) return;
                                    // Only LcComponentInstance is expanded here. Other
                                    // IComponentInstance implementations add nothing to either
                                    // list.
                                    if (cmc is LcComponentInstance ins)
                                    {
                                        // The nested instance uses its own ShapeName and SolidName
                                        // fallback rules to pick its provider.
                                        var provider = ins.GetCurSolidProvider();
                                        // A nested instance is collected with its own transform
                                        // as the parent, so its solids come back placed in the
                                        // container's space. The transform gathered while walking
                                        // the tree is applied afterwards.
                                        var results = ins.CollectSolidInfos(provider, option, ins.Transform3d);
                                        // When the nested instance has no usable provider, its
                                        // result is null and nothing is added, so the solid and
                                        // material lists keep the same length.
                                        if (results.Item1 != null)
                                        {
                                            results.Item1.ForEach(x =>
                                            {
                                                solids.Add(x.CreateMeshWithTrans(transform, option.LOD));
                                            });
                                            // The nested materials are appended in the same order
                                            // as the nested solids added just above.
                                            mats.AddRange(results.Item2);
                                        }
                                    }
                                });
                        }
                        return (solids, mats);
                    }
            }
            // This is reached only for source types without a case, and callers receive null for
            // both lists.
            return (null, null);
        }


        /// <summary>
        ///  返回组件当前显示实体生成者
        /// </summary>
        /// <returns></returns>
        public Shape2dProviderSource GetCurShapeProvider()
        {
            // The ShapeName fallback is handled in GetShapeProvider, so a null or stale name still
            // returns the first 2D provider when one exists.
            return GetShapeProvider(ShapeName);
        }

        /// <summary>
        /// The 2D matrix is widened to 4×4 and multiplied onto the existing transform's Matrix.
        /// This path does not go through SetProps or call ResetCache, unlike PremulMatrix.
        /// </summary>
        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            var mat = Transform3d.Matrix;
            Transform3d.Matrix = mat.MultiplyMatrices(matrix.ToMatrix4(), mat);
            return this;
        }

        /// <summary>
        /// 按shape名获取Shape生成器
        /// </summary>
        /// <param name="providerName">shape名称</param>
        /// <returns>返回提供器</returns>
        public Shape2dProviderSource GetShapeProvider(string providerName)
        {
            // Definition must be non-null, because both lookups read Definition.Shape2dProviders
            // directly.
            Shape2dProviderSource reqProvider = null;
            if (!string.IsNullOrEmpty(providerName))
            {
                // An empty name, or a name with no match, falls back to the first provider. If the
                // definition has no providers, the result is null.
                reqProvider = Definition.Shape2dProviders.FirstOrDefault(p => p.Name == providerName);

            }
            if (reqProvider == null)
            {
                // This runs both for an empty name and for a name that matched nothing.
                reqProvider = Definition.Shape2dProviders.FirstOrDefault();

            }
            return reqProvider;
        }


        /// <summary>
        /// 返回组件当前显示实体生成者
        /// </summary>
        /// <returns></returns>
        public Solid3dProviderSource GetCurSolidProvider()
        {
            // The result is null only when the definition lists no solid providers at all.
            // GetSolids and CollectSolidInfos depend on this.
            return GetSolidProvider(SolidName);
        }
        /// <summary>
        /// 按solid名获取Solid生成器
        /// </summary>
        /// <param name="providerName">solid名称</param>
        /// <returns>返回提供器</returns>
        public Solid3dProviderSource GetSolidProvider(string providerName)
        {
            Solid3dProviderSource reqProvider = null;
            if (!string.IsNullOrEmpty(providerName))
            {
                reqProvider = Definition.Solid3dProviders.FirstOrDefault(p => p.Name == providerName);

            }
            if (reqProvider == null)
            {
                reqProvider = Definition.Solid3dProviders.FirstOrDefault();
            }
            return reqProvider;
        }


        #endregion
        #region 公共方法
        /// <summary>
        /// This turns the drawn shapes into standalone elements. Only Arc2d and Line2d curves
        /// become elements; other curve kinds and any Elements or Hatchs in the groups produce
        /// nothing.
        /// </summary>
        public override List<LcElement> ExplodeLcElement()
        {
            List<LcElement> eles = new List<LcElement>();
            foreach (var curveGrp in GetShapesToDraw())
            {
                if (curveGrp != null)
                {
                    foreach (var item in curveGrp.Curve2ds)
                    {
                        // Both checks run for every curve. A curve matching neither type is
                        // skipped.
                        if (item is Arc2d)
                        {
                            LcArc arc = new LcArc();
                            // The curve is cloned, so the new element does not share geometry with
                            // the cached shapes.
                            arc.Curve = item.Clone();
                            arc.Initilize(Document);
                            // The midpoint is computed from a second clone of the arc and its
                            // start point, and the result is stored on the new element.
                            arc.Midp = arc.Getmidpoint(item.Clone() as Arc2d, (item as Arc2d).Startp);
                            eles.Add(arc);
                        }
                        if (item is Line2d)
                        {
                            LcLine line = new LcLine();
                            line.Curve = item.Clone();
                            line.Initilize(Document);
                            eles.Add(line);
                        }
                    }
                }
            }
            return eles;
        }

        /// <summary>
        /// 在组件实例中提取内嵌图形文档的连接点，以在本地坐标系中表示
        /// </summary>
        /// <returns></returns>
        public List<LcConnecter> GetLocalConnecters()
        {
            // The result is null when the definition has no 2D providers, or when the chosen solid
            // provider is not an embedded document.
            if (Definition.Shape2dProviders.Count > 0)
            {
                Solid3dProviderSource definitionEmbedDoc = null;
                if (!string.IsNullOrEmpty(SolidName))
                {
                    // Unlike GetSolidProvider, a SolidName that matches no provider gives null
                    // here instead of falling back to the first provider, so no connectors are
                    // returned.
                    definitionEmbedDoc = Definition.Solid3dProviders.FirstOrDefault(p => p?.Name == SolidName);

                }
                else
                {
                    definitionEmbedDoc = Definition.Solid3dProviders.FirstOrDefault();

                }
                if (definitionEmbedDoc != null &&
                                definitionEmbedDoc.SourceType == GeometrySouceType.EmbedDoc)
                {
                    // The list holds the embedded document's own connector objects, not copies.
                    // Callers that change them change the definition's document;
                    // GetWorldConnecters clones them first.
                    if (definitionEmbedDoc.EmbedDoc?.ModelSpace?.Elements?.Count > 0)
                        return definitionEmbedDoc?.EmbedDoc?.ModelSpace?.Elements?.Where(e => e is LcConnecter).Cast<LcConnecter>().ToList();
                }

            }
            return null;
        }
        /// <summary>
        ///  在组件实例中提取内嵌图形文档的连接点，以世界坐标系中表示
        /// </summary>
        /// <returns></returns>
        public List<LcConnecter> GetWorldConnecters()
        {
            // This returns null, not an empty list, when there are no local connectors.
            var connecters = GetLocalConnecters();
            List<LcConnecter> worldConnecters = new List<LcConnecter>();
            if (connecters != null && connecters.Count > 0)
            {
                // With an identity transform, only each connector's own rotation is applied.
                var isIdentity = Transform3d.IsIdentity();

                foreach (var cnt in connecters)
                {
                    // Each connector is cloned before it is changed, so the embedded document
                    // keeps its local values.
                    var cnn = cnt.Clone() as LcConnecter;
                    // The connector's own rotation is applied to its direction first, then the
                    // instance transform. Positions take only the instance matrix.
                    if (!cnn.Transform3d.OnlyTranslate())
                    {
                        cnn.Direction.ApplyEuler(cnn.Transform3d.Euler);
                    }
                    if (!isIdentity)
                    {
                        // The position takes the full instance matrix, including translation. The
                        // direction takes only the Euler rotation, so it stays a direction.
                        cnn.Position.ApplyMatrix4(Transform3d.Matrix);
                        cnn.Direction.ApplyEuler(Transform3d.Euler);
                    }
                    worldConnecters.Add(cnn);
                }
                return worldConnecters;
            }
            return null;
        }

        /// <summary>
        ///  递归遍历元素及其包含的子元素
        /// </summary>
        /// <param name="ele"></param>
        /// <param name="transform"></param>
        /// <param name="solidProcess">二维平面视图的实体遍历方法</param>
        /// <param name="comInsProcess">构件中的构件实例遍历方法</param>
        public void Traverse(LcElement ele, Transform3d transform, Action<LcSolid3d, Transform3d> solidProcess, Action<IComponentInstance, Transform3d> comInsProcess)
        {
            // Base elements are skipped at every level, including inside groups and containers.
            if (ele.IsBaseElement) return;
            if (ele is LcSolid3d solid)
            {
                // Solids get the current transform object itself, not a copy, and siblings at the
                // same level share it. The callback should not change it.
                solidProcess(solid, transform);
            }
            else
            {
                // The transform is cloned before it is multiplied. Without this, a container's
                // transform would leak into its sibling elements that share the caller's
                // transform.
                transform = transform?.Clone() ?? new Transform3d(null, null, null, null);
                if (ele is LcGroup grp)
                {
                    // A group adds no transform of its own. Its children share the clone made
                    // above.
                    foreach (var ele1 in grp.Elements)
                    {
                        Traverse(ele1, transform, solidProcess, comInsProcess);
                    }
                }
                else if (ele is LcContianerRef3 block3)
                {
                    // The 3D reference's transform is multiplied into the clone before its
                    // children are walked, so nesting builds up level by level.
                    transform.Multiply(block3.Transform3d);
                    if (block3.Container?.Elements != null)
                    {
                        if (block3.Container?.Elements.Count > 0)
                        {
                            foreach (var e in block3.Container.Elements)
                            {
                                Traverse(e, transform, solidProcess, comInsProcess);
                            }
                        }
                    }
                }
                else if (ele is LcContainerRef block)
                {
                    //transform矩阵 = 容器插入 * 容器内的矩阵
                    var instransform = new Transform3d(null, null, null, null);

                    // A 2D container reference adds only its insertion point and its Z rotation
                    // taken from its matrix. Any scale in the block matrix is not carried into 3D.
                    instransform.Position.Copy(block.InsertPoint);
                    // Example: a block inserted at (1000, 500) with its matrix turned 90° adds a
                    // move to (1000, 500, 0) and that Z angle to the running transform.
                    instransform.Euler.Z = block.Matrix.GetAngle();
                    transform.Multiply(instransform);
                    // Container and its Elements must be non-null here, because this loop reads
                    // them without the checks the 3D branch makes.
                    foreach (var item in block.Container.Elements)
                    {
                        Traverse(item, transform, solidProcess, comInsProcess);
                    }
                }
                else if (ele is IComponentInstance ins)
                {
                    // Component instances are not walked further here. The callback decides how to
                    // expand them, as CollectSolidInfos does through recursion.
                    comInsProcess(ins, transform);
                }

            }
        }

        #endregion
        #region Trans三维操作

        /// <summary>
        /// This returns one MaterialInfo for each geometry group, or a single entry when there is
        /// at most one group.
        /// </summary>
        public MaterialInfo[] GetSolidMaterials(Solid3d solid)
        {
            // When the geometry has several groups, each group takes its own material. If the
            // group's material source ranks above the whole solid's source in MaterialFrom order,
            // the solid-level material replaces it.
            if (solid.Geometry.Groups?.Length > 1)
            {
                (MaterialFrom resFrom, MaterialInfo matInfo) solidMat = GetSolidMaterial3d(solid.Name);
                // Group materials are looked up by each group's name, so the array keeps the
                // groups' order.
                return solid.Geometry.Groups.Select(g =>
                {
                    (MaterialFrom resFrom, MaterialInfo matInfo) res = GetSolidMaterial3d(g.Name);
                    // The comparison relies on the numeric order of MaterialFrom values. When the
                    // solid's source ranks equal or lower, the group keeps its own material.
                    if(res.resFrom > solidMat.resFrom)
                    {
                        res = solidMat;
                    }
                    return res.matInfo;
                }).ToArray();
            }
            else
            {
                // This branch also covers a null Groups array, because a null Length fails the > 1
                // test.
                return new MaterialInfo[] {GetSolidMaterial3d(solid.Name).Item2};
            }

        }

        #endregion
        #region Trans二维操作

        /// <summary>
        /// The same lock object goes by ref into ComInsExt.GetShapesToDraw and is locked in
        /// GetCurves while shapes are read.
        /// </summary>
        private object lckShapeObj = new object();

        /// <summary>
        /// 获得绘制形状 将metaData转成
        /// </summary>
        /// <returns>返回绘制形状</returns>  
        public Curve2dGroupCollection GetShapesToDraw()
        {
            // The cache field goes by ref, so the helper can fill it or reuse it.
            return ComInsExt.GetShapesToDraw(this, ref lckShapeObj, ref shapes);
        }
        /// <summary>
        /// Only the 2D shape cache is cleared. Solids and the bounding box stay, unlike ResetCache.
        /// </summary>
        public void ClearShapes()
        {
            shapes = null;
        }

        /// <summary>
        /// 返回平面2d shape
        /// </summary>
        /// <returns></returns>
        public Curve2dGroupCollection GetShapes()
        {
            // isInit marks shapes projected from solids, which are already in world position and
            // skip the placement loop below.
            Curve2dGroupCollection shape = null;
            bool isInit = false;
            // Providers from Shape2dProviders take priority. The ShapeProviders dictionary is used
            // only when that list is empty.
            if (Definition.Shape2dProviders.Count > 0)
            {
                Shape2dProviderSource reqProvider = null;
                if (!string.IsNullOrEmpty(ShapeName))
                {
                    // The null-conditional Name lets null provider entries sit in the list without
                    // throwing.
                    reqProvider = Definition.Shape2dProviders.FirstOrDefault(p => p?.Name == ShapeName);
                }
                if (reqProvider != null)
                {
                    shape = GetEmbedShape2d(reqProvider);
                }
                else
                {
                    var reqProvider1 = Definition.Shape2dProviders.FirstOrDefault();
                    shape = GetEmbedShape2d(reqProvider1);
                }
            }
            else if (ShapeName != null && Definition.ShapeProviders.ContainsKey(ShapeName))
            {
                // The ShapeProviders entry gets the current parameters and a creator that points
                // back to this instance.
                shape = this.Definition.ShapeProviders[ShapeName].CreateShape(Properties, new ShapeCreator() { ComIns = this });
            }
            // When no 2D shape exists, or it has no curves, the plan view is projected from the 3D
            // solids instead. Projected shapes are already in world position, so the transform
            // step below is skipped.
            if (shape == null || shape.Sum(curveGrp => curveGrp.Curve2ds.Count(c => c != null)) == 0)
            {
                var shape1 = new Curve2dGroupCollection();
                // GetSolids returns a deep clone, so the projection may change these solids
                // without touching the cache.
                var solids = GetSolids(null);
                var solidProvider = this.GetCurSolidProvider();
                // A solid provider must exist here, because its SourceType is read without a null
                // check.
                if (solidProvider.SourceType == GeometrySouceType.EmbedDoc)
                {
                    var projection = ComInsExt.GetPlaneProjectionResult(this, solids, null);
                    shape1.AddRange(projection);
                }
                else if (solids != null && solids.Count > 0)
                {
                    // Solids without geometry are left out before projection. The EmbedDoc branch
                    // above passes the collection unfiltered.
                    var planeProjection = ComInsExt.GetPlaneProjectionResult(this, solids.Where(s => s.Geometry != null), null);

                    shape1.AddRange(planeProjection.AsEnumerable());
                }
                // Setting this flag ensures that projected curves are not moved a second time by
                // the placement loop.
                isInit = true;
                shape = shape1;
            }
            // Every curve, element and hatch is changed in place. Because the provider produced
            // fresh clones, the definition's geometry is left as it is.
            if (!isInit)
            {
                foreach (var shapes in shape)
                {
                    if (shapes.Curve2ds?.Count > 0)
                    {
                        foreach (Curve2d item in shapes.Curve2ds)
                        {
                            // A stored 2D matrix takes priority over everything else. When it is
                            // set, the Euler angles, mirroring and position are ignored for that
                            // curve.
                            if (this.Matrix3 != null)
                            {
                                item.ApplyMatrix(Matrix3);
                                continue;
                            }
                            // With a tilt about X or Y, curves are sent through the full 3D matrix
                            // and flattened back to 2D. Circles are only moved, and polygons are
                            // left as they are.
                            if (Transform3d.Euler.X != 0 || Transform3d.Euler.Y != 0)
                            {
                                if(item is Polygon2d)continue;                               

                                if (item is Circle2d circle)
                                {
                                    // For circles on a tilted instance, only a move is applied.
                                    // The offset is where the local origin lands under the full 3D
                                    // matrix, taken in 2D.
                                    var position = new Vector3().ApplyMatrix4(Transform3d.Matrix);
                                    var pCenter = circle.Center.ToVector3().ApplyMatrix4(Transform3d.Matrix);
                                    // The move goes from (0,0) to that landing point. For example,
                                    // a transform placing the origin at (500, 300, 0) shifts the
                                    // circle by (500, 300).
                                    var moveMat = Matrix3.GetMove(new Vector2(), position.ToVector2());
                                    item.ApplyMatrix(moveMat);
                                }
                                else
                                {
                                    var curve3d = item.ToCurve3d().ApplyMatrix4(Transform3d.Matrix);
                                    item.Copy(curve3d.ToCurve2d()); 
                                }
                                
                                continue;
                            }
                            // In the plain case the order is mirror, then rotate about the origin,
                            // then translate. Changing this order would place mirrored shapes
                            // wrongly.
                            if (Transform3d.IsMirror)
                            {
                                // Only one axis is mirrored. With scales (-1, -1) only the X
                                // branch runs, and the curve is mirrored across the Y axis before
                                // rotation.
                                if (Transform3d.Scales.X < 0)
                                {
                                    item.Mirror(new Vector2(), new Vector2(0, 1));
                                }
                                else if (Transform3d.Scales.Y < 0)
                                {
                                    item.Mirror(new Vector2(), new Vector2(1, 0));
                                }
                            }
                            // The rotation is about the local origin, which the base-point
                            // adjustment in GetEmbedShape2d makes the insertion point.
                            item.RotateAround(new Vector2(), Transform3d.Euler.Z);
                            item.Translate(Transform3d.Position.X, Transform3d.Position.Y);

                        }
                    }
                    // Elements have their own transform path. When the instance is tilted, they
                    // are only rotated by Euler.Z and translated, with no 3D projection.
                    if (shapes.Elements?.Count > 0)
                    {
                        foreach (LcElement item in shapes.Elements)
                        {
                            if (this.Matrix3 != null)
                            {
                                item.ApplyMatrix(Matrix3);
                                continue;
                            }
                            // The X and Y tilt is ignored for elements and hatches. Only the Z
                            // turn and the position carry over.
                            if (Transform3d.Euler.X != 0 || Transform3d.Euler.Y != 0)
                            {
                                item.Rotate(new Vector2(), Transform3d.Euler.Z);
                                item.Translate(Transform3d.Position.X, Transform3d.Position.Y);
                                continue;
                            }
                            if (Transform3d.IsMirror)
                            {
                                if (Transform3d.Scales.X < 0)
                                {
                                    item.Mirror(new Vector2(), new Vector2(0, 1));
                                }
                                else if (Transform3d.Scales.Y < 0)
                                {
                                    item.Mirror(new Vector2(), new Vector2(1, 0));
                                }
                            }
                            item.Rotate(new Vector2(), Transform3d.Euler.Z);
                            item.Translate(Transform3d.Position.X, Transform3d.Position.Y);
                        }
                    }
                    // Hatches follow the same rules as the elements above: the matrix first, then
                    // tilt, mirror, rotate and translate.
                    if (shapes.Hatchs?.Count > 0)
                    {
                        foreach (LcHatch hatch in shapes.Hatchs)
                        {
                            if (this.Matrix3 != null)
                            {
                                hatch.ApplyMatrix(Matrix3);
                                continue;
                            }
                            if (Transform3d.Euler.X != 0 || Transform3d.Euler.Y != 0)
                            {
                                hatch.Rotate(new Vector2(), Transform3d.Euler.Z);
                                hatch.Translate(Transform3d.Position.X, Transform3d.Position.Y);
                                continue;
                            }
                            if (Transform3d.IsMirror)
                            {
                                if (Transform3d.Scales.X < 0)
                                {
                                    hatch.Mirror(new Vector2(), new Vector2(0, 1));
                                }
                                else if (Transform3d.Scales.Y < 0)
                                {
                                    hatch.Mirror(new Vector2(), new Vector2(1, 0));
                                }
                            }
                            hatch.Rotate(new Vector2(), Transform3d.Euler.Z);
                            hatch.Translate(Transform3d.Position.X, Transform3d.Position.Y);
                        }
                    }

                }
            };
            // The freshly built collection becomes the cache that GetShapesToDraw hands out.
            shapes = shape;
            return shape;
        }

        /// <summary>
        /// 返回组件的curve列表，当绘制组件时调用的接口，获取展示的curves
        /// </summary>
        /// <returns></returns>
        public override Curve2d[] GetCurves()
        {
            // The result is a new array of cloned curves, so callers may change it freely.
            List<Curve2d> curves = new List<Curve2d>();
            lock (lckShapeObj)
            {
                // Groups with OnlyForHatch set are skipped. Only Curve2ds are collected, not
                // Elements or Hatchs.
                curves.AddRange(GetShapesToDraw().Where(cg => !cg.OnlyForHatch)
                .SelectMany(cg => cg.Curve2ds.Select(c => c.Clone())));
            }
            return curves.ToArray();
        }

        /// <summary>
        /// 应用默认调整规则处理图形
        /// </summary>
        public Curve2dGroup GetWindowDoorCustomShapes(Shape2dProviderSource shape2dProvider, LcCurve2d curveEle, Box2 totalBox)
        {
            // Both the element and its curve are cloned, so the embedded document's curve is never
            // stretched in place.
            var cloneEle = curveEle.Clone() as LcCurve2d;
            var cloneCurve = curveEle.Curve.Clone();
            // Curves that cannot be edited, or a provider with XStretching equal to -1, are
            // returned unchanged as a clone.
            if (!(curveEle is IComponentEdit) || shape2dProvider.XStretching == -1)
            {
                return new Curve2dGroup()
                {
                    Curve2ds = new ListEx<Curve2d>() { cloneCurve }
                };
            }
            // These defaults hold unless the instance implements IWindowDoorDim. With a width of
            // 0, a window is stretched to a box of zero width.
            double instanceWidth = 0;
            double instanceThick = 200;
            double wallThick = 200;
            bool instanceIsNear = true;
            bool instanceIsLeft = false;
            // Thickness and side flags are read here. Only width and wall thickness affect the
            // shape below.
            if (this is IWindowDoorDim doorDimCom)
            {
                instanceWidth = doorDimCom.InstanceWidth;
                instanceThick = doorDimCom.InstanceThick;
                wallThick = doorDimCom.WallThick;
                instanceIsNear = doorDimCom.InstanceIsNear;
                instanceIsLeft = doorDimCom.InstanceIsLeft;
            }
            //Build the default rectangle
            int widthDoor = 600;
            // The door box is 600 wide. It is 2000 tall, or twice the instance width once that
            // width is over 1000. For example, a width of 1200 gives 2400.
            double heightDoor = instanceWidth > 1000 ? instanceWidth * 2 : 2000;
            // widthDoor / 2 uses integer division, giving 300. With the default height the door
            // box runs from (-300, -1000) to (300, 1000).
            Box2 door = new Box2().SetFromPoints(new Vector2[] { new Vector2(-widthDoor / 2, -heightDoor / 2), new Vector2(widthDoor / 2, heightDoor / 2) });
            Vector2 bottomLeftDoor = door.LeftBottom;
            Vector2 topLeftDoor = door.LeftTop;
            Vector2 bottomRightDoor = door.RightBottom;
            // This is also the reference wall thickness. A wall of 200 means no thickness scaling.
            int widthWindow = 200;
            // The window box spans the instance width and is a fixed 200 deep, from -100 to 100.
            // It is the target that the stretched ends are moved to.
            Box2 window = new Box2().SetFromPoints(new Vector2[] { new Vector2(-instanceWidth / 2, -100), new Vector2(instanceWidth / 2, 100) });
            //Non door window rectangle
            if (Definition.CategoryName.Contains("窗"))
            {
                // The curve's category name contains the window character. totalBoxClone is the
                // box that is compared with the target window box.
                var totalBoxClone = totalBox.Clone();
                //Rectangular equal arc transformation
                if (!MathEx.FloatEQ(wallThick, widthWindow, 1e-08))
                {
                    // Example: a wall of 240 gives a scale of 1.2. The element and the box are
                    // both scaled about the origin, so their edges stay matched.
                    double scale = wallThick / widthWindow;
                    cloneEle.Scale(new Vector2(), scale);

                    // The box is scaled as a polygon and rebuilt from its points, so later
                    // comparisons use the scaled extents.
                    var polygon2d = totalBox.ToPolygon();
                    var scaleMatrix = (new Matrix3()).MakeScale(scale, scale);
                    polygon2d.ApplyMatrix(scaleMatrix);
                    totalBoxClone = new Box2().SetFromPoints(polygon2d.Points);

                }
                //Determine the boundaries where the left and right sides need to be fixed
                var halfStretchVec = Vector2.UnitX * widthDoor * (0.5 + shape2dProvider.XStretching / widthDoor);
                // The split line sits at -300 + 300 + XStretching. With XStretching of 50 it is at
                // x = 50, so leftBox covers -300 to 50 and rightBox covers 50 to 300.
                var bottomMidDoor = bottomLeftDoor.Clone().Add(halfStretchVec);
                var topMidDoor = topLeftDoor.Clone().Add(halfStretchVec);


                // Only curve points inside each box are moved by the matching Stretch call, so
                // each end moves on its own.
                Box2 leftBox = new Box2().SetFromPoints(new Vector2[] { bottomLeftDoor, topMidDoor });
                Box2 rightBox = new Box2().SetFromPoints(new Vector2[] { bottomMidDoor, door.RightTop });
                //Two ends stretch
                if (!MathEx.FloatEQ(window.LeftBottom.X - totalBoxClone.LeftBottom.X, 0, 1e-08))
                {
                    (cloneEle as IComponentEdit).Stretch(leftBox, new Vector2(window.LeftBottom.X - totalBoxClone.LeftBottom.X, 0));
                }
                // Example: with a width of 1500 the window edge is at 750. If the scaled box ends
                // at 120, the right part is stretched by 630 in X.
                if (!MathEx.FloatEQ(window.RightBottom.X - totalBoxClone.RightBottom.X, 0, 1e-08))
                {
                    (cloneEle as IComponentEdit).Stretch(rightBox, new Vector2(window.RightBottom.X - totalBoxClone.RightBottom.X, 0));
                }

            }
            else if (Definition.CategoryName.Contains("门"))
            {
                //The door has no stretching boundary, just scale
                cloneEle.Scale(new Vector2(), instanceWidth / totalBox.Width);
            }
            // For doors the returned curve has been scaled uniformly by width over box width; for
            // example 900 / 600 gives 1.5. For other categories the clone is returned as it is.
            return new Curve2dGroup()
            {
                Curve2ds = new ListEx<Curve2d>() { cloneEle.Curve }
            };
        }

        /// <summary>
        /// 从二维图形生成器获取平面shape
        /// </summary>
        /// <param name="shape2dProvider">shape2d的生成器</param>
        /// <returns>返回shape</returns>
        private Curve2dGroupCollection GetEmbedShape2d(Shape2dProviderSource shape2dProvider)
        {
            // The base point is remembered while the elements are scanned and applied once at the
            // end to all collected curves.
            Curve2dGroupCollection shape = null;
            LcBasePoint basePoint = null;

            // Source types other than EmbedDoc and ExternalDll leave the shape null, and the
            // method returns null.
            switch (shape2dProvider.SourceType)
            {
                case GeometrySouceType.EmbedDoc:
                    // Each top-level curve, block reference child and hatch becomes its own group,
                    // so styles can differ from group to group.
                    shape = new Curve2dGroupCollection();
                    // The bounding box of all top-level curves is shared by every door and window
                    // adjustment below, so all curves are stretched against the same extents.
                    var totalBox = Curve2d.CalCurvesBoundBox(shape2dProvider.EmbedDoc.ModelSpace.Elements.Where(x => x is LcCurve2d).Select(x => x.GetCurve()).ToList());
                    List<LcAttributeDefinition> attributeDefs = new List<LcAttributeDefinition>();
                    // Elements are taken in model-space order, which sets the order of groups in
                    // the result.
                    foreach (var item in shape2dProvider.EmbedDoc.ModelSpace.Elements)
                    {
                        if (item is LcCurve2d curveEle)
                        {
                            Curve2dGroup curve2dGroup = new Curve2dGroup();
                            // The door and window test uses the definition's category name, not
                            // the curve's own data.
                            if (Definition.CategoryName.Contains("门") || Definition.CategoryName.Contains("窗"))
                            {
                                curve2dGroup = GetWindowDoorCustomShapes(shape2dProvider, curveEle, totalBox);
                            }
                            else
                            {
                                curve2dGroup = new Curve2dGroup() { Curve2ds = new ListEx<Curve2d>() { curveEle.Curve.Clone() } };
                            }
                            shape.Add(curve2dGroup);
                        }
                        else if (item is LcBasePoint pnt)
                        {
                            // If there are several base points, the last one in model-space order
                            // wins.
                            basePoint = pnt;
                        }
                        else if (item is LcBlockRef blockRef)
                        {
                            // GetBlockElements returns clones with nested block matrices already
                            // applied, plus the block reference's attributes.
                            foreach (var ele in GetBlockElements(blockRef))
                            {
                                //组件构成图形最外层是线框
                                if (ele is LcCurve2d child)
                                {
                                    Curve2dGroup curve2dGroup = new Curve2dGroup();
                                    if (Definition.CategoryName.Contains("门") || Definition.CategoryName.Contains("窗"))
                                    {
                                        curve2dGroup = GetWindowDoorCustomShapes(shape2dProvider, child, totalBox);
                                    }
                                    else
                                    {
                                        curve2dGroup = new Curve2dGroup() { Curve2ds = new ListEx<Curve2d>() { child.Curve.Clone() } };
                                    }
                                    // When the block reference uses ByLayer, its layer's style is
                                    // copied onto the group, because the curves are drawn apart
                                    // from the block.
                                    if (blockRef.Color == "ByLayer")
                                    {
                                        LcRenderStyle2d renderStyle = new LcRenderStyle2d();
                                        var layer = blockRef.GetLayerValue();
                                        renderStyle.Color = new Color().Set(layer.Color);
                                        renderStyle.LayerName = layer.Name;
                                        renderStyle.LineTypeName = layer.LineTypeName;
                                        renderStyle.Transparency = layer.Transparency;
                                        curve2dGroup.Style = renderStyle;
                                    }
                                    shape.Add(curve2dGroup);
                                }
                                else if (ele is LcAttributeRef ar)
                                {
                                    // The attribute is cloned and initialised against the embedded
                                    // document, so it can look up that document's layers and
                                    // styles.
                                    var arClone = ar.Clone();
                                    arClone.Initilize(shape2dProvider.EmbedDoc);
                                    // The group has an empty curve list and carries the attribute
                                    // in Elements. Only Curve2ds are moved by the base point
                                    // below.
                                    var curve2dGroup = new Curve2dGroup() { Curve2ds = new ListEx<Curve2d>() };
                                    curve2dGroup.Elements = new ListEx<LcElement>() { arClone };

                                    // This second clone is never used later in the method.
                                    var arClClone = ar.Clone();
                                    // An attribute on layer "0" takes the block reference's layer
                                    // style. An attribute on another layer with ByLayer color
                                    // takes its own layer style.
                                    if (ar.Layer == "0")
                                    {
                                        // 获取块引用中设置的图层颜色
                                        // 若块引用中组件的属性层设置为0层，则按照块引用中的设置属性块颜色
                                        LcRenderStyle2d renderStyle = new LcRenderStyle2d();
                                        var layer = blockRef.GetLayerValue();
                                        renderStyle.Color = new Color().Set(layer.Color);
                                        renderStyle.LayerName = layer.Name;
                                        renderStyle.LineTypeName = layer.LineTypeName;
                                        renderStyle.Transparency = layer.Transparency;
                                        curve2dGroup.Style = renderStyle;
                                    }
                                    else if (ar.Color == "ByLayer")
                                    {
                                        // 获取属性自身的图层颜色
                                        LcRenderStyle2d renderStyle = new LcRenderStyle2d();
                                        var layer = ar.GetLayerValue();
                                        renderStyle.Color = new Color().Set(layer.Color);
                                        renderStyle.LayerName = layer.Name;
                                        renderStyle.LineTypeName = layer.LineTypeName;
                                        renderStyle.Transparency = layer.Transparency;
                                        curve2dGroup.Style = renderStyle;
                                    }
                                    shape.Add(curve2dGroup);
                                }
                                else if (ele is LcSolid attrSolid)
                                {
                                    var attrSolidClone = attrSolid.Clone();
                                    attrSolidClone.Initilize(shape2dProvider.EmbedDoc);
                                    var curve2dGroup = new Curve2dGroup() { Curve2ds = new ListEx<Curve2d>() };
                                    curve2dGroup.Elements = new ListEx<LcElement>() { attrSolidClone };
                                    if (attrSolid.Layer == "0")
                                    {
                                        // 获取块引用中设置的图层颜色
                                        // 若块引用中组件的属性层设置为0层，则按照块引用中的设置属性块颜色
                                        LcRenderStyle2d renderStyle = new LcRenderStyle2d();
                                        var layer = blockRef.GetLayerValue();
                                        renderStyle.Color = new Color().Set(layer.Color);
                                        renderStyle.LayerName = layer.Name;
                                        renderStyle.LineTypeName = layer.LineTypeName;
                                        renderStyle.Transparency = layer.Transparency;
                                        curve2dGroup.Style = renderStyle;
                                    }
                                    else if (attrSolid.Color == "ByLayer")
                                    {
                                        // 获取属性自身的图层颜色
                                        LcRenderStyle2d renderStyle = new LcRenderStyle2d();
                                        var layer = attrSolid.GetLayerValue();
                                        renderStyle.Color = new Color().Set(layer.Color);
                                        renderStyle.LayerName = layer.Name;
                                        renderStyle.LineTypeName = layer.LineTypeName;
                                        renderStyle.Transparency = layer.Transparency;
                                        curve2dGroup.Style = renderStyle;
                                    }
                                    shape.Add(curve2dGroup);
                                }
                            }
                        }
                        else if (item is LcHatch hatch)
                        {
                            // The hatch is cloned into a group with empty curves. GetShapes
                            // transforms it through the Hatchs path.
                            var curveGrp = new Curve2dGroup();
                            curveGrp.Curve2ds = new ListEx<Curve2d>();
                            curveGrp.Hatchs = new ListEx<LcHatch>();
                            curveGrp.Hatchs.Add(hatch.Clone() as LcHatch);
                            shape.Add(curveGrp);
                        }
                    }
                    break;
                case GeometrySouceType.ExternalDll:
                    // The plug-in receives the current parameters and a creator that points back
                    // to this instance.
                    shape = shape2dProvider.DllProvider.CreateShape(Properties, new ShapeCreator() { ComIns = this });
                    break;
            }
            //基点调整
            if (basePoint != null)
            {
                // Curves are shifted so the embedded base point becomes the local origin. Only
                // Curve2ds are shifted; Elements and Hatchs in the groups are not.
                var negBasePoint = basePoint.Point.Clone().Negate();
                // Groups made from hatches or attributes have empty curve lists, so they are not
                // moved here.
                foreach (var curveGrp in shape)
                {
                    // Example: with a base point at (500, 200), a line from (500, 200) to (1500,
                    // 200) becomes (0, 0) to (1000, 0).
                    foreach (var item in curveGrp.Curve2ds)
                    {
                        //根据基点重新计算shape
                        item.Translate(negBasePoint);
                    }
                }
            }
            // The result is a new collection each time. Callers, including GetShapes, change it in
            // place.
            return shape;
        }

        public ElementCollection GetBlockElements(LcBlockRef blockRef)
        {
            // The elements come back flattened, with every nested matrix already applied.
            ElementCollection result = new ElementCollection();
            // The recursion starts from the reference's own matrix, so top-level block contents
            // are placed as this reference places them.
            RecurseBlock(blockRef, blockRef.Matrix, result);
            //所有组件库中的Attribute属性都应该显示出来
            if (blockRef.AttributeCollection.Count() > 0)
            {
                // The reference's own attributes are cloned without any matrix, so they keep the
                // positions stored on them.
                foreach (var item in blockRef.AttributeCollection)
                {
                    result.Add(item.Clone());
                }
            }
            return result;
        }

        /// <summary>
        /// This is static and uses only the block data passed in. Results go into the shared
        /// collection in traversal order.
        /// </summary>
        private static void RecurseBlock(LcBlockRef br, Matrix3 currentMat, ElementCollection eles)
        {

            // A reference with no block adds nothing and ends that branch of the recursion.
            if (br.Block != null)
            {
                // The nested reference itself is not added, only its contents and attributes.
                foreach (var ele in br.Block.Elements)
                {
                    if (ele is LcBlockRef br1)
                    {
                        // The nested block's matrix is multiplied by the parent's matrix, so the
                        // effect builds up through each level of nesting. Attribute definitions
                        // are left out; their filled-in attributes are added instead.
                        var newMat = br1.Matrix.Clone().Multiply(currentMat);
                        if (br1.AttributeCollection.Count() > 0)
                        {
                            foreach (var item in br1.AttributeCollection)
                            {
                                eles.Add(item.Clone());
                            }
                        }
                        RecurseBlock(br1, newMat, eles);
                    }
                    else if (!(ele is LcAttributeDefinition))
                    {
                        // Each plain element is cloned and then moved by the accumulated matrix,
                        // so the block definition stays unchanged.
                        var newEle = ele.Clone().ApplyMatrix(currentMat);
                        eles.Add(newEle);
                    }
                }
            }
        }

        /// <summary>
        /// The lookup key is the element Type. With a null Type, the result is always null.
        /// </summary>
        public object Rt3DAction
        {
            get
            {
                if (_action == null && Type != null)
                {
                    LcDocument.Element3dActions.TryGetValue(Type, out _action);
                }
                return _action;
            }
        }
        #endregion
        #region IElement3d

        /// <summary>
        /// Assigning goes through PN_WipeCurves, which resets the caches. AddWipeCurves and
        /// ClearWipeCurves use a shared helper instead.
        /// </summary>
        public WipeCurveCollection WipeCurves
        {
            get
            {
                return wipeCurves;
            }
            set
            {
                SetProps((PN_WipeCurves, value));
            }
        }
        public void AddWipeCurves(IEnumerable<Curve2d> curves)
        {
            // The shared helper receives this instance and works on its wipe curves.
            FrameworkComponentMethods.AddWipeCurves(this, curves);
        }
        public void ClearWipeCurves()
        {
            FrameworkComponentMethods.ClearWipeCurves(this);
        }

      
        #endregion
        #region public

        private ListEx<Vector3> snap3dPoints;
        /// <summary>
        /// The points are computed on first read and kept. ResetCache does not clear them;
        /// ResetSnap3dPoints does.
        /// </summary>
        public ListEx<Vector3> Snap3dPoints
        {
            get
            {
                if(snap3dPoints == null)
                {
                    snap3dPoints = GetSnap3dPoint();
                }
                return snap3dPoints;
            }
        }
        /// <summary>
        /// This returns this instance so the call can be chained before Snap3dPoints is read again.
        /// </summary>
        public LcComponentInstance ResetSnap3dPoints()
        {
            snap3dPoints = null;
            return this;
        }
        /// <summary>
        /// This is virtual, so subclasses can supply other snap points. The default reads edge
        /// vertices from the current solids.
        /// </summary>
        protected virtual ListEx<Vector3> GetSnap3dPoint()
        {
            ListEx<Vector3> result = new ListEx<Vector3>();
            // This is a deep clone from the solid cache. With no solid provider it is null and the
            // result stays empty.
            var solids = GetSolids(null);
            if (solids != null)
            {
                for (int i = 0; i < solids.Count; i++)
                {
                    // Edge vertices are stored flat as x, y, z triples. Repeated points are added
                    // only once.
                    var verteics = GetSolids(null)[i].Edge?.Verteics;
                    if (verteics != null)
                    {
                        // Example: Verteics [0,0,0, 100,0,0, 0,0,0] gives two points, because the
                        // repeated origin is pushed only once.
                        for (int j = 0; j < verteics.Length; j += 3)
                        {
                            result.PushNoRepeat(new Vector3(verteics[j], verteics[j + 1], verteics[j + 2]));
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// 构造组件
        /// </summary>
        /// <param name="definition">组件定义</param>
        public LcComponentInstance(LcComponentDefinition definition)
        {
            // Definition goes first through SetProp, because the transform and the parameter set
            // below are built from it.
            Definition = definition;
            // The placement starts at the definition's origin. Later Position changes overwrite
            // that position.
            Transform3d = new Transform3d(Definition.Origin);
            // PropertyDefs2 takes priority over PropertyDefs when both are present.
            if (definition.PropertyDefs2?.Count > 0)
            {
                // If neither list has entries, Properties stays the empty set from its
                // initialiser.
                Properties = new LcParameterSet(definition.PropertyDefs2);
            }
            else if (definition.PropertyDefs != null && definition.PropertyDefs.Count > 0)
            {
                Properties = new LcParameterSet(definition.PropertyDefs);
            }
        }
        /// <summary>
        /// 构造组件并指定类型符号
        /// </summary>
        /// <param name="definition">组件定义</param>
        /// <param name="symbol">类型符号</param>
        public LcComponentInstance(LcComponentDefinition definition, LcComponentSymbol symbol) : this(definition)
        {
            // This runs after the base constructor, so the symbol's cloned parameters replace the
            // set built from the definition.
            Sysmbol = symbol;
        }

        /// <summary>
        /// 构造未绑定定义的组件; the definition and values are filled when it is read
        /// (FromDictionary).
        /// </summary>
        public LcComponentInstance()
        {
        }

        public override LcElement Clone()
        {
            // This looks for a constructor that takes the instance's own type and calls it with
            // this instance. Otherwise it falls back to the first declared constructor, which is
            // called with the Definition as its only argument. Subclasses must have such a constructor.
            var constructor = GetType().GetConstructor(new Type[] { GetType() });
            object[] args = new object[] { this };
            if (constructor == null)
            {
                // The fallback constructor must accept a single LcComponentDefinition, because it
                // is called with Definition as its only argument.
                constructor = GetType().GetConstructors()[0];
                args = new object[] { Definition };
            }
            // The new object's state comes from Copy, whichever constructor was used, so
            // constructor side effects are overwritten.
            LcComponentInstance clone = constructor.Invoke(args) as LcComponentInstance;
            clone.Copy(this);
            return clone;
        }

        public override void Copy(LcElement src)
        {
            // The base fields are copied first. The instance-specific fields below then overwrite
            // anything the base also touches.
            base.Copy(src);
            LcComponentInstance slf = (LcComponentInstance)src;
            // Type is copied before the parameters, so type-based lookups such as Rt3DAction read
            // the source's type.
            Type = slf.Type;
            // Properties are copied into the set that the constructor built from the definition.
            // Definition and transform are copied after that.
            Properties.Copy(slf.Properties);
            Definition = slf.Definition;
            // The source transform is copied into this instance's existing transform object, so
            // the two stay separate objects.
            Transform3d.Copy(slf.Transform3d);
            // ShapeName goes through its setter, which raises events and clears the 2D shapes.
            ShapeName = slf.ShapeName;
            Name = slf.Name;
            NumberType = slf.NumberType;
            // These are assigned to the fields directly. Going through SetProp would rotate the
            // just-copied matrix a second time.
            _xAngle = slf.XAngle;
            _xNormal = slf.XNormal;
            // The material overrides are copied by helpers that work on the IComponentInstance
            // interface.
            this.CopyMaterial2d((src as IComponentInstance));
            this.CopyMaterial3d((src as IComponentInstance));
            // These lists are shared with the source, not copied.
            FusionMarkingIds = slf.FusionMarkingIds;
            OcclusionMarkingIds = slf.OcclusionMarkingIds;
            // Each of these setters runs its SetProp case, so the caches are cleared several times
            // during one copy.
            CuttingHeight = slf.CuttingHeight;
            ViewScale = slf.ViewScale;
            Matrix3 = slf.Matrix3;
            Missing2DProjection = slf.Missing2DProjection; 
        }

        /// <summary>
        /// This is an empty virtual hook that subclasses override to respond to named method calls.
        /// </summary>
        public virtual void Invoke(string methodName, InvokeToken token)
        { 
        }
        protected override bool SetProp(int propId, object propVal)
        {
            // The base element handles its own ids first. Any id it accepts never reaches the
            // cases below.
            if (base.SetProp(propId, propVal)) { return true; }
            switch (propId)
            {
                // The old position is read through the getter before the transform changes, so the
                // before event sees the earlier value.
                case PN_Position:
                    OnPropertyChangedBefore(nameof(Position), Position, propVal);
                    //需要根据组件的Origin来进行相对位移，因为属性位移是相对于组件Origin的
                    var oldVal = Position;
                    // The new vector is stored in the existing transform object, not a copy, so
                    // later changes to that vector move the instance.
                    Transform3d.Position = propVal as Vector3;
                    Transform3d.Update();

                    ResetCache();
                    OnPropertyChangedAfter(nameof(Position), oldVal, propVal);
                    break;
                case PN_Transform:
                    OnPropertyChangedBefore(nameof(Transform3d), Transform3d, propVal);
                    var oldTransform = Transform3d;
                    // The old object goes to the after event as it was. The new object becomes the
                    // instance's transform by reference.
                    _transform3d = propVal as Transform3d;
                    ResetCache();
                    OnPropertyChangedAfter(nameof(Transform3d), oldTransform, propVal);
                    break;
                case PN_XAngle:
                    OnPropertyChangedBefore(nameof(XAngle), XAngle, propVal);
                    var oldXAngle = _xAngle;
                    // The value must be a boxed double, because the direct unbox throws
                    // InvalidCastException for other numeric types.
                    double newXAngle = (double)propVal;
                    double dx1 = newXAngle - oldXAngle;
                   // Example: going from 0 to -90 gives dx1 = -90, which is a rotation of -π/2
                   // about XNormal.
                   var xrotate = new Matrix4().MakeRotationAxis(XNormal, dx1 / 180 * Math.PI);
                    Transform3d.Matrix = Transform3d.Matrix.Multiply(xrotate);
                    _xAngle = newXAngle;
                    ResetCache();
                    OnPropertyChangedAfter(nameof(XAngle), oldXAngle, propVal);
                    break;
                case PN_XScale:
                    {
                        // First throws when no parameter definition has this id. Reaching this
                        // case therefore requires the parameter set to define it.
                        var propName = Properties.Definition.First(n => n.Id == propId).Name;
                        var oldPropVal = Properties[propName];

                        OnPropertyChangedBefore(propName, oldPropVal, propVal);
                        _xScale = (double)propVal;
                        // The value is kept both in the field and in the parameter set. The
                        // property getter reads the set.
                        Properties.SetValue(propName, propVal);

                        ResetCache();
                        OnPropertyChangedAfter(propName, oldPropVal, propVal);
                    }
                    break;
                case PN_YScale:
                    {
                        var propName = Properties.Definition.First(n => n.Id == propId).Name;
                        // The X angle is kept as a running total. Only the change is applied as a
                        // rotation about XNormal, in degrees turned into radians. For example,
                        // going from 30 to 45 multiplies in a 15° turn (about 0.2618 rad) on the
                        // right of the current matrix.
                        var oldPropVal = Properties[propName];
                        OnPropertyChangedBefore(propName, oldPropVal, propVal);
                        _yScale = (double)propVal;
                        Properties.SetValue(propName, propVal);
                        ResetCache();
                        OnPropertyChangedAfter(propName, oldPropVal, propVal);
                    }
                    break;
                case PN_TextContent:
                    {
                        var propName = Properties.Definition.First(n => n.Id == propId).Name;
                        var oldPropVal = Properties[propName];
                        OnPropertyChangedBefore(propName, oldPropVal, propVal);
                        _textContent = (string)propVal;
                        Properties.SetValue(propName, propVal);
                        ResetCache();
                        OnPropertyChangedAfter(propName, oldPropVal, propVal);
                    }
                    break;
                case PN_RotationAngle_2d:
                    {
                        // The old value is read by name from the set before the new angle is
                        // stored there near the end of this case.
                        var propName = Properties.Definition.First(n => n.Id == propId).Name;
                        var oldPropVal = Properties[propName];
                        double propVal2 = (double)propVal;
                        OnPropertyChangedBefore(propName, oldPropVal, propVal);
                        _rotationAngle_2d = propVal2;
                        //for 2d rotate;
                        var absignPoint = Position.ToVector2();
                        // The 2D matrix is built in three steps: move the insertion point to the
                        // origin, rotate by the new angle in radians, then move it back. With a
                        // point at (1000,0) and 90°, the point itself stays fixed and the shape
                        // turns around it.
                        Matrix3 matrix 
                            = Matrix3.Identity;
                        // When a 2D matrix already exists, the new rotation is built on top of it
                        // rather than starting from identity.
                        if (Matrix3 != null)
                        {
                            matrix = Matrix3.Clone().Premultiply(
                                   Matrix3.GetMove(absignPoint, new Vector2())
                                ); 
                        }else
                        {
                            matrix = new Matrix3().Premultiply(
                                   Matrix3.GetMove(absignPoint, new Vector2())
                                 );
                        }
                        // The angle passed is the new absolute value in radians, not the
                        // difference from the old value.
                        matrix.Premultiply(Matrix3.RotateInRadian(propVal2 / 180 * Math.PI))
                            .Premultiply(Matrix3.GetMove(new Vector2(),absignPoint));
  
                        // Assigning through the property runs the PN_Matrix case, which raises its
                        // own events and resets the cache. After that, the base class's Rotate is
                        // called, not this class's override, so XNormal is not turned.
                        Matrix3 = matrix;
                        _rotationAngle_2d = propVal2;
                        //for 3d Matrix rotation
                        base.Rotate(absignPoint, RotationAngle_3d); 

                        Properties.SetValue(propName, propVal);
                        ResetCache();
                        OnPropertyChangedAfter(propName, oldPropVal, propVal);
                    }
                    break;
                case PN_RotationAngle_3d:
                    {
                        var propName = Properties.Definition.First(n => n.Id == propId).Name;
                        var oldPropVal = Properties[propName];
                        // The value must be a boxed double for the unbox to succeed.
                        double newPropVal = (double)propVal;
                        OnPropertyChangedBefore(propName, oldPropVal, propVal);
                        _rotationAngle_3d = newPropVal;
                        var absignPoint = Position.ToVector2();
                        // The call is virtual, so it reaches this class's Rotate or a subclass
                        // override, which also turns XNormal. Example: 90 passes π/2 ≈ 1.5708.
                        Rotate(absignPoint, newPropVal / 180 * Math.PI);

                        Properties.SetValue(propName, propVal);
                        ResetCache();
                        OnPropertyChangedAfter(propName, oldPropVal, propVal);
                    }
                    break;
                case PN_XNormal:
                    OnPropertyChangedBefore(nameof(XNormal), XNormal, propVal);
                    var oldXNormal = _xNormal;
                    var newXNormal = (Vector3)propVal;
                    // To switch axes while keeping the angle, first undo the current X angle about
                    // the old axis, then redo the same angle about the new axis. Both steps must
                    // run in this order, or the old rotation stays in the matrix.
                    var oldAngle = 0 - _xAngle;
                    // Example: with an X angle of 30, moving the axis from X to Y rotates -30°
                    // about X and then +30° about Y.
                    var oldR = (new Matrix4()).MakeRotationAxis(oldXNormal, oldAngle / 180 * Math.PI);
                    Transform3d.Matrix = Transform3d.Matrix.Multiply(oldR);
                    oldAngle = _xAngle;
                    var newR = (new Matrix4()).MakeRotationAxis(newXNormal, oldAngle / 180 * Math.PI);
                    Transform3d.Matrix = Transform3d.Matrix.Multiply(newR);
                    _xNormal = newXNormal;
                    ResetCache();
                    OnPropertyChangedAfter(nameof(XNormal), oldXNormal, propVal);
                    break;
                case PN_Definition:
                    // Changing the definition does not rebuild Properties. The existing parameter
                    // values are kept with the new definition.
                    var old = Definition;
                    OnPropertyChangedBefore(nameof(Definition), old, propVal);
                    _definition = propVal as LcComponentDefinition;
                    ResetCache();
                    OnPropertyChangedAfter(nameof(Definition), old, propVal);
                    break;
                case PN_ShapeName:
                    // This case returns early with true. Unlike most cases, it does not call
                    // ResetCache.
                    var oldShapeName = _shapeName;
                    OnPropertyChangedBefore(nameof(ShapeName), oldShapeName, propVal);
                    _shapeName = (string)propVal;
                    // Only the 2D shape cache is cleared, because the shape provider affects
                    // nothing in 3D.
                    shapes = null;
                    ResetBoundingBox();
                    OnPropertyChangedAfter(nameof(ShapeName), oldShapeName, propVal);
                    // Changing the shape only clears the 2D shapes. The 3D solid cache is kept.
                    return true;
                case PN_SolidName:
                    var oldSolidName = _solidName;
                    OnPropertyChangedBefore(nameof(SolidName), oldSolidName, propVal);
                    // The name is stored before the cache is cleared, so the next GetSolids picks
                    // the new provider.
                    _solidName = (string)propVal;
                    // Changing the solid clears only the 3D cache and the bounding box.
                    _solidsCache.Clear();
                    ResetBoundingBox();
                    OnPropertyChangedAfter(nameof(SolidName), oldSolidName, propVal);
                    break;
                case PN_Name:
                    // The before event gets the incoming value as it was. The after event gets the
                    // stored string, which is null for a non-string value.
                    OnPropertyChangedBefore(nameof(Name), name, propVal);
                    string oldName = name;
                    name = propVal as string;
                    // This is called after the field changes, so the refresh reads the new name.
                    RefreshDimTipAndName();
                    OnPropertyChangedAfter(nameof(Name), oldName, name);
                    return true;
                case PN_InstanceTip:
                    OnPropertyChangedBefore(nameof(InstanceTip), instanceTip, propVal);
                    string oldTip = instanceTip;
                    instanceTip = propVal as string;
                    RefreshDimTipAndName();
                    OnPropertyChangedAfter(nameof(InstanceTip), oldTip, instanceTip);
                    return true;
                case PN_CuttingHeight:
                    OnPropertyChangedBefore(nameof(CuttingHeight), cuttingHeight, propVal);
                    double oldCuttingHeight = cuttingHeight;
                    // The unboxed value replaces the default of 1200, and ResetCache forces the
                    // geometry to be rebuilt.
                    cuttingHeight = (double)propVal;
                    ResetCache();
                    OnPropertyChangedAfter(nameof(CuttingHeight), oldCuttingHeight, cuttingHeight);
                    return true;
                case PN_WipeCurves:
                    OnPropertyChangedBefore(nameof(WipeCurves), WipeCurves, propVal);
                    WipeCurveCollection oldWipeCurves = wipeCurves;
                    // A value of another type is stored as null, because the cast uses as.
                    wipeCurves = propVal as WipeCurveCollection;
                    ResetCache();
                    OnPropertyChangedAfter(nameof(WipeCurves), oldWipeCurves, wipeCurves);
                    return true;
                case PN_ViewScale:
                    OnPropertyChangedBefore(nameof(ViewScale), viewScale, propVal);
                    int oldVewScale = viewScale;
                    // The unbox requires a boxed int. A boxed double would throw.
                    viewScale = (int)propVal;
                    ResetCache();
                    OnPropertyChangedAfter(nameof(ViewScale), oldVewScale, viewScale);
                    return true;
                case PN_Matrix:
                    OnPropertyChangedBefore(nameof(Matrix3), _matrix3, propVal);
                    Matrix3 oldMatrix = _matrix3;
                    // Null is accepted and clears the 2D matrix, so GetShapes falls back to the
                    // transform's rotation and position.
                    _matrix3 = (Matrix3)propVal;
                    ResetCache();
                    OnPropertyChangedAfter(nameof(Matrix3), oldMatrix, _matrix3);
                    return true;
                case PN_Missing2DProjection:
                    OnPropertyChangedBefore(nameof(Missing2DProjection), _missing2DProjection, propVal);
                    ProjectionMode oldMissing2DProjection = _missing2DProjection;
                    _missing2DProjection = (ProjectionMode)propVal;
                    // Only 2D data is cleared. The solid cache is left as it is, because the
                    // projection mode is used when shapes are built.
                    shapes = null;
                    ResetBoundingBox();
                    OnPropertyChangedAfter(nameof(Missing2DProjection), oldMissing2DProjection, propVal);
                    return true;
                default:
                    // Any other id that the parameter set defines is stored there. Unknown ids
                    // return false so callers can tell the id was not handled.
                    if (Properties?.Definition?.Any(d => d.Id == propId) == true)
                    {
                        // The name is looked up by id, because the parameter set stores and
                        // reports values by name.
                        var propName = Properties.Definition.First(n => n.Id == propId).Name;
                        var oldPropVal = Properties[propName];
                        OnPropertyChangedBefore(propName, oldPropVal, propVal);
                        Properties.SetValue(propName, propVal);
                        ResetCache();
                        OnPropertyChangedAfter(propName, oldPropVal, propVal);
                    }
                    else
                    {
                        // Returning false tells the caller that neither the base element nor this
                        // class knows the id.
                        return false;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Returns -1 when the property set has no definition with this name.
        /// </summary>
        protected int GetPropId(string propName)
        {
            // If several definitions share a name, the first one's id is used.
            if (Properties.Definition.Any(d => d.Name == propName))
            {
                return Properties.Definition.FirstOrDefault(d => d.Name == propName).Id;
            }
            return -1;
        }

        protected override object GetProp(int propId)
        {
            // The base element is asked first. The switch below runs only when it returns null.
            var res = base.GetProp(propId);
            if (res == null)
            {
                // XScale, YScale, TextContent and both rotation ids have no case here. They are
                // served through the default branch only when the parameter set holds a value
                // under that id.
                switch (propId)
                {
                    case PN_Position:
                        return Position;
                    case PN_Transform:
                        return Transform3d;
                    case PN_XAngle:
                        return XAngle;
                    case PN_XNormal:
                        return XNormal;
                    case PN_Definition:
                        return Definition;
                    case PN_Name:
                        return Name;
                    case PN_InstanceTip:
                        return InstanceTip;
                    case PN_CuttingHeight:
                        return CuttingHeight;
                    case PN_WipeCurves:
                        return WipeCurves;
                    case PN_ViewScale:
                        return ViewScale;
                    case PN_Matrix:
                        return Matrix3;
                    case PN_Missing2DProjection:
                        return _missing2DProjection;
                    default:
                        // The id is looked up through the definition to get the property name,
                        // because values are read by name.
                        if (Properties?.Values?.ContainsKey(propId) == true)
                        {
                            var propName = Properties.Definition.First(n => n.Id == propId).Name;
                            return Properties[propName];
                        }
                        break;
                }
            }
            return res;
        }
        /// <summary>
        /// The mirror is applied in world space through PremulMatrix. The X angle and XNormal are
        /// then adjusted to match.
        /// </summary>
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            //初始axis
            var axis = axisEnd - axisStart;
            //取垂直镜像的法向axis
            axis.RotateAround(new Vector2(), Math.PI/2).Normalize();
            //定义镜像平面
            Plane plane = new Plane(null, 0).SetFromNormalAndCoplanarPoint(axis.ToVector3(), axisStart.ToVector3());
            //组合镜像矩阵
            var m = new Matrix4().MakeMirror(plane);
            // This goes through the Transform3d setter, so the transform events fire and the
            // caches are cleared.
            PremulMatrix(m);

            // _xAngle is set directly here, without going through SetProp. The mirror matrix
            // applied above already contains the rotation, and SetProp would rotate the matrix a
            // second time.
            OnPropertyChangedBefore(nameof(XAngle), _xAngle, -_xAngle);
            _xAngle = -_xAngle;
            OnPropertyChangedAfter(nameof(XAngle), _xAngle, -_xAngle);
            //计算新的旋转轴
            var pxNormal = XNormal.Clone();
            // XNormal is a direction, so it is reflected through the origin with the same normal
            // vector and then renormalised.
            var matrix3 = Matrix3.GetMirror(new Vector2(),axis);
            var nxNormal = pxNormal.Clone().ApplyMatrix3(matrix3).Normalize();

            OnPropertyChangedBefore(nameof(XNormal), pxNormal, nxNormal);
            // The field is written directly, because setting XNormal through SetProp would rotate
            // the matrix again.
            _xNormal = nxNormal;
            OnPropertyChangedAfter(nameof(XNormal), pxNormal, nxNormal);


        }

        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            // The 2D scale about the base point is widened to 4×4. Premultiplying applies it after
            // the current placement, in world coordinates.
            Matrix4 scaleMatrix = Matrix3.GetScale(scaleFactor, basePoint).ToMatrix4();
            PremulMatrix(scaleMatrix);  
        }

        /// <summary>
        /// Example: turning by π/2 about (100, 0) moves an instance at (200, 0) to (100, 100),
        /// because (100, 0) relative to the base turns to (0, 100).
        /// </summary>
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        { 
            // This builds T(base)·Rz·T(-base) so the turn happens around basePoint rather than the
            // world origin. XNormal is turned by the same angle so later X-angle changes still use
            // the turned axis.
            Matrix4 result = new Matrix4().MakeRotationZ(rotateAngle);
            result.Multiply(new Matrix4().MakeTranslation(-basePoint.X, -basePoint.Y, 0));
            Matrix4 mat2 = (new Matrix4()).MakeTranslation(basePoint.X, basePoint.Y, 0);
            mat2.Multiply(result);
            // This goes through PremulMatrix, so the change events fire and the caches reset.
            PremulMatrix(mat2);
            var rotate = Matrix3.Rotate(rotateAngle, basePoint);
            var pxNormal = XNormal.Clone();
            var nxNormal = pxNormal.Clone().ApplyMatrix3(rotate).Normalize();

            OnPropertyChangedBefore(nameof(XNormal), pxNormal, nxNormal);
            _xNormal = nxNormal;
            OnPropertyChangedAfter(nameof(XNormal), pxNormal, nxNormal);
        }

        /// <summary>
        /// The given matrix is put on the left, so it acts in world space after the instance's
        /// current placement.
        /// </summary>
        private void PremulMatrix(Matrix4 matrix)
        {
            // The transform is cloned and then assigned through the Transform3d setter. That
            // raises the PN_Transform change events and clears the caches. Editing the matrix in
            // place would do neither.
            var trans = Transform3d.Clone(); 
            //注意结果矩阵最右边总是Position
            trans.Matrix = trans.Matrix.Premultiply(matrix);
            Transform3d = trans;
        }

        public override void Translate(double dx, double dy)
        {
            // Position returns the transform's own vector. Cloning it first keeps the old value
            // intact for the change events.
            var p = Position.Clone();
            p.X += dx;
            p.Y += dy;
            // Assigning runs the PN_Position case, which changes the transform and clears the
            // caches.
            Position = p;
            // Setting Position already resets the cache, so this second reset only repeats it.
            ResetCache();

        }

        /// <summary>
        /// Clears the 2D shapes, the 3D solids and the bounding box together. Any change that
        /// affects geometry must call this.
        /// </summary>
        public virtual void ResetCache()
        {
            // The snap point cache is not cleared here. ResetSnap3dPoints handles it separately.
            shapes = null;
            _solidsCache.Clear();
            ResetBoundingBox();
        }
        public override Box2 GetBoundingBox()
        {
            // box1 is scratch space that ComputeBoundingBox fills for each curve before it is
            // merged into box.
            Box2 box = new Box2();
            Box2 box1 = new Box2();
            var shapes = GetShapesToDraw();
            // Only Curve2ds count towards the box. Elements and hatches inside the groups are not
            // measured.
            for (int i = 0; i < shapes.Count; i++)
            {
                Curve2dGroup curve2dGrp = shapes[i];
                for (int j = 0; j < curve2dGrp.Curve2ds.Count; j++)
                {
                    box.Union(curve2dGrp.Curve2ds[j].ComputeBoundingBox(box1));
                }
            }
            // An instance with no drawable curves still gets a box at its insertion point, so it
            // can still be found and selected.
            if (box.IsEmpty()) box.ExpandByPoint(Transform3d.Position.ToVector2());
            return box;
        }

        /// <summary>
        /// 获取组件经过矩阵变换后的boundingbox
        /// </summary>
        /// <param name="matrix"></param>
        /// <returns></returns>
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            Box2 box = new Box2();
            var shapes = GetShapesToDraw();
            if (shapes != null)
            {
                // All curve points are gathered and transformed by the given matrix. Unlike the
                // other overload, an instance with no points gets an empty box.
                var pts = shapes.SelectMany(cs => cs.Curve2ds.SelectMany(c => c.GetPoints())).ToArray();
                pts.ForEach(p => p.ApplyMatrix3(matrix));
                box.SetFromPoints(pts);
            }
            return box;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // A cheap bounding-box check runs first. After that, any curve crossing the test
            // polygon counts as a hit.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox)) return false;

            // These are the cached shapes, already in world position, so they can be tested
            // directly against the polygon.
            var curves = GetShapesToDraw();
            for (int i = 0; i < curves.Count; i++)
            {
                ListEx<Curve2d> cs = curves[i].Curve2ds;
                for (int j = 0; j < cs.Length; j++)
                {
                    Curve2d curve = cs[j];
                    // Only crossing points count. A curve lying wholly inside the polygon without
                    // touching its edges does not make this return true.
                    var pts = Intersect2d.CurveWithCurve(testPoly, curve);
                    if (pts?.Count > 0)
                    {
                        return true;
                    }
                }
            }
            return false;

        }

        public override void ReadObjectRefs<T>(ICollection<T> objs)
        {
            // The caches are cleared after the base resolves references, so shapes and solids are
            // rebuilt with the resolved objects.
            base.ReadObjectRefs(objs);
            ResetCache();
        }

        public void RefreshDimTipAndName()
        {
            foreach (KeyValuePair<LcElement, bool> i in TipDimensionPoints)
            {
                // The bool on each entry picks the text: true takes InstanceTip and false takes
                // Name.
                if (i.Value) //提示标注  构件的实例名称
                {
                    var text =InstanceTip;
                }
                else //变量标注 构件的实例名称
                {
                    var text =Name;
                }
            }
        }

        /// <summary>
        /// This virtual hook returns an empty string by default for subclasses to replace.
        /// </summary>
        public virtual string GetInstanceTip()
        {
            return "";
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox)) return false;

            // The points of all curves are joined into one sequence, in group order and then curve
            // order.
            var points = GetShapesToDraw().SelectMany(cs => cs.Curve2ds.SelectMany(c => c.GetPoints())).ToArray();

            // Consecutive points are tested as segments even across curve boundaries. Every
            // segment must be inside the polygon.
            for (int i = 0; i < points.Length - 1; i++)
            {
                if (!Polygon2d.ContainLine(testPoly.Points, points[i], points[i + 1]))
                {
                    return false;
                }
            }
            // With fewer than two points no segment is tested, and the instance is not counted as
            // included.
            return points.Length > 1;
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Dictionary.Add throws if the base already wrote one of these keys, so key names must
            // stay distinct from the base element's.
            dict = base.ToDictionary(dict);
            dict.Add("ShapeName", ShapeName);
            dict.Add("SolidName", SolidName);
            dict.Add("Name", Name);
            dict.Add("NumberType", NumberType);
            dict.Add("InstanceTip", InstanceTip);
            dict.Add("ViewScale", ViewScale);
            dict.Add("CuttingHeight", CuttingHeight);
            // Material sets are written only when they have entries. FromDictionary leaves the
            // fields alone when the keys are missing.
            if (SolidMaterial2ds?.Count > 0)
            {
                dict.Add(nameof(SolidMaterial2ds), SolidMaterial2ds);
            }
            if(SolidMaterial3ds?.Count > 0)
            {
                dict.Add(nameof(SolidMaterial3ds), SolidMaterial3ds);
            }
            dict.Add(nameof(FusionMarkingIds), FusionMarkingIds);
            dict.Add(nameof(OcclusionMarkingIds),OcclusionMarkingIds);
            dict.Add(nameof(XAngle), XAngle);
            dict.Add(nameof(XNormal), XNormal);
            // The matrix is written even when it is null. FromDictionary always reads it back
            // through the Matrix3 setter.
            dict.Add(nameof(Matrix3), Matrix3);
            // CrossLevelProjection and Major are written only when set, and loading restores them
            // only when the keys are present.
            if (CrossLevelProjection)
            {
                dict.Add(nameof(CrossLevelProjection), CrossLevelProjection);
            }
            if (_major != null)
            {
                dict.Add(nameof(Major), _major);
            }
            // The projection mode is stored as its integer value.
            dict.Add(nameof(Missing2DProjection), (int)Missing2DProjection);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // These setters go through SetProps, so loading raises change events and clears the
            // caches like any other edit.
            ShapeName = props.GetString("ShapeName");
            SolidName = props.GetString("SolidName");
            Name = props.GetString("Name");
            NumberType = props.GetString("NumberType");
            InstanceTip = props.GetString("InstanceTip");
            // The X angle is read straight into the field, because the saved matrix already
            // contains the rotation. Files without XNormal fall back to the X axis.
            _xAngle = props.GetDouble("XAngle");
            //Version3更新字段
            if (props.ContainsKey("XNormal"))
            {
                _xNormal = props.GetVector3("XNormal");
            }
            else
            {
                _xNormal = Vector3.XAxis;
            }
            // ViewScale and CuttingHeight keep their defaults of 100 and 1200 when the keys are
            // missing.
            if (props.ContainsKey("ViewScale"))
            {
                // The key checks keep the defaults of 100 and 1200 when older data lacks these
                // values.
                ViewScale = props.GetInt("ViewScale");
            }
            if (props.ContainsKey("CuttingHeight"))
            {
                CuttingHeight = props.GetDouble("CuttingHeight");
            }
            if (props.ContainsKey(nameof(SolidMaterial2ds)))
            {
                SolidMaterial2ds = props.GetObject<LcSolidMaterials>(nameof(SolidMaterial2ds));
                // Loaded material sets are pointed back at this instance and given their fixed
                // names.
                SolidMaterial2ds.Host = this;
                SolidMaterial2ds.Name = nameof(SolidMaterial2ds);
            }
            if(props.ContainsKey(nameof(SolidMaterial3ds)))
            {
                SolidMaterial3ds = props.GetObject<LcSolidMaterials>(nameof(SolidMaterial3ds));
                SolidMaterial3ds.Host = this;
                SolidMaterial3ds.Name = nameof(SolidMaterial3ds);
            }
            // The loaded lists replace the ones built by the initialisers. They are not merged.
            FusionMarkingIds = props.GetLongArray<List<long>>(nameof(FusionMarkingIds));
            OcclusionMarkingIds = props.GetLongArray<List<long>>(nameof(OcclusionMarkingIds));
            // This is read without a key check, so the result of GetMatrix3 for a missing key
            // decides whether a 2D matrix is set.
            Matrix3 = props.GetMatrix3(nameof(Matrix3));
            if (props.ContainsKey("CrossLevelProjection"))
            {
                // The flag is written to the field directly, with no events or cache reset.
                _crossLevelProjection = props.GetBool("CrossLevelProjection");
            }
            if (props.ContainsKey("Major"))
            {
                _major = props.GetString("Major");
            }
            if (props.ContainsKey(nameof(Missing2DProjection)))
            {
                _missing2DProjection = (ProjectionMode)props.GetInt(nameof(Missing2DProjection));
            }
        }

        #endregion

        #region 材质
        /// <summary>
        /// The setter assigns directly, with no change event and no cache reset.
        /// </summary>
        public LcSolidMaterials SolidMaterial2ds
        {
            get
            {
                return solidMaterial2ds;
            }
            set
            {
                solidMaterial2ds = value;
            }
        }
        public MaterialInfo2d GetSolidMaterial2d(string solidName)
        {
            // The lookup is done by a shared extension method that works on component instances.
            return this.GetComMaterial2d(solidName);
        }
        public void SetMaterial2d(string solidName, string matUuid)
        {
            // Door and window styles also write the material into their style parts before setting
            // it on the instance itself.
            if( (this is IStyleEdit stlEt) && stlEt.Style != -1)
            {
                this.SetDoorWindowSolidMaterial2d(solidName, matUuid);
            }
            this.SetSolidMaterial2d(solidName, matUuid);
        }

        public LcSolidMaterials SolidMaterial3ds
        {
            get
            {
                return solidMaterial3ds;
            }
            set
            {
                solidMaterial3ds = value;
            }
        }

        /// <summary>
        /// The tuple also says where the material came from. GetSolidMaterials compares that source
        /// between the solid and its groups.
        /// </summary>
        public (MaterialFrom MaterialFrom, MaterialInfo MaterialInfo) GetSolidMaterial3d(string solidName)
        {
            return this.GetComMaterial3d(solidName);
        }

        public void SetMaterial3d(string solidName, string matUuid)
        {
            // A styled door or window also writes the material into its style parts before the
            // instance's own material set is updated.
            if( (this is IStyleEdit stlEt) && stlEt.Style != -1)
            {
                this.SetDoorWindowSolidMaterial3d(solidName, matUuid);
            }
            this.SetSolidMaterial3d(solidName, matUuid);
        }

        /// <summary>
        /// Styled doors and windows gather names from their style parts. Other instances ask their
        /// current solid provider.
        /// </summary>
        public string[] GetSolidNames()
        {
            if ((this is IStyleEdit stlEt) && stlEt.Style != -1)
            {
                return GetDoorWindowSolidNames();
            }
            else
            {
                return GetSolidNames(this);
            }
        }

        public static string[] GetSolidNames(LcComponentInstance instance)
        {
            Solid3dProviderSource provider = instance.GetCurSolidProvider();
            string[] result = null;
            // The current solid provider must exist, because its SourceType is read without a null
            // check.
            switch (provider.SourceType)
            {
                    case GeometrySouceType.ExternalDll: 
                        // A plug-in without a GetSolidNames delegate gives null here, and the
                        // default name below is returned.
                        result = provider.DllProvider.GetSolidNames?.Invoke(instance); 
                    break;
                    case GeometrySouceType.None: break; 
                    case GeometrySouceType.EmbedDoc: break;
                    case GeometrySouceType.EmbedScript: break;
                    case GeometrySouceType.System: break;
            } 
            // When no name can be found, a single default solid name is returned.
            return result ?? new string[] { "实体1" }; 
        }
        public string[] GetDoorWindowSolidNames()
        {
            // An instance that is not an IWindowDoorStyle, or whose style is not in the document,
            // returns an empty array here, not the default name.
            List<string> result = new List<string>();
            if ((this is IWindowDoorStyle dwv3) && dwv3.Style != -1)
            {
                var style = dwv3.Style;
                // Styles are looked up in the document's custom style table by the style number.
                if (Document.ComponentCustomStyles.TryGetValue(style, out LcComponentCustomStyle css))
                {
                    foreach (var shape in css.Elements)
                    {
                        // Each style element is treated as a component instance, so its own
                        // provider supplies the names.
                        result.AddRange(GetSolidNames(shape as LcComponentInstance));
                    }
                }
            }
            // Names from all style parts are merged, and duplicates are removed.
            return result.Distinct().ToArray();

        }
        public string GetMaterial2d(string solidName)
        {
            // This returns null when no 2D material is found for the name.
            return this.GetComMaterial2d(solidName)?.Uuid;
        }
        public string GetMaterial3d(string solidName)
        {
            // This returns null when the lookup finds no material, whatever the recorded source.
            return this.GetComMaterial3d(solidName).Item2?.Uuid;
        }
        #endregion
        #region 数据模型
        /// <summary>
        /// 创建【模型节点】后处理，响应【供应链的选型被真实落地成供应项】（例如：1柜门支撑弹簧没有供应链信息）
        /// </summary>
        /// <param name="node"></param>
        public virtual void OnModelCreateAfter(ModelObject node)
        {
        }
        /// <summary>
        /// This is an empty virtual hook that runs after a model node is rendered.
        /// </summary>
        public virtual void OnNodeRenderAfter(ModelNode node)
        {
        }
        public virtual void OnModelRemoveAfter(ModelObject node)
        {
        }
        public virtual void OnModelChangeAfter(ModelObject node)
        {

        }
        /// <summary>
        /// By default, batched notifications are grouped by dirty type and go to a shared default
        /// handler.
        /// </summary>
        public virtual void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes)
        {
            this.DefaultOnModelBatchNotify(groupedNodes);
        }

        /// <summary>
        /// 【引用节点被删除引发的删除，无论引用节点如何删除】 该节点会被真实删除
        /// </summary>
        /// <param name="parent"></param>
        public override void OnRemoveAfter(ILcCollection parent)
        {
            //引用被删除的情况 引用被删除 触发引用节点删除
            Document?.DocModelDataManager?.GetEleMap(this)?.ForEach(x =>
            {
                // Each mapped entry is reported to ReferenceChangeManager. A missing document,
                // manager or map ends quietly.
                ReferenceChangeManager.OnReferenceRemoveAfter(x);
            });
        }

        #region 联动引用解析

        /// <summary>
        /// There are no references by default. Subclasses return the references they hold for a
        /// node.
        /// </summary>
        public virtual List<LcReference> GetReferences(ModelNode node)
        {
            return new List<LcReference>();
        }

        /// <summary>
        /// There are no surfaces by default. GetObjByRef looks up surfaces by face index in this
        /// dictionary.
        /// </summary>
        public virtual Dictionary<int, Surface3d> GetSurfaces()
        {
            return new Dictionary<int, Surface3d>(); // face type
        }

        public virtual void OnReferenceChanged(Dictionary<int, Surface3d> oldFaces)
        {
        }

        public virtual void OnReferenceChanged(Vector2 moeVec)
        {

        }
        /// <summary>
        /// Each tuple is registered through ReferencedManager.InitNodeManager. The
        /// ReferencedManagers dictionary on this instance is not changed.
        /// </summary>
        public void SetReferencedManager(List<(ModelNode, LcReference, string)> referencedEqupts)
        {
            //记录节点 引用关系
            foreach ((ModelNode, LcReference, string) tuple in referencedEqupts)
            {
                // The tuple parts go in order: the model node, the reference and the string tag.
                ReferencedManager.InitNodeManager(tuple.Item1, tuple.Item2, tuple.Item3);
            }
        }

        #endregion
        /// <summary>
        /// 设计速览过程：获取引用对象 ：如果引用对应的是当前构件的子构件，仅需要确定唯一造型中指明的组件id
        /// </summary>
        /// <param name="stableRespresentation">
        /// StableRepresentation of polycurve have several tokens as 'PolyCurve:blockRef.Id:Rows:curveIndex:verteexIndex:segmentIndex:Escape(Pl),DH',
        /// the simple surface have four tokens as 'Surface:surfaceIndex:Escape(Pl),DH', the solid have three tokens as 'Solid:solidName:Escape(Pl)'.
        /// </param>
        public override object GetObjByRef(string stableRespresentation)
        {
            // Only the last three tokens are used, so longer references are trimmed from the
            // front. The middle token is the face index, and the last one must read "surface", in
            // any case.
            var prefInfo = JsString.split(stableRespresentation, ":");
            // Example: "a:b:7:Surface" has four tokens and is trimmed to "b", "7", "Surface".
            if (prefInfo.Count > 3)
            {
                prefInfo = prefInfo.Skip(prefInfo.Count - 3).ToListEx();
            }
            // The test ignores case, so "SURFACE" and "Surface" both pass. Any other last token
            // returns null.
            if (prefInfo[2].ToLower() != "surface")
            {
                return null;
            }
            // int.Parse throws FormatException when the middle token is not a whole number.
            var faceIndex = int.Parse(prefInfo[1]);
            return GetSurfaces().TryGetValue(faceIndex, out Surface3d surface);
        }

        #endregion
    }

}
