/*
 * Places the elements of an ElementSpace in the drawing through one transform matrix, so the same
 * contents can appear moved, rotated, scaled or mirrored without copying them. Every property
 * write goes through SetProps and then SetProp, which raises before and after change events and
 * calls Reset to drop the cached inverse matrix, insert point and bounding box; the getters
 * rebuild those caches lazily. Geometric edits compose a new matrix onto the current one. Picking,
 * box selection and bounding boxes map between outer and local coordinates through Matrix and
 * MatrixInverse. Setting a container subscribes to its change events, so edits inside it reset
 * this reference's bounding box and mark it changed.
 */
using AlbeDor.MathLib;

using System.Collections.Generic;

namespace AlbeDor.Core.Elements {
    public class LcContainerRef : LcElement, IElementContainerRef {
        /// <summary>
        /// Starts as identity, so a new reference shows its contents at their own coordinates;
        /// ToDictionary omits the matrix while it stays identity.
        /// </summary>
        private Matrix3 _matrix = Matrix3.Identity;

        /// <summary>
        /// Property ids for SetProps. SetProp handles them only after base.SetProp declines an id,
        /// so an id the base class accepts never reaches the cases here; LcXrefRef adds its own ids
        /// in the 10200 range.
        /// </summary>
        public const int PN_Matrix = 10100;
        public const int PN_InsertPoint = 10101;
        public const int PN_ClipRegion = 10102;
        public const int PN_Container = 10103;
        public const int PN_IsClipOn = 10104;
        public const int PN_Name = 10105;

        private string _name;
        public string Name {
            get => _name;
            // Like every writable property here, the setter routes through SetProps so the change
            // raises events and runs Reset.
            set => SetProps((PN_Name, value));			
        }

        private ClipRegion _clipRegion;
        public ClipRegion ClipRegion
        {
            get => _clipRegion;
            set => SetProps((PN_ClipRegion, value));
        }

        /// <summary>
        /// A clip region is stored as two separate dictionary entries, and FromDictionary rebuilds
        /// it only when both keys are present.
        /// </summary>
        private const string ClipRegionKey = "ClipRegionRegion";
        private const string ClipRegionOppsiteKey = "ClipRegionIsOpposite";

        private bool _isClipOn;
        public bool IsClipOn
        {
            get => _isClipOn;
            set => SetProps((PN_IsClipOn, value));
        }

        private ElementSpace _container;
        /// <summary>
        /// The getter fills a null field from GetContainer; the base version returns the field
        /// itself, so a null container stays null unless an override supplies one. A container
        /// obtained that way is stored directly, without the event subscriptions SetProp adds.
        /// </summary>
        public ElementSpace Container {
            get
            {
                if (_container == null)
                {
                    _container = GetContainer();
                };
                return _container;
            }
            protected set
            {
                // Reassigning the same instance returns early, so the handlers are not removed and
                // re-added and no change events fire.
                if(_container == value)
                {
                    return;
                }
                SetProps((PN_Container, value));
            }
        }

        /// <summary>
        /// 获取容器
        /// </summary>
        protected virtual ElementSpace GetContainer()
        {
            return _container;
        }

        private Vector2 _insertPoint;
        /// <summary>
        /// Read from the matrix translation on first access and cached; Reset clears the cache, so
        /// after any matrix change the next read is recomputed.
        /// </summary>
        public Vector2 InsertPoint {
            get {
                if(_insertPoint == null) {
                    _insertPoint = Matrix.GetTranslateVector();
                }
                return _insertPoint;
            }
            set => SetProps((PN_InsertPoint, value));
        }

        /// <summary>
        /// Plain field outside SetProps: setting it raises no events and clears no caches, and it
        /// is serialized only when nonzero.
        /// </summary>
        public double InsertHeight;
        public Matrix3 Matrix {
            get => _matrix;
            set => SetProps((PN_Matrix, value));
        }

        private Matrix3 _matrixInverse;
        /// <summary>
        /// Built by inverting a clone of Matrix on first use and kept until Reset sets it back to
        /// null.
        /// </summary>
        public Matrix3 MatrixInverse
        {
            get
            {
                if (_matrixInverse == null)
                {
                    _matrixInverse = Matrix.Clone().Invert();
                }
                return _matrixInverse;
            }
        }
        /// <summary>
        /// Any dirty state other than None in the container marks this reference as Change; the
        /// container going back to None does not clear it.
        /// </summary>
        private void Container_DirtyTypeChangedEvent(LcObject obj, DirtyType oldval, DirtyType newval)
        {
            if (newval != DirtyType.None)
            {
                DirtyType = DirtyType.Change;
            }
        }

        /// <summary>
        /// A change inside the container can change this reference's footprint, so the box is
        /// reset, the reference marked changed, and the event re-raised from here with the original
        /// sender.
        /// </summary>
        private void Container_ObjectChangedAfter(object sender, ObjectChangedEventArgs e)
        {
            ResetBoundingBox();
            DirtyType = DirtyType.Change;
            OnObjectChangedAfter(sender, e);
        }

        private void Container_PropertyChangedAfter(object sender, PropertyChangedEventArgs e)
        {
            ResetBoundingBox();
            DirtyType = DirtyType.Change;
            OnPropertyChangedAfter(sender, e);
        }

        /// <summary>
        /// Returns Empty when there is no container or it has no elements. Otherwise the
        /// container's box becomes a four-corner polygon, is transformed by Matrix, and the result
        /// is the axis-aligned box of the moved corners. Example: a container box x 0..2, y 0..1
        /// under a 90° counter-clockwise rotation about the origin gives corners (0,0), (0,1),
        /// (-1,2), (-1,0) after mapping, so the box is x -1..0, y 0..2.
        /// </summary>
        public override Box2 GetBoundingBox()
		{
            Box2 bbox = Box2.Empty;
            if (Container == null || Container.Elements.Count == 0)
                return bbox;
            Box2 bx = Container.BoundingBox;
            if(double.IsNaN(bx.Width) || double.IsNaN(bx.Height))
            {
                bx.ExpandByPoint(Matrix.GetTranslateVector());
            }
            else
            {
                Polygon2d polygon2D = Container.BoundingBox.ToPolygon();
                polygon2D.ApplyMatrix(Matrix);
                bbox.SetFromPoints(polygon2D.Points);
            }
            return bbox;
        }

        /// <summary>
        /// The caller's matrix is applied after this reference's own, and each element is boxed
        /// under that combined matrix, so nested references compose their matrices down the chain;
        /// no container gives Empty.
        /// </summary>
        public override Box2 GetBoundingBox(Matrix3 matrix)
		{
            Matrix3 childMatrix = matrix * Matrix;
            Box2 bbox = Box2.Empty;
            if (Container != null)
            {
                foreach (LcElement obj in Container.Elements)
                {
                    bbox.Union(obj.GetBoundingBox(childMatrix));
                }
            }
            return bbox;
        }

        /// <summary>
        /// Maps the query box into local space, searches the container's spatial index, asks each
        /// hit for its own matching children, and prefixes each child's matrix with this
        /// reference's Matrix. A missing container or index gives an empty result; when an element
        /// appears more than once, the first entry is kept.
        /// </summary>
        public override Dictionary<LcElement, Matrix3> GetChildElementsBybox(Box2 bbox)
        {
            Dictionary<LcElement, Matrix3> childElementMatrixs = new Dictionary<LcElement, Matrix3>();

            Box2 newBox = bbox.Clone();
            if(Matrix != null)
            {
                Matrix3 invertMatrix = Matrix.Clone().Invert();
                // All four corners are mapped back, so under rotation the local box covers the
                // whole preimage of the query box.
                newBox = bbox.ToPolygon(invertMatrix).BoundingBox;
            }

            List<IBoundingBox> elements = Container?.SpatialIndex?.Search(newBox, 0) ?? new List<IBoundingBox>(0);
            foreach (IBoundingBox element in elements)
            {
                // The local box is passed down, so each hit tests the query in the coordinates it
                // lives in.
                Dictionary<LcElement, Matrix3> subChildMatrix = (element as LcElement).GetChildElementsBybox(newBox);
                foreach (KeyValuePair<LcElement, Matrix3> item in subChildMatrix)
                {
                    if(Matrix != null)
                    {
                        if(!childElementMatrixs.ContainsKey(item.Key))
                        {
                            // The child's own matrix is pre-multiplied by this reference's Matrix
                            // to give the child's full placement.
                            childElementMatrixs.Add(item.Key, Matrix * item.Value);
                        }
                    }
                    else
                    {
                        if (!childElementMatrixs.ContainsKey(item.Key))
                        {
                            childElementMatrixs.Add(item.Key, item.Value.Clone());
                        }
                    }
                }
            }

            return childElementMatrixs;
        }

        /// <summary>
        /// 检测对象是否与多边形相交
        /// </summary>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // Quick reject against this reference's world box before any polygon is transformed.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;

            // A clone of the polygon is mapped into local coordinates with MatrixInverse so
            // children can test it against their own geometry.
            Polygon2d testPolygon2D = (testPoly.Clone() as Polygon2d).Multiply(MatrixInverse);
            foreach (LcElement element in Container.Elements)
            {
                // Without a list the method returns true at the first hit. With a list, every hit
                // is recorded as a RefChildElement tied to this reference and the result is
                // whether the list is non-empty. Example: a list that already holds one entry from
                // an earlier call and gets no new hits still yields true.
                if (intersectChildren == null)
                {
                    if (element.IntersectWithBox(testPolygon2D))
                    {
                        return true;
                    }
                }
                else
                {
                    if (element.IntersectWithBox(testPolygon2D))
                    {
                        intersectChildren.Add(new RefChildElement(element, this));
                    }
                }
            }

            if (intersectChildren == null)
            {
                return false;
            }

            return intersectChildren.Count > 0;
        }

        /// <summary>
        /// Without a list, every visible child must lie inside the polygon and hidden children are
        /// skipped. With a list, included visible children are recorded and the result is true only
        /// when the list count equals the total element count. Example: three elements, one hidden,
        /// two included, empty list passed in gives 2 against 3, so false.
        /// </summary>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;

            Polygon2d testPolygon2D = testPoly.Multiply(MatrixInverse);
            foreach (LcElement element in Container.Elements)
            {
                if (element.GetVisible())
                {
                    if (includedChildren == null)
                    {
                        if (!element.IncludedByBox(testPolygon2D))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (element.IncludedByBox(testPolygon2D))
                        {
                            includedChildren.Add(new RefChildElement(element, this));
                        }
                    }
                }
            }

            if (includedChildren == null)
            {
                return true;
            }

            return includedChildren.Count == Container.Elements.Count;
        }

        /// <summary>
        /// The base check accepts everything with an empty message; LcProfileRef overrides it with
        /// real validation.
        /// </summary>
        public virtual bool Check(out string msg) {
            msg = "";
            return true;
        }

		/// <summary>
		/// Each transform is left-multiplied, so it acts after the existing placement, in outer
		/// coordinates. Example: with Matrix translating by (10,0), scaling by 2 about the origin
		/// turns that translation into (20,0). Assigning through the Matrix setter raises events
		/// and runs Reset.
		/// </summary>
		public override void Scale(Vector2 basePoint, double scaleFactor)
		{
            Matrix3 scaleMatrix = Matrix3.GetScale(scaleFactor, basePoint);
            Matrix = scaleMatrix * Matrix;
        }

        /// <summary>
        /// This overload ignores scaleFactor and composes only the supplied matrix.
        /// </summary>
        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            Matrix = matrix3 * Matrix;
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
		{
            Matrix3 rotateMatrix = Matrix3.RotateInRadian(rotateAngle, basePoint);
            Matrix = rotateMatrix * Matrix;
        }

		public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
		{
            Matrix3 mirrorMatrix = Matrix3.GetMirror(axisStart, axisEnd);
            Matrix = mirrorMatrix * Matrix;
		}

        public override void Move(Vector2 startPoint, Vector2 endPoint)
		{
            Matrix3 moveMatrix = Matrix3.GetMove(startPoint, endPoint);
            Matrix = moveMatrix * Matrix;
		}

        public override void Translate(double dx, double dy)
		{
            Matrix = Matrix3.GetTranslate(dx, dy) * Matrix;
		}

        /// <summary>
        /// Returns this so the call can be chained on clones.
        /// </summary>
        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            Matrix = matrix * Matrix;
            return this;
        }

        /// <summary>
        /// Base first; for ids it declines, each case raises Before with the old and new value,
        /// stores the value, runs Reset and raises After. Unknown ids return false so a subclass
        /// can take them next. The `as` casts leave the field null on a wrong type, while the bool
        /// cast throws on null.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
		{
            if(!base.SetProp(propId, propVal)) {
                switch (propId) {
                    case PN_InsertPoint: {
                            var oldVal = _insertPoint;
                            OnPropertyChangedBefore(nameof(InsertPoint), oldVal, propVal);
                            _insertPoint = propVal as Vector2;
                            // The point is written into Elements[6] and [7] of the current matrix
                            // object in place rather than through the Matrix setter, so no Matrix
                            // change events fire; Reset then clears the cached inverse and insert
                            // point, and the next InsertPoint read recomputes from the matrix.
                            Matrix.Elements[6] = _insertPoint.X;
                            Matrix.Elements[7] = _insertPoint.Y;
                            Reset();
                            OnPropertyChangedAfter(nameof(InsertPoint), oldVal, propVal);
                            break;
                        }
                    case PN_Matrix: {
                            var oldVal = _matrix;
                            OnPropertyChangedBefore(nameof(Matrix), oldVal, propVal);
                            _matrix = propVal as Matrix3;
                            Reset();
                            OnPropertyChangedAfter(nameof(Matrix), oldVal, propVal);
                            break;
                        }
                    case PN_ClipRegion: {
                            var oldVal = _clipRegion;
                            OnPropertyChangedBefore(nameof(ClipRegion), oldVal, propVal);
                            _clipRegion = propVal as ClipRegion;
                            Reset();
                            OnPropertyChangedAfter(nameof(ClipRegion), oldVal, propVal);
                            break;
                        }
                    case PN_Container:
                        {
                            var oldVal = _container;
                            OnPropertyChangedBefore(nameof(Container), oldVal, propVal);
                            // Handlers are removed from the old container before the field is
                            // replaced, so only the current container drives this reference's
                            // dirty state and bounding box.
                            if (_container != null)
                            {
                                _container.DirtyTypeChangedEvent -= Container_DirtyTypeChangedEvent;
                                _container.PropertyChangedAfter -= Container_PropertyChangedAfter;
                                _container.ObjectChangedAfter -= Container_ObjectChangedAfter;
                            }
                            _container = propVal as ElementSpace;
                            if (_container != null)
                            {
                                _container.DirtyTypeChangedEvent += Container_DirtyTypeChangedEvent;
                                _container.ObjectChangedAfter += Container_ObjectChangedAfter;
                                _container.PropertyChangedAfter += Container_PropertyChangedAfter;
                            }
                            Reset();
                            OnPropertyChangedAfter(nameof(Container), oldVal, propVal);
                        }
                        break;
                    case PN_IsClipOn: {
                            var oldVal = _isClipOn;
                            OnPropertyChangedBefore(nameof(IsClipOn), oldVal, propVal);
                            _isClipOn = (bool)propVal;
                            Reset();
                            OnPropertyChangedAfter(nameof(IsClipOn), oldVal, propVal);
                        }
                        break;
                    case PN_Name: {
                            var oldVal = _name;
                            OnPropertyChangedBefore(nameof(Name), oldVal, propVal);
                            _name = (string)propVal;
                            Reset();
                            OnPropertyChangedAfter(nameof(Name), oldVal, propVal);
                        }
                        break;
                    default:
                        return false;
                }
            }
			return true;
		}

        /// <summary>
        /// Falls back to the raw fields only when the base returns null; unlike the InsertPoint
        /// getter, this returns the cached point field, which is null after Reset.
        /// </summary>
        protected override object GetProp(int propId)
		{
            object obj = base.GetProp(propId);
            if(obj == null) {
                switch (propId) {
                    case PN_InsertPoint:
                        return _insertPoint;
                    case PN_Matrix:
                        return _matrix;
                    case PN_ClipRegion:
                        return _clipRegion;
                    case PN_Container:
                        return _container;
                    case PN_IsClipOn:
                        return _isClipOn;
                    case PN_Name:
                        return _name;
                }
            }
			return obj;
		}

        public override LcElement Clone()
		{
            return null;
		}

        /// <summary>
        /// Copies Matrix, ClipRegion, IsClipOn and Name through their setters, so each raises
        /// change events; Container and InsertHeight are not copied here, and LcXrefRef copies its
        /// Xref itself.
        /// </summary>
        public override void Copy(LcElement src)
		{
            base.Copy(src);
            LcContainerRef containerRef = (LcContainerRef)src;
            Matrix = containerRef.Matrix;
            ClipRegion = containerRef.ClipRegion;
            IsClipOn = containerRef.IsClipOn;
            Name = containerRef.Name;
		}

        /// <summary>
        /// Local to outer coordinates via Matrix; FromWcs reverses it through the cached inverse.
        /// </summary>
        public Vector2 ToWcs(Vector2 point)
        {
            return Matrix.MultiplyPoint(point);
        }

        public Vector2 FromWcs(Vector2 point)
        {
            return MatrixInverse.MultiplyPoint(point);
        }

        /// <summary>
        /// Clears every cache derived from the matrix or container; each SetProp branch calls it.
        /// </summary>
        public void Reset(){
            ResetBoundingBox();
            _matrixInverse = null;
            _insertPoint = null;
        }

        #region 属性序列化
        /// <summary>
        /// Adds an entry only for a value that differs from its default. Example: a new reference
        /// with identity matrix, no name, clipping off and InsertHeight 0 adds nothing beyond the
        /// base entries. Dictionary.Add throws if the base already wrote one of these keys.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null) {
            dict = base.ToDictionary(dict);

            if (!string.IsNullOrEmpty(Name)) {
                dict.Add("Name", Name);
            }
            if (Matrix != null && !Matrix.IsIdentity()) {
                dict.Add("Matrix", Matrix);
            }
            if (IsClipOn) {
                dict.Add("IsClipOn", IsClipOn);
            }

            if (ClipRegion != null) {
                dict.Add(ClipRegionKey, ClipRegion.Region);
                dict.Add(ClipRegionOppsiteKey, ClipRegion.IsOpposite);
            }
            if(InsertHeight != 0) {
                dict.Add("InsertHeight", InsertHeight);
            }
            return dict;
        }

        /// <summary>
        /// Every key is optional and a missing one leaves the current value. The region is read
        /// with an `as` cast, so a stored curve that is not a Polyline2d gives a ClipRegion with a
        /// null region.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props) {
            base.FromDictionary(props);
            if (props.ContainsKey("Name")) {
                Name = props.GetString("Name");
            }
            if (props.ContainsKey("Matrix")) {
                Matrix = props.GetMatrix3("Matrix");
            }
            if (props.ContainsKey("IsClipOn")) {
                IsClipOn = props.GetBool("IsClipOn");
            }
            if(props.ContainsKey("InsertHeight")) {
                InsertHeight = props.GetDouble("InsertHeight");
            }
            if (props.ContainsKey(ClipRegionKey) && props.ContainsKey(ClipRegionOppsiteKey)) {
                Polyline2d region = props.GetCurve2d(ClipRegionKey) as Polyline2d;
                bool isOppsite = props.GetBool(ClipRegionOppsiteKey);
                ClipRegion = new ClipRegion(region, isOppsite);
            }
        }
        #endregion
    }

}
