/*
 * Defines a document element built from a component definition, made of a base curve, a set of
 * named parameters and a placement transform, from which 2D outlines and 3D solids are derived on
 * demand. Property writes go through SetProps into SetProp, where each change raises before and
 * after notifications and clears the cached shapes, solids or bounding box so they are rebuilt on
 * the next read. Outlines come from the definition's shape provider and are placed by Transform3d;
 * when the provider gives nothing, they come from a plan projection of the solids. Editing
 * operations clone the base curve, transform the clone and assign it back. ToDictionary and
 * FromDictionary save and restore this state under matching keys.
 */
using AlbeDor.Core.Component;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable
namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Implements the element, 3D-element and material-host contracts; the virtual members
    /// (GetSolids, GetShapes, ResetCache, the reference and model hooks) are the points subclasses
    /// can override to supply their own geometry.
    /// </summary>
    public class DirectComponent : LcElement, IComponentInstance, IElement3d, ISolidMaterialObj
    {
        /// <summary>
        /// Property ids handled by SetProp and GetProp; any other id is matched against the
        /// parameter definitions held in Properties.
        /// </summary>
        public const int PN_Definition = 10900;
        public const int PN_BaseCurve = 10901;
        public const int PN_Points = 10902;
        public const int PN_Name = 10903;
        public const int PN_CuttingHeight = 10904;
        public const int PN_ViewScale = 10905;
        public const int PN_WipeCurves = 10906;
        public const int PN_Missing2DProjection = 10907;
        /// <summary>
        /// Written only inside SetProp, so reading Definition raises nothing, while the setter
        /// routes through SetProps to raise change events and reset caches.
        /// </summary>
        LcComponentDefinition _definition;
        public LcComponentDefinition Definition
        {
            get => _definition;
            set
            {
                SetProps((DirectComponent.PN_Definition, value));
            }
        }
        /// <summary>
        /// Plain auto-property: assigning it raises no change event and clears no cache.
        /// </summary>
        public LcList<Vector2> Points { get; set; } = new LcList<Vector2>();
        string name = default!;
        public string Name
        {
            get => name;
            set
            {
                SetProps((DirectComponent.PN_Name, value));
            }
        }
        WipeCurveCollection wipeCurves = null!;
        /// <summary>
        /// 虚线
        /// </summary>
        public WipeCurveCollection WipeCurves
        {
            get => wipeCurves;
            set
            {
                SetProps((DirectComponent.PN_WipeCurves, value));
            }
        }
        public void AddWipeCurves(IEnumerable<Curve2d> curves)
        {
            FrameworkComponentMethods.AddWipeCurves(this, curves);
        }
        public void ClearWipeCurves()
        {
            FrameworkComponentMethods.ClearWipeCurves(this);
        }
        /// <summary>
        /// Starts at 1200 until set; a change clears the shape and solid caches through SetProp.
        /// </summary>
        double cuttingHeight = 1200;
        //切割高度
        public double CuttingHeight
        {
            get => cuttingHeight;
            set
            {
                SetProps((DirectComponent.PN_CuttingHeight, value));
            }
        }
        /// <summary>
        /// Starts at 100; a change also clears the caches through SetProp.
        /// </summary>
        int viewScale = 100;
        //视图比例
        public int ViewScale
        {
            get => viewScale;
            set
            {
                SetProps((DirectComponent.PN_ViewScale, value));
            }
        }
        /// <summary>
        /// Copy assigns the source's list objects here rather than copies, so two copied elements
        /// share the same id lists.
        /// </summary>
        public List<long> FusionMarkingIds { get; set; } = new List<long>();
        public List<long> OcclusionMarkingIds { get; set; } = new List<long>();

        /// <summary>
        /// 强制跨平面
        /// </summary>
        bool _crossLevelProjection;
        /// <summary>
        /// Explicit major; null means the value is taken from the definition.
        /// </summary>
        string? _major;
        public string? Major
        {
            get
            {
                // Falls back from the explicit value to the definition's category major, then to
                // the definition's own major; null when none is set or Definition is null.
                return _major ?? Definition?.Category?.Major ?? Definition?.Major;
            }
            set => _major = value;
        }
        public string? NumberType { get; set; }
        /// <summary>
        /// False here, which makes Offset do nothing; a subclass returns true to enable it.
        /// </summary>
        public virtual bool IsCanChamfer => false;
        Curve2d baseCurve = null!;
        /// <summary>
        /// 一个构件一般来说需要有一个构件线（选择集和中心线）
        /// 可以是折线（2段线），弧线、样条线等等1维图形
        /// </summary>
        public Curve2d BaseCurve
        {
            get => baseCurve;
            set
            {
                SetProps((PN_BaseCurve, value));
            }
        }

        /// <summary>
        /// The clone keeps the old curve intact for the before-change event, and assigning through
        /// the setter resets the caches.
        /// </summary>
        public override bool SetIntEger(int integer)
        {
            var curve = BaseCurve.Clone();
            BaseCurve = curve.SetIntEger(integer);
            return true;
        }

        /// <summary>
        /// 集成到整体变换矩阵
        /// 取原点等，从原构件迁移过来
        /// </summary>
        public Transform3d Transform3d { get; set; }

        /// <summary>
        /// Starts as Contour; ToDictionary stores it as its int value.
        /// </summary>
        ProjectionMode _missing2DProjection = ProjectionMode.Contour;
        public ProjectionMode Missing2DProjection
        {
            get => _missing2DProjection;
            set
            {
                SetProps((DirectComponent.PN_Missing2DProjection, value));
            }
        }

        #region 三维

        protected Solid3dCollection solids = null!;
        /// <summary>
        /// 这里模型应该用3d，局部坐标可以借用变换矩阵。
        /// 对，得区分3d还是2d模型。
        /// </summary>
        public virtual Solid3dCollection GetSolids(ModelOptions? options = null)
        {
            // Returns the result of DeepClone rather than the cached collection itself; null while
            // nothing is cached, which is the state right after ResetCache.
            return solids?.DeepClone()!;
        }

        #endregion

        #region 二维
        protected Curve2dGroupCollection shapes = null!;
        protected object LckShapeObj = new object();
        /// <summary>
        /// Prefers the first value of the definition's ShapeProviders map, otherwise the
        /// DllProvider of the first Shape2dProviders entry; Definition must not be null when this
        /// is read.
        /// </summary>
        public ShapeProvider? ShapeProvider => Definition.ShapeProviders?.FirstOrDefault().Value ?? Definition.Shape2dProviders?.FirstOrDefault()?.DllProvider;
        public virtual Curve2dGroupCollection GetShapes()//原GetShapesToDraw重载
        {
            Curve2dGroupCollection? result = shapes;
            // result is set back to null straight after reading the field, so the provider or
            // projection path below runs on each call rather than returning the stored shapes.
            result = null;
            // Generation runs under LckShapeObj, the same lock GetCurves holds; C# locks are
            // re-entrant, so a nested call on the same thread does not block.
            lock (LckShapeObj)
            {
                if (result == null)
                {
                    // The provider receives the parameter set and a ShapeCreator pointing back at
                    // this instance; a missing provider or a null result leads to the projection
                    // fallback.
                    result = ShapeProvider?.CreateShape.Invoke(Properties, new ShapeCreator(){ ComIns = this});

                    if (result == null)
                    {
                        Curve2dGroupCollection t2DS = new Curve2dGroupCollection();
                        // Fallback: request solids at plane LOD, build a mesh for each one lacking
                        // geometry, then project only the solids that have geometry afterwards.
                        Solid3dCollection solids = this.GetSolids(new ModelOptions() { LOD = ModelLOD.Plane });
                        if (solids != null)
                        {
                            foreach (var solid in solids)
                            {
                                if (solid.Geometry == null)
                                {
                                    solid.CreateMesh(ModelLOD.Plane);
                                }
                            }
                            Curve2dGroupCollection t2D = this.GetPlaneProjectionResult(solids.Where(s => s.Geometry != null), null);
                            t2DS.AddRange(t2D.AsEnumerable());
                        }

                        // May be empty when there are no solids, but is not null on this path.
                        result = t2DS;
                    }
                    else
                    {
                        // Provider curves are treated as local and placed in place: mirrored, then
                        // rotated about the origin by Euler.Z, then translated by Position. With a
                        // negative X scale, zero rotation and Position (10,5), a point (1,0)
                        // becomes (-1,0) and then (9,5).
                        foreach (var csg in result)
                        {
                            foreach (var cv in csg.Curve2ds)
                            {
                                //镜像
                                if (Transform3d.IsMirror)
                                {
                                    // At most one mirror is applied: a negative X scale mirrors
                                    // across the vertical axis through the origin and skips the Y
                                    // check; otherwise a negative Y scale mirrors across the
                                    // horizontal axis.
                                    if (Transform3d.Scales.X < 0)
                                    {
                                        cv.Mirror(new Vector2(), new Vector2(0.0, 1.0));
                                    }
                                    else if (Transform3d.Scales.Y < 0)
                                    {
                                        cv.Mirror(new Vector2(), new Vector2(1.0, 0.0));
                                    }
                                }

                                //旋转
                                cv.RotateAround(new Vector2(), Transform3d.Euler.Z);
                                //平移
                                cv.Translate(Transform3d.Position.X, Transform3d.Position.Y);
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Passes the lock and the shapes field by reference to the shared helper, so the helper
        /// reads and may assign this instance's cache directly.
        /// </summary>
        public Curve2dGroupCollection GetShapesToDraw()
        {
            return this.GetShapesToDraw(ref LckShapeObj, ref shapes);
        }

        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            // Reads the backing field and transforms a clone, so the setter receives a new object
            // while the old curve survives for the change events.
            BaseCurve = this.baseCurve.Clone().ApplyMatrix(matrix);
            return this;
        }

        /// <summary>
        /// The base version supplies no render info; a subclass returns tuples of solid id, shape
        /// and material.
        /// </summary>
        public virtual List<(string solidUuid,object shape,MaterialInfo matInfo)>? CreateRenderInfo(Stack<LcObject> context, ModelOptions option)
        {
            return null;
        }
        #endregion

        /// <summary>
        /// 参数定义
        /// </summary>
        public LcParameterSet Properties
        {
            get;
            set;
        }

        /// <summary>
        /// Turns each drawn curve into a standalone element: arcs become LcArc with a midpoint
        /// computed from a clone and its start point, lines become LcLine, and other curve types
        /// and null groups are skipped.
        /// </summary>
        public override List<LcElement> ExplodeLcElement()
        {
            List<LcElement> explodeElements = new List<LcElement>();
            foreach (var shape in this.GetShapesToDraw())
            {
                if (shape == null)
                    continue;
                foreach (var line in shape.Curve2ds)
                {
                    if (line is Arc2d arc)
                    {
                        LcArc laArc = new LcArc();
                        laArc.Curve = line.Clone();
                        laArc.Initilize(Document);
                        laArc.Midp = laArc.Getmidpoint(line.Clone() as Arc2d, (line as Arc2d).Startp);
                        explodeElements.Add(laArc);
                        continue;
                    }
                    if (line is Line2d)
                    {
                        LcLine l = new LcLine();
                        l.Curve = line.Clone();
                        l.Initilize(Document);
                        explodeElements.Add(l);
                        continue;
                    }
                }
            }
            return explodeElements;
        }

        /// <summary>
        /// Definition is assigned through the setter, so SetProp runs before Transform3d or
        /// Properties exist; the transform then starts at the definition's origin.
        /// </summary>
        public DirectComponent(LcComponentDefinition comDef) : base()
        {
            this.Definition = comDef;
            Transform3d = new Transform3d(this.Definition?.Origin, null);
            Type = BuiltinElementType.DirectComponent;
            // PropertyDefs2 is used only when it has at least one entry; otherwise PropertyDefs is
            // passed, even when it or comDef is null.
            if (comDef?.PropertyDefs2?.Count > 0)
            {
                Properties = new LcParameterSet(comDef.PropertyDefs2);
            }
            else
            {
                Properties = new LcParameterSet(comDef?.PropertyDefs);
            }
        }

        #region 属性定义

        /// <summary>
        /// The base class handles its own ids first, and this switch runs only when it declines.
        /// Each case raises the before event, stores the value, clears what depends on it and
        /// raises the after event. False is returned only for ids that neither this class nor the
        /// parameter definitions know.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_Definition:
                        {
                            var oldValue = this.Definition;
                            OnPropertyChangedBefore(nameof(this.Definition), oldValue, propVal);
                            this._definition = (propVal as LcComponentDefinition)!;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(this.Definition), oldValue, propVal);
                            break;
                        }
                    case PN_BaseCurve:
                        {
                            // The old surfaces are captured before the curve changes, so
                            // OnReferenceChanged receives the previous faces.
                            var oldFace = this.GetSurfaces();
                            var oldValue = this.baseCurve;
                            OnPropertyChangedBefore(nameof(this.BaseCurve), oldValue, propVal);
                            this.baseCurve = (propVal as Curve2d)!;
                            ResetCache();
                            //如果是构建有连接器（开洞板），则要刷新
                            if(this is IConnect c)
                            {
                                c.UpdateConnectors();
                            }

                            OnPropertyChangedAfter(nameof(this.BaseCurve), oldValue, propVal);
                            OnReferenceChanged(oldFace);
                            break;
                        }
                    case PN_Name:
                        {
                            var oldValue = this.name;
                            OnPropertyChangedBefore(nameof(this.Name), oldValue, propVal);
                            this.name = (propVal as string)!;
                            // Name does not feed geometry, so no cache is reset in this case.
                            RefreshDimName();
                            OnPropertyChangedAfter(nameof(this.Name), oldValue, this.name);
                            break;
                        }
                    case PN_CuttingHeight:
                        {
                            var oldValue = this.cuttingHeight;
                            OnPropertyChangedBefore(nameof(this.CuttingHeight), oldValue, propVal);
                            // Unboxing cast: propVal must be a boxed double; a boxed int throws
                            // InvalidCastException and null throws NullReferenceException.
                            this.cuttingHeight = (double)propVal!;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(this.CuttingHeight), oldValue, this.cuttingHeight);
                            break;
                        }
                    case PN_ViewScale:
                        {
                            var oldValue = this.viewScale;
                            OnPropertyChangedBefore(nameof(this.ViewScale), oldValue, propVal);
                            // Same unboxing rule as above: propVal must be a boxed int.
                            this.viewScale = (int)propVal!;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(this.ViewScale), oldValue, this.viewScale);
                            break;
                        }
                    case PN_WipeCurves:
                        {
                            var oldValue = this.wipeCurves;
                            OnPropertyChangedBefore(nameof(this.WipeCurves), oldValue, propVal);
                            this.wipeCurves = (propVal as WipeCurveCollection)!;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(this.WipeCurves), oldValue, this.wipeCurves);
                            break;
                        }
                    case PN_Missing2DProjection:
                        {
                            var oldValue = this._missing2DProjection;
                            OnPropertyChangedBefore(nameof(this.Missing2DProjection), oldValue, propVal);
                            this._missing2DProjection = (ProjectionMode)propVal!;
                            // Only the 2D cache and bounding box are cleared here; the cached
                            // solids are kept.
                            this.shapes = null!;
                            ResetBoundingBox();
                            OnPropertyChangedAfter(nameof(this.Missing2DProjection), oldValue, propVal);
                            break;
                        }
                    default:
                        {
                            // Ids outside the PN_ range are matched to a parameter definition and
                            // stored by that parameter's name; an unmatched id returns false,
                            // signalling that the write was not applied.
                            if (Properties?.Definition?.Any(d => d.Id == propId) == true)
                            {
                                string name = Properties.Definition.GetItemById(propId).Name;
                                var oldValue = Properties[name];
                                OnPropertyChangedBefore(name, oldValue, propVal);
                                Properties.SetValue(name, propVal);
                                ResetCache();
                                OnPropertyChangedAfter(name, oldValue, propVal);
                            }
                            else
                                return false;
                            break;
                        }
                }
            }
            return true;
        }

        /// <summary>
        /// A non-null value from the base class wins; otherwise PN_ ids map to their properties and
        /// other ids to parameter values, and null comes back when nothing matches.
        /// </summary>
        protected override object? GetProp(int propId)
        {
            var val = base.GetProp(propId);
            if (val == null)
            {
                switch (propId)
                {
                    case PN_Definition:
                        return Definition;
                    case PN_BaseCurve:
                        return BaseCurve;
                    case PN_Name:
                        return Name;
                    case PN_CuttingHeight:
                        return CuttingHeight;
                    case PN_ViewScale:
                        return ViewScale;
                    case PN_WipeCurves:
                        return WipeCurves;
                    case PN_Missing2DProjection:
                        return this._missing2DProjection;
                    default:
                        {
                            // Presence is tested by id in Values, then the name is resolved from
                            // the definitions and the value is read by name; First throws when
                            // Values holds an id that has no matching definition.
                            if (Properties?.Values?.ContainsKey(propId) == true)
                            {
                                var name = Properties.Definition.First(n => n.Id == propId).Name;
                                return Properties[name];
                            }
                        }
                        break;
                }
            }
            return val;
        }

        /// <summary>
        /// Returns the id of the first definition with exactly that name, or -1 when none matches.
        /// </summary>
        protected int GetPropId(string propName)
        {
            if (Properties.Definition.Any(d => d.Name.Equals(propName)))
            {
                return Properties.Definition.FirstOrDefault(d => d.Name == propName).Id;
            }
            return -1;
        }
        #endregion

        public void RefreshDimName()
        {
            foreach (var dim in this.BingDimensionPoints)
            {
            }
        }

        /// <summary>
        /// Groups flagged OnlyForHatch are left out, and each curve is cloned, so callers can edit
        /// the returned array without changing the cached shapes.
        /// </summary>
        public override Curve2d[] GetCurves()
        {
            List<Curve2d> curve2ds = new List<Curve2d>();
            lock (LckShapeObj)
            {
                curve2ds.AddRange(this.GetShapesToDraw().Where(cg => cg.OnlyForHatch == false).SelectMany(cg => cg.Curve2ds.Select(c=>c.Clone())));
            }
            return curve2ds.ToArray();
        }

        /// <summary>
        /// The single-curve view of the element is the base curve object itself, not a copy.
        /// </summary>
        public override Curve2d GetCurve()
        {
            return this.BaseCurve;
        }

        /// <summary>
        /// Fills this element from another DirectComponent; src must be one, because comp is
        /// dereferenced without a null check.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            this.Type = src.Type;
            DirectComponent comp = src as DirectComponent;
            // Curve, points, parameters and transform are cloned, so the two elements do not share
            // them.
            this.BaseCurve = comp.BaseCurve?.Clone();
            this.Points = comp.Points.Clone();
            this.Properties = comp.Properties.Clone();
            this.Transform3d = comp.Transform3d?.Clone();
            // Shapes are taken from the source's drawing result and cloned group by group into a
            // new collection for this element.
            List<Curve2dGroup> c2gs = comp.GetShapesToDraw().Select(grp => grp.Clone()).ToList();
            this.shapes = new Curve2dGroupCollection();
            shapes.AddRange(c2gs);
            this.CopyMaterial2d(src as IComponentInstance);
            this.CopyMaterial3d(src as IComponentInstance);
            this.FusionMarkingIds = comp.FusionMarkingIds;
            this.OcclusionMarkingIds = comp.OcclusionMarkingIds;
            this.CuttingHeight = comp.CuttingHeight;
            this.ViewScale = comp.ViewScale;
            this.Missing2DProjection = comp.Missing2DProjection;
        }



        /// <summary>
        /// Tries to construct the concrete class registered for this element's Type, passing
        /// Definition to its constructor; an exception or a null result falls back to a plain
        /// DirectComponent, and Copy then fills in the state.
        /// </summary>
        public override LcElement Clone()
        {
            DirectComponent newItem = null;
            try
            {
                newItem = Activator.CreateInstance(this.Type.ClassType, this.Definition) as DirectComponent;
            }
            catch (Exception ex)
            {

            }
            if (newItem == null)
            {
                newItem = new DirectComponent(Definition);
            }
            newItem.Copy(this);
            return newItem;
        }

        object? _action;
        public object? Rt3DAction
        {
            get
            {
                // While no action is registered for this Type the lookup repeats on every read;
                // once one is found it is kept.
                if (_action == null)
                    LcDocument.Element3dActions.TryGetValue(this.Type, out _action);
                return _action;
            }
        }


        ListEx<Vector3>? snap3dPoints;
        public ListEx<Vector3> Snap3dPoints
        {
            get
            {
                // Created on first read, so the getter never returns null.
                if (snap3dPoints == null)
                {
                    snap3dPoints = new ListEx<Vector3>();
                }

                return snap3dPoints;

            }
        }
        public virtual void Invoke(string methodName, InvokeToken token)
        {

        }

        /// <summary>
        /// Fits the box to every shape point when the first group has a first curve; if the box is
        /// still empty and a base curve exists, the base curve's points are used instead.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            Box2 box = new Box2();
            var c2Ds = this.GetShapesToDraw();
            if (c2Ds != null && c2Ds.Count > 0 && c2Ds.FirstOrDefault()?.Curve2ds.FirstOrDefault() != null)
            {
                box.SetFromPoints(c2Ds.SelectMany(cs => cs.Curve2ds.SelectMany(c => c.GetPoints())).ToArray());
            }
            if (box.IsEmpty() && this.baseCurve != null)
            {
                box.ExpandByPoints(this.baseCurve.GetPoints());
            }
            return box;
        }

        /// <summary>
        /// Unlike the parameterless version, any non-null shape collection is used without checking
        /// its first curve.
        /// </summary>
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            Box2 box = new Box2();
            var c2ds = this.GetShapesToDraw();
            if (c2ds != null)
                box.SetFromPoints(c2ds.SelectMany(cs => cs.Curve2ds.SelectMany(c => c.GetPoints())).ToArray());
            if (box.IsEmpty() && this.baseCurve != null)
            {
                box.ExpandByPoints(this.baseCurve.GetPoints());
            }
            return box;
        }

        /// <summary>
        /// Rejects quickly by bounding boxes, then walks all shape points as one chain and tests
        /// each consecutive pair against the polygon. Points of neighbouring curves are paired too:
        /// with A,B from one curve and C,D from the next, segments AB, BC and CD are tested.
        /// </summary>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            if (!this.BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;
            Vector2[] vertexes = this.GetShapesToDraw().SelectMany(cs => cs.Curve2ds.SelectMany(c => c.GetPoints())).ToArray();
            for (int i = 0; i < vertexes.Length - 1; i++)
            {
                if (Intersect2d.IsPolygonWithLine(testPoly.Points, vertexes[i], vertexes[i + 1]))
                    return true;
            }
            return false;
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {

            // Inclusion is decided by bounding boxes alone: the element counts as included when
            // the polygon's box contains the element's box.
            var boundingBox = this.BoundingBox;
            return testPoly.BoundingBox.ContainsBox(boundingBox);
        }

        /// <summary>
        /// Only the base curve moves, and assigning the translated clone raises the change events
        /// and resets caches.
        /// </summary>
        public override void Translate(double dx, double dy)
        {
            if (BaseCurve != null)
                BaseCurve = BaseCurve.Clone().Translate(dx, dy);
        }

        public override void Offset(Vector2 offSetOptionPoint, Vector2 offsetDistance)
        {
            // Runs only when the subclass allows it and a base curve exists; other curve types are
            // left unchanged.
            if (IsCanChamfer && this.BaseCurve != null)
            {
                if (BaseCurve is Line2d line2d)
                {
                    // mid is the foot of the perpendicular from the picked point, and the line is
                    // moved from mid toward the picked point by the offset length. Example: line
                    // (0,0)-(10,0), pick (5,3), length 2 gives mid (5,0), direction (0,1) and
                    // target (5,2).
                    var mid = Line2d.FindFoot(line2d.Start, line2d.End, offSetOptionPoint);
                    var zxSL2 = (offSetOptionPoint - mid).Normalize();
                    Vector2 endParam = null;
                    var newPoint = offsetDistance.Length();
                    var newPoint1 = newPoint;
                    // Both branches compute the target the same way; a zero length moves the line
                    // onto the picked point itself.
                    if (zxSL2.X > 0)
                    {
                        endParam = newPoint == 0 ? offSetOptionPoint : mid + (offSetOptionPoint - mid).Normalize() * newPoint;

                    }
                    else
                    {
                        endParam = newPoint1 == 0 ? offSetOptionPoint : mid + (offSetOptionPoint - mid).Normalize() * newPoint1;
                    }
                    // Moves the existing line object in place rather than assigning BaseCurve,
                    // then raises OnTransformAfter.
                    line2d.Move(mid, endParam);
                    OnTransformAfter();
                    return;
                }
                if (BaseCurve is Polyline2d polyLine2d)
                {
                    var qd = offSetOptionPoint;
                    // The displacement is the picked point's direction from the origin scaled to
                    // the offset length; the offset polyline then replaces BaseCurve through the
                    // setter.
                    var yd = (qd.Clone().Normalize() * offsetDistance.Length());
                    this.BaseCurve = MathLib.Offset.OffsetApi.makeOffsetPolyline(polyLine2d, qd, yd);
                    OnTransformAfter();
                }
            }

        }


        /// <summary>
        /// Clears every derived cache; SetProp calls it after storing a new value, so the next
        /// reads rebuild shapes, solids and bounds.
        /// </summary>
        public virtual void ResetCache()
        {
            this.shapes = null!;
            this.solids = null!;
            ResetBoundingBox();
        }

        /// <summary>
        /// Writes under the keys FromDictionary reads; BaseCurve, ShapeCurves, both material sets
        /// and Major are written only when present, and the projection mode is stored as an int.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject>? dict = null)
        {
            dict = base.ToDictionary(dict);
            if (this.BaseCurve != null)
                dict.Add("BaseCurve", this.BaseCurve);
            #region 三维
            dict.Add("Points", this.Points);
            dict.Add("Name", this.Name);
            dict.Add("NumberType", this.NumberType);
            dict.Add("ViewScale", this.ViewScale);
            dict.Add("CuttingHeight", this.CuttingHeight);
            if(this.shapes != null)
                dict.Add("ShapeCurves", this.shapes);
            if (SolidMaterial2ds?.Count > 0)
                dict.Add("SolidMaterial2ds", this.SolidMaterial2ds);
            if (SolidMaterial3ds?.Count > 0)
                dict.Add("SolidMaterial3ds", this.SolidMaterial3ds);
            dict.Add("FusionMarkingIds", FusionMarkingIds);
            dict.Add("OcclusionMarkingIds", OcclusionMarkingIds);
            dict.Add("CrossLevelProjection", CrossLevelProjection);
            dict.Add("Missing2DProjection", (int)Missing2DProjection);
            if (this._major != null)
            {
                dict.Add("Major", this._major);
            }
            #endregion          

            return dict;
        }


        /// <summary>
        /// BaseCurve, Name, ViewScale and CuttingHeight go through setters and raise change events,
        /// while shapes, materials, the cross-level flag, projection mode and major are written to
        /// fields directly. Points, Name, NumberType and both id lists are read whether or not
        /// their keys are present.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            if (props.ContainsKey("BaseCurve"))
                this.BaseCurve = props.GetCurve2d("BaseCurve");

            #region 上传保存测试
            this.Points = props.GetVector2Array<LcList<Vector2>>("Points");
            this.Name = props.GetString("Name");
            this.NumberType = props.GetString("NumberType");
            if (props.ContainsKey("ViewScale"))
                this.ViewScale = props.GetInt("ViewScale");
            if (props.ContainsKey("CuttingHeight"))
                this.CuttingHeight = props.GetDouble("CuttingHeight");
            // Restored shapes go straight into the cache field after the setters above, which
            // clear it.
            if (props.ContainsKey("ShapeCurves"))
                this.shapes = props.GetObjects<Curve2dGroupCollection, Curve2dGroup>("ShapeCurves");
            if (props.ContainsKey("SolidMaterial2ds"))
            {
                this.SolidMaterial2ds = props.GetObject<LcSolidMaterials>("SolidMaterial2ds");
                // Host and Name are set again after loading, so each material set points back at
                // this element.
                this.SolidMaterial2ds.Host = this;
                this.SolidMaterial2ds.Name = "SolidMaterial2ds";
            }
            if (props.ContainsKey("SolidMaterial3ds"))
            {
                this.SolidMaterial3ds = props.GetObject<LcSolidMaterials>("SolidMaterial3ds");
                this.SolidMaterial3ds.Host = this;
                this.SolidMaterial3ds.Name = "SolidMaterial3ds";
            }
            this.FusionMarkingIds = props.GetLongArray<List<long>>("FusionMarkingIds");
            this.OcclusionMarkingIds = props.GetLongArray<List<long>>("OcclusionMarkingIds");
            if (props.ContainsKey("CrossLevelProjection"))
                this._crossLevelProjection = props.GetBool("CrossLevelProjection");
            if (props.ContainsKey("Missing2DProjection"))
                this._missing2DProjection = (ProjectionMode)props.GetInt("Missing2DProjection");
            if (props.ContainsKey("Major"))
            {
                this._major = props.GetString("Major");
            }


            #endregion
        }
        #region 材质

        /// <summary>
        /// 替代模型块的MaterialNameMap，MaterialUuidMap属性，提供截面材质定制功能
        /// </summary>
        public LcSolidMaterials? SolidMaterial2ds
        {
            get { return solidMaterial2ds; }
            set { solidMaterial2ds = value; }
        }
        LcSolidMaterials? solidMaterial2ds;//材料定制，本体用实例属性，应用来源于块定义（或者上级块，再往上块定义）

        /// <summary>
        /// 获取指定名称截面材质
        /// </summary>
        /// <param name="solidName">材质名称</param>
        /// <returns>材质对象</returns>
        public MaterialInfo2d GetSolidMaterial2d(string solidName)
        {
            return this.GetComMaterial2d(solidName);
        }

        /// <summary>
        /// 设置指定名称的截面材质
        /// </summary>
        /// <param name="solidName">材质名称</param>
        /// <param name="matUuid">设置的材质Uuid</param>
        public void SetMaterial2d(string solidName, string matUuid)
        {
            this.SetSolidMaterial2d(solidName, matUuid);
        }

        /// <summary>
        /// 构件的用于渲染的材质
        /// </summary>
        public LcSolidMaterials? SolidMaterial3ds
        {
            get { return solidMaterial3ds; }
            set { solidMaterial3ds = value; }
        }
        LcSolidMaterials? solidMaterial3ds;

        /// <summary>
        /// 构件跨平面投影
        /// </summary>
        public bool CrossLevelProjection { get => _crossLevelProjection; set => _crossLevelProjection = value; }

        /// <summary>
        /// 获取指定名称构件的用于渲染的材质
        /// </summary>
        /// <param name="solidName">材质名称</param>
        /// <returns>返回构件的用于渲染的材质名称</returns>
        public (MaterialFrom MaterialFrom, AlbeDor.MathLib.MaterialInfo MaterialInfo) GetSolidMaterial3d(string solidName)
        {
            return this.GetComMaterial3d(solidName);
        }

        /// <summary>
        /// 设置指定名称构件的用于渲染的材质
        /// </summary>
        /// <param name="solidName">材质名称</param>
        /// <param name="matUuid">设置的材质Uuid</param>
        public void SetMaterial3d(string solidName, string matUuid)
        {
            this.SetSolidMaterial3d(solidName, matUuid);
        }

        /// <summary>
        /// Default single solid name; a subclass with several solids returns its own list.
        /// </summary>
        public virtual string[] GetSolidNames() => new string[] { "实体1" };
        public virtual MaterialInfo[] GetSolidMaterials(Solid3d solid)
        {
            // For geometry with more than one group, each group's material is looked up by group
            // name, and when its MaterialFrom value is greater than the solid's, the solid's
            // material is used instead, so the smaller source value wins. With one group or none,
            // one material covers the whole solid.
            var solidMat = GetSolidMaterial3d(solid.Name);
            //群组默认材质转中最高的那个。
            if (solid.Geometry.Groups?.Length > 1)
            {
                (MaterialFrom MaterialFrom, AlbeDor.MathLib.MaterialInfo MaterialInfo) minMat;

                return solid.Geometry.Groups.Select(g =>
                {
                    minMat = GetSolidMaterial3d(g.Name);
                    if (minMat.MaterialFrom > solidMat.MaterialFrom)
                    {
                        minMat = solidMat;
                    }
                    return minMat.MaterialInfo;
                }).ToArray();
            }
            return new MaterialInfo[] { GetSolidMaterial3d(solid.Name).MaterialInfo };
        }
        /// <summary>
        /// 获取指定名称构件缺省二维材质
        /// </summary>
        /// <param name="solidName">材质名称</param>
        /// <returns>返回构件缺省二维材质uuid</returns>
        public string GetMaterial2d(string solidName)
        {
            // Null-conditional: null when no 2D material resolves for the name.
            return this.GetComMaterial2d(solidName)?.Uuid;
        }

        /// <summary>
        /// 获取指定名称构件用于渲染的材质
        /// </summary>
        /// <param name="solidName">材质名称</param>
        /// <returns>返回构件用于渲染的材质uuid</returns>
        public string GetMaterial3d(string solidName)
        {
            // A null MaterialInfo gives a null uuid.
            return this.GetComMaterial3d(solidName).MaterialInfo?.Uuid;
        }
        #endregion

        public virtual void OnModelCreateAfter(ModelObject node)
        {

        }
        public virtual void OnNodeRenderAfter(ModelNode node)
        {

        }
        public virtual void OnModelRemoveAfter(ModelObject node)
        {

        }

        public virtual void OnModelChangeAfter(ModelObject node)
        {

        }
        public virtual void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes)
        {
            // Hands the grouped dirty nodes to the shared default handler.
            this.DefaultOnModelBatchNotify(groupedNodes);
        }
        public override void OnRemoveBefore(ILcCollection parent)
        {
        }

        public override void OnRemoveAfter(ILcCollection parent)
        {
            // A null document or data manager skips notification; otherwise every model node
            // mapped to this element is reported as removed to the reference change manager.
            var eleNodes = this.Document?.DocModelDataManager?.GetEleMap(this);
            eleNodes?.ForEach(x => ReferenceChangeManager.OnReferenceRemoveAfter(x));
        }

        /// <summary>
        /// 参照关系
        /// </summary>
        public Dictionary<string, ReferencedManager> ReferencedManagers { get; set; } = new Dictionary<string, ReferencedManager>();
        public Dictionary<string, List<LcReference>> ReferenceArray { get; set; } = new Dictionary<string, List<LcReference>>();
        /// <summary>
        /// The base returns an empty list, meaning no references.
        /// </summary>
        public virtual List<LcReference> GetReferences(ModelNode node)
        {
            return new List<LcReference>();
        }

        /// <summary>
        /// Empty by default, so GetObjByRef finds no surface and SetProp passes an empty map to
        /// OnReferenceChanged.
        /// </summary>
        public virtual Dictionary<int, Surface3d> GetSurfaces()
        {
            return new Dictionary<int, Surface3d>();
        }

        public virtual void OnReferenceChanged(Dictionary<int, Surface3d> oldFaces)
        {

        }

        public virtual void OnReferenceChanged(Vector2 moeVec)
        {

        }

        /// <summary>
        /// Each tuple is passed in order to the static InitNodeManager; the dictionaries on this
        /// instance are not touched here.
        /// </summary>
        public void SetReferencedManager(List<(ModelNode, LcReference, string)> referencedEqupts)
        {
            foreach (var item in referencedEqupts)
            {
                ReferencedManager.InitNodeManager(item.Item1, item.Item2, item.Item3);
            }
        }
        /// <summary>
        /// Splits on ':' and keeps the last three parts, requires the third to read surface in any
        /// case, and parses the second as a surface id. Example: a:b:5:Surface keeps b, 5, Surface
        /// and looks up id 5. Fewer than three parts or a non-numeric id throws, and an unknown id
        /// returns the default value.
        /// </summary>
        public override object GetObjByRef(string stableRespresentation)
        {
            ListEx<string> para = AlbeDor.MathLib.JsString.split(stableRespresentation,":");
            if (para.Count > 3)
                para = para.Skip(para.Count - 3).ToListEx();
            if(para[2].ToLower() != "surface")
                return null;
            int propId = int.Parse(para[1]);
            bool re = GetSurfaces().TryGetValue(propId, out var su);
            return su;
        }

        /// <summary>
        /// 根据旋转角度调整外围面
        /// </summary>
        /// <param name="basePoint">旋转中心点</param>
        /// <param name="rotateAngle">选中角度</param>
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // The curve is rotated on a clone and assigned back, then the base class applies its
            // own rotation.
            BaseCurve = BaseCurve?.Clone()?.Rotate(basePoint, rotateAngle);
            base.Rotate(basePoint, rotateAngle);
        }

        /// <summary>
        /// 根据镜像面调整外围挎
        /// </summary>
        /// <param name="mirrorLineP1">线段一个端点</param>
        /// <param name="mirrorLineP2">线段另一个端点</param>
        public override void Mirror(Vector2 mirrorLineP1, Vector2 mirrorLineP2)
        {
            // Mirrors a clone of the curve and assigns it back, then lets the base class apply its
            // own mirror.
            BaseCurve = BaseCurve?.Clone()?.Mirror(mirrorLineP1, mirrorLineP2);
            base.Mirror(mirrorLineP1, mirrorLineP2);
        }
        /// <summary>
        /// 根据起点和终点位置调整外围面
        /// </summary>
        /// <param name="startPoint">起点位置</param>
        /// <param name="endPoint">终点位置</param>
        public override void Move(Vector2 startPoint, Vector2 endPoint)
        {
            // Only the base curve is moved; unlike Rotate and Mirror, the base implementation is
            // not called.
            BaseCurve = BaseCurve?.Clone()?.Move(startPoint, endPoint);
        }
    }
}
