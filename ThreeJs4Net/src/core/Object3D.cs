using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>
    /// three.js Object3D: a node of the scene graph with its local transform (position, rotation/quaternion, scale),
    /// its matrices and its children. The highlight/gray flags feed the merged-model tags and raise
    /// a "massiveTagChange" event when they change.
    /// </summary>
    public class Object3D : EventDispatcher
    {
        private static int _object3DId;
        protected static EventArgs _addedEvent = new EventArgs { type = "added" };
        protected static EventArgs _removedEvent = new EventArgs { type = "removed" };

        public const string ChildAddedEvent = "childadded";
        public const string ChildRemovedEvent = "childremoved";
        public const string MassiveTagChangeEvent = "massiveTagChange";

        public int id = Interlocked.Increment(ref _object3DId);
        public string uuid = Guid.NewGuid().ToString();
        public string name = "";
        public string type = "Object3D";

        public Object3D parent;
        public ListEx<Object3D> children = new ListEx<Object3D>();

        public Vector3 up = new Vector3(0, 1, 0);
        public Vector3 position = new Vector3();
        public Vector3 scale = new Vector3(1, 1, 1);

        private Euler _rotation;
        private Quaternion _quaternion;

        public Matrix4 matrix = new Matrix4();
        public Matrix4 matrixWorld = new Matrix4();
        public Matrix4 modelViewMatrix = new Matrix4();
        public Matrix3 normalMatrix = new Matrix3();

        public bool matrixAutoUpdate = true;
        public bool matrixWorldAutoUpdate = true;
        public bool matrixWorldNeedsUpdate;

        public bool visible = true;
        public bool castShadow;
        public bool receiveShadow;
        public bool frustumCulled = true;
        public int renderOrder;

        public object animations;
        public JsObj<object> userData = new JsObj<object>();
        public JsObj<object> ext = new JsObj<object>();

        private bool _isHighLight;
        private bool _isGrayShow;
        private uint _highLightColor;

        public Object3D()
        {
            _quaternion = new Quaternion();
            rotation = new Euler();
        }

        public Euler rotation
        {
            get => _rotation;
            set
            {
                _rotation?.OffChange(OnRotationChange);
                _rotation = value ?? new Euler();
                _rotation.OnChange(OnRotationChange);
                OnRotationChange();
            }
        }

        public Quaternion quaternion
        {
            get => _quaternion;
            set
            {
                _quaternion = value ?? new Quaternion();
                _rotation?.OffChange(OnRotationChange);
                _rotation.SetFromQuaternion(_quaternion, _rotation.Order, false);
                _rotation.OnChange(OnRotationChange);
            }
        }

        private void OnRotationChange()
        {
            _quaternion.SetFromEuler(_rotation, false);
        }

        public bool IsHighLight
        {
            get => _isHighLight;
            set { if (_isHighLight != value) { _isHighLight = value; RaiseMassiveTagChange(nameof(IsHighLight)); } }
        }

        public bool IsGrayShow
        {
            get => _isGrayShow;
            set { if (_isGrayShow != value) { _isGrayShow = value; RaiseMassiveTagChange(nameof(IsGrayShow)); } }
        }

        public uint HighLightColor
        {
            get => _highLightColor;
            set { if (_highLightColor != value) { _highLightColor = value; RaiseMassiveTagChange(nameof(HighLightColor)); } }
        }

        private void RaiseMassiveTagChange(string what)
        {
            dispatchEvent(new EventArgs { type = MassiveTagChangeEvent, target = this, value = what });
        }

        #region listeners of the tracking code
        public void OnChildAdded(EventHandler handler) => addEventListener(ChildAddedEvent, handler);
        public void OnChildRemoved(EventHandler handler) => addEventListener(ChildRemovedEvent, handler);
        public void OnMassiveTagChange(EventHandler handler) => addEventListener(MassiveTagChangeEvent, handler);
        public void RemoveChildAddedListener(EventHandler handler) => removeEventListener(ChildAddedEvent, handler);
        public void RemoveChildRemovedListener(EventHandler handler) => removeEventListener(ChildRemovedEvent, handler);
        public void RemoveMassiveTagChange(EventHandler handler) => removeEventListener(MassiveTagChangeEvent, handler);

        /// <summary>Called by the renderer before it draws the object (renderer, object, camera, geometry, material, group).</summary>
        public Action<WebGLRenderer, Object3D, Camera, object, object, object> onBeforeRenderAction;
        #endregion

        #region transform
        public virtual Object3D applyMatrix4(Matrix4 m)
        {
            if (matrixAutoUpdate) updateMatrix();
            matrix.Premultiply(m);
            matrix.Decompose(position, _quaternion, scale);
            _rotation.OffChange(OnRotationChange);
            _rotation.SetFromQuaternion(_quaternion, _rotation.Order, false);
            _rotation.OnChange(OnRotationChange);
            return this;
        }

        /// <summary>Older three.js name of applyMatrix4.</summary>
        public Object3D applyMatrix(Matrix4 m) => applyMatrix4(m);

        public Object3D TranslateOnAxis(Vector3 axis, double distance)
        {
            var v = axis.Clone().ApplyQuaternion(_quaternion);
            position.Add(v.MulScalar(distance));
            return this;
        }

        public Object3D TranslateX(double distance) => TranslateOnAxis(new Vector3(1, 0, 0), distance);
        public Object3D TranslateY(double distance) => TranslateOnAxis(new Vector3(0, 1, 0), distance);
        public Object3D TranslateZ(double distance) => TranslateOnAxis(new Vector3(0, 0, 1), distance);

        /// <summary>Turns a local point into world space (the argument is changed and returned).</summary>
        public Vector3 LocalToWorld(Vector3 vector) => vector.ApplyMatrix4(matrixWorld);

        /// <summary>Turns a world point into local space (the argument is changed and returned).</summary>
        public Vector3 WorldToLocal(Vector3 vector) => vector.ApplyMatrix4(new Matrix4().Copy(matrixWorld).Invert());

        public void LookAt(double x, double y, double z) => LookAt(new Vector3(x, y, z));

        public virtual void LookAt(Vector3 target)
        {
            updateWorldMatrix(true, false);
            var worldPos = matrixWorld.ExtractPosition(new Vector3());
            // Cameras look down their -Z axis, other objects down +Z.
            var z = this is Camera ? worldPos.Clone().Sub(target) : target.Clone().Sub(worldPos);
            if (z.LengthSq() == 0) z.Z = 1;
            z.Normalize();
            var x = up.Clone().Cross(z);
            if (x.LengthSq() == 0)
            {
                // up and z are parallel: nudge z a little
                if (Math.Abs(up.Z) == 1) z.X += 0.0001; else z.Z += 0.0001;
                z.Normalize();
                x = up.Clone().Cross(z);
            }
            x.Normalize();
            var y = z.Clone().Cross(x);
            var q = new Quaternion().SetFromRotationMatrix(new Matrix4().MakeBasis(x, y, z));
            if (parent != null)
            {
                var pq = new Quaternion();
                parent.matrixWorld.Decompose(new Vector3(), pq, new Vector3());
                q = MultiplyQuaternions(pq.Invert(), q);
            }
            quaternion = q;
        }

        private static Quaternion MultiplyQuaternions(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.X * b.W + a.W * b.X + a.Y * b.Z - a.Z * b.Y,
                a.Y * b.W + a.W * b.Y + a.Z * b.X - a.X * b.Z,
                a.Z * b.W + a.W * b.Z + a.X * b.Y - a.Y * b.X,
                a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        public Vector3 getWorldPosition(Vector3 target = null)
        {
            target ??= new Vector3();
            updateWorldMatrix(true, false);
            return matrixWorld.ExtractPosition(target);
        }

        public virtual Vector3 getWorldDirection(Vector3 target = null)
        {
            target ??= new Vector3();
            updateWorldMatrix(true, false);
            var e = matrixWorld.Elements;
            return target.Set(e[8], e[9], e[10]).Normalize();
        }

        public virtual void updateMatrix()
        {
            matrix.Compose(position, _quaternion, scale);
            matrixWorldNeedsUpdate = true;
        }

        public virtual void updateMatrixWorld(bool force = false)
        {
            if (matrixAutoUpdate) updateMatrix();
            if (matrixWorldNeedsUpdate || force)
            {
                if (parent == null)
                    matrixWorld.Copy(matrix);
                else
                    matrixWorld.MultiplyMatrices(parent.matrixWorld, matrix);
                matrixWorldNeedsUpdate = false;
                force = true;
            }
            foreach (var child in children)
            {
                if (child.matrixWorldAutoUpdate || force)
                    child.updateMatrixWorld(force);
            }
        }

        public virtual void updateWorldMatrix(bool updateParents, bool updateChildren)
        {
            if (updateParents && parent != null) parent.updateWorldMatrix(true, false);
            if (matrixAutoUpdate) updateMatrix();
            if (parent == null)
                matrixWorld.Copy(matrix);
            else
                matrixWorld.MultiplyMatrices(parent.matrixWorld, matrix);
            if (updateChildren)
            {
                foreach (var child in children)
                    if (child.matrixWorldAutoUpdate) child.updateWorldMatrix(false, true);
            }
        }
        #endregion

        #region hierarchy
        public virtual Object3D Add(params Object3D[] objects)
        {
            foreach (var obj in objects)
            {
                if (obj == null || obj == this) continue;
                obj.RemoveFromParent();
                obj.parent = this;
                children.Add(obj);
                obj.dispatchEvent(new EventArgs { type = _addedEvent.type, target = obj });
                dispatchEvent(new EventArgs { type = ChildAddedEvent, target = this, value = obj });
            }
            return this;
        }

        /// <summary>Adds children without raising any event.</summary>
        protected Object3D addNoEvents(params Object3D[] objects)
        {
            foreach (var obj in objects)
            {
                if (obj == null || obj == this) continue;
                obj.parent?.children.Remove(obj);
                obj.parent = this;
                children.Add(obj);
            }
            return this;
        }

        public virtual Object3D Remove(params Object3D[] objects)
        {
            foreach (var obj in objects)
            {
                int index = children.IndexOf(obj);
                if (index >= 0) RemoveAt(index);
            }
            return this;
        }

        public virtual void RemoveAt(int index)
        {
            var obj = children[index];
            obj.parent = null;
            children.RemoveAt(index);
            obj.dispatchEvent(new EventArgs { type = _removedEvent.type, target = obj });
            dispatchEvent(new EventArgs { type = ChildRemovedEvent, target = this, value = obj });
        }

        public Object3D RemoveFromParent()
        {
            parent?.Remove(this);
            return this;
        }

        /// <summary>Removes all children; with dispose, also disposes them.</summary>
        public virtual Object3D Clear(bool dispose = false)
        {
            for (int i = children.Count - 1; i >= 0; i--)
            {
                var child = children[i];
                RemoveAt(i);
                if (dispose) child.Dispose();
            }
            return this;
        }

        public Object3D GetObjectByName(string name) => GetObjectByProperty(o => o.name == name);

        public Object3D GetObjectById(int id) => GetObjectByProperty(o => o.id == id);

        private Object3D GetObjectByProperty(Func<Object3D, bool> match)
        {
            if (match(this)) return this;
            foreach (var child in children)
            {
                var found = child.GetObjectByProperty(match);
                if (found != null) return found;
            }
            return null;
        }

        public void traverse(Action<Object3D> callback)
        {
            callback(this);
            for (int i = 0; i < children.Count; i++)
                children[i].traverse(callback);
        }

        public void traverseVisible(Action<Object3D> callback)
        {
            if (!visible) return;
            callback(this);
            for (int i = 0; i < children.Count; i++)
                children[i].traverseVisible(callback);
        }
        #endregion

        public virtual void Raycast(Raycaster raycaster, ListEx<Raycaster.Intersection> intersects)
        {
        }

        public virtual Object3D Clone(bool recursive = true)
        {
            var clone = (Object3D)Activator.CreateInstance(GetType(), true);
            clone.Copy(this, recursive);
            return clone;
        }

        public virtual Object3D Copy(Object3D source, bool recursive = true)
        {
            name = source.name;
            up.Copy(source.up);
            position.Copy(source.position);
            _rotation.Order = source._rotation.Order;
            _quaternion.Copy(source._quaternion);
            _rotation.OffChange(OnRotationChange);
            _rotation.Copy(source._rotation);
            _rotation.OnChange(OnRotationChange);
            scale.Copy(source.scale);
            matrix.Copy(source.matrix);
            matrixWorld.Copy(source.matrixWorld);
            matrixAutoUpdate = source.matrixAutoUpdate;
            matrixWorldAutoUpdate = source.matrixWorldAutoUpdate;
            matrixWorldNeedsUpdate = source.matrixWorldNeedsUpdate;
            visible = source.visible;
            castShadow = source.castShadow;
            receiveShadow = source.receiveShadow;
            frustumCulled = source.frustumCulled;
            renderOrder = source.renderOrder;
            userData = source.userData?.clone() ?? new JsObj<object>();
            ext = source.ext?.clone() ?? new JsObj<object>();
            _isHighLight = source._isHighLight;
            _isGrayShow = source._isGrayShow;
            _highLightColor = source._highLightColor;
            if (recursive)
            {
                foreach (var child in source.children)
                    Add(child.Clone(true));
            }
            return this;
        }

        public virtual void Dispose()
        {
            dispatchEvent(new EventArgs { type = "dispose", target = this });
        }
    }
}
