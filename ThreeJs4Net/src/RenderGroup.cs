/*
 * A scene node that holds ordinary children and also batches lightweight objects into shared
 * pools. Pools live under one child Group per object kind, created on demand by name in
 * GetPoolsGroup. AddPoolObjects bakes each object's transform into its geometry and places it in
 * the first pool that accepts it, creating a new pool when none does. RemovePoolObjects releases
 * pool items and resets the affected pools. UpdatePools pushes dirty pools into their geometry
 * attributes, index, draw groups and materials, so it has to run after adds and removes for the
 * changes to show. Clear removes ordinary children and then releases every pool.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreeJs4Net
{
    public class RenderGroup : Object3D
    {
        public RenderGroup()
        {
            type = "RenderGroup";
        }

        public Box2 RangeBox2;

        /// <summary>
        /// Maps an object kind to its pool group name; any other kind, such as Group, returns null.
        /// The group is created and attached without events on first request, so later lookups find
        /// it by name.
        /// </summary>
        private Group GetPoolsGroup(LightObjType type)
        {
            string name = null;
            switch (type)
            {
                case LightObjType.Line:
                    name = LinePoolKey;
                    break;
                case LightObjType.Mesh:
                    name = MeshPoolKey;
                    break;
                case LightObjType.Points:
                    name = PointsPoolKey;
                    break;
                case LightObjType.Sprite:
                    name = SpritePoolKey;
                    break;
            }
            if (name != null)
            {
                var ginst = GetObjectByName(name);
                if (ginst == null)
                {
                    ginst = new Group { name = name };
                    addNoEvents(ginst);
                }
                return (Group)ginst;
            }
            return null;
        }

        public void UpdatePools()
        {
            void update(LightObjType grpType)
            {
                // Each child of a pool group is expected to be a MeshPool, LinePool or PointsPool
                // wrapper.
                foreach (var item in GetPoolsGroup(grpType).children)
                {
                    Object3DPool pool = null;
                    BufferGeometry geometry = null;
                    if (item is MeshPool mp)
                    {
                        pool = mp.Pool;
                        geometry = mp.geometry;
                    }
                    else if (item is LinePool lp)
                    {
                        pool = lp.Pool;
                        geometry = lp.geometry;
                    }
                    else if (item is PointsPool pp)
                    {
                        pool = pp.Pool;
                        geometry = pp.geometry;
                    }
                    else
                    {
                        // An unrecognised child returns from update, so the later children of that
                        // group are not visited in this pass.
                        return;
                    }

                    // Only dirty pools are processed: all attributes are flagged for upload, the
                    // index is regrouped by material id, then materials and draw groups are taken
                    // from the index pool and the dirty flag is cleared.
                    if (pool.IsDirty)
                    {
                        foreach (var atti in geometry.attributes)
                            atti.Value.needsUpdate = true;
                        AttributePool atp = pool.AttriPool;
                        atp.IndexPool?.GroupByMatId();
                        (item as IMaterialObject).setMaterials(atp.IndexPool.Mats);
                        geometry.groups = atp.IndexPool.GeoGrps;
                        geometry.index.needsUpdate = true;
                        pool.IsDirty = false;
                    }
                }
            }
            update(LightObjType.Line);
            update(LightObjType.Mesh);
            update(LightObjType.Points);
            update(LightObjType.Sprite);
        }

        /// <summary>
        /// These names both locate and create the pool groups, so every pool group is found through
        /// them.
        /// </summary>
        const string LinePoolKey = "LinePools", MeshPoolKey = "MeshPools", PointsPoolKey = "PointsPoolKey", SpritePoolKey = "SpritePools";
        /// <summary>
        /// 把图形对象添加到渲染池中
        /// </summary>
        /// <param name="_object">图元对象，不能提供几何体的图元由于无法提取有效图形数据而不会被添加</param>
        public Object3D AddPoolObjects(params LightObject3D[] _objects)
        {
            foreach (var item in _objects)
            {
                // Top-level objects start with no parent matrix.
                AddLightObj(item, null);
            }
            return this;
        }

        /// <summary>
        /// Recursively bakes transforms into geometry: each object's local matrix is combined with
        /// the accumulated parent matrix and applied to its geometry, then the object is pooled and
        /// its children follow with the combined matrix.
        /// </summary>
        private void AddLightObj(LightObject3D _object, Matrix4 parentMatWorld)
        {
            _object.RenderGroup = this;
            _object.matrix = null;
            if (_object._position != null)
            {
                // Fast path: a top-level object with an empty (non-null) children array and no
                // rotation or scale is only translated. A null children array makes this
                // comparison false, so the matrix path is taken instead.
                if (parentMatWorld == null && _object.children?.Length <= 0 && _object._rotation == null && _object._scale == null)
                {
                    _object.geometry?.Translate(_object.position);
                    goto ApplyMat;
                }
                else
                {
                    _object.updateMatrix();
                } 
                // parent × local becomes the matrix passed to the children, so a grandchild's
                // geometry receives every ancestor's transform.
                if (parentMatWorld != null)
                {
                    var localWorld = new Matrix4();
                    localWorld.MultiplyMatrices(parentMatWorld, _object.matrix);
                    parentMatWorld = localWorld;
                }
                else
                    parentMatWorld = _object.matrix;
            }
            // Objects without a position still get the inherited parent matrix applied.
            if (parentMatWorld != null)
            {
                _object.geometry?.ApplyMatrix(parentMatWorld);
            }
            ApplyMat:

            if (_object.Type != LightObjType.Group && _object.geometry?.PositionLength > 0)
                PutPoolObjToPool(_object);
            if (_object.children != null)
                for (int i = 0; i < _object.children.Length; i++)
                {
                    AddLightObj(_object.children[i], parentMatWorld);
                }
        }

        static ListEx<LightObject3D> testobjs = new ListEx<LightObject3D>();
        /// <summary>
        /// Each existing pool in the kind's group is tried first. If none accepts the object, one
        /// new pool from NewOjbPool is added and all pools are tried again once; false means even
        /// then no pool accepted it.
        /// </summary>
        private bool PutPoolObjToPool(LightObject3D pobj)
        {
            Group grp = GetPoolsGroup(pobj.Type);
            int existPoolTimes = 0;
            while (true)
            {
                foreach (var item in grp.children)
                {
                    AcquireState status;
                    var poolItem = pobj.AcquirePoolItem(item, out status);
                    if (status == AcquireState.Succ)
                    {
                        pobj.PoolItem = poolItem;
                        return true;
                    }
                }

                if (existPoolTimes != 0)
                    break;
                var pool = pobj.NewOjbPool();
                grp.Add(pool);
                existPoolTimes++;
            }
            return false;
        }

        /// <summary>
        /// 把图形对象从渲染池中移除
        /// </summary>
        /// <param name="_object">需要移除的图元对象</param>
        public Object3D RemovePoolObjects(params LightObject3D[] _objects)
        {
            // Collects each touched pool once, so ResetStatus runs once per pool after all
            // releases.
            ListEx<Object3DPool> pools = new ListEx<Object3DPool>();
            for (int i = _objects.Length - 1; i >= 0; i--)
            {
                // Walks each given object's subtree, releasing every pooled non-group item and
                // clearing its PoolItem link.
                _objects[i].traverse(lo =>
                {
                    if(lo.Type != LightObjType.Group && lo.PoolItem != null)
                    {
                        var pool = lo.PoolItem.Pool;
                        pool.Release(lo.PoolItem);
                        lo.PoolItem = null;
                        if (!pools.Contains(pool))
                            pools.Add(pool);
                    }
                });
            }
            if(pools.Count > 0)
            {
                foreach (var item in pools)
                {
                    item.ResetStatus();
                }
            }
            return this;
        }

        /// <summary>
        /// 清除已添加的图形对象
        /// </summary>
        public Object3D ClearPoolObjects()
        {
            // Releases every pool of the kind; children that are not pool wrappers leave pool null
            // and are skipped.
            void Clear(LightObjType grpType)
            {
                foreach (var item in GetPoolsGroup(grpType).children)
                {
                    Object3DPool pool = null;
                    if (item is MeshPool mp)
                    {
                        pool = mp.Pool;
                    }
                    else if (item is LinePool lp)
                    {
                        pool = lp.Pool;
                    }
                    else if (item is PointsPool pp)
                    {
                        pool = pp.Pool;
                    }
                    pool?.ReleaseAll();
                }
            }
            Clear(LightObjType.Line);
            Clear(LightObjType.Mesh);
            Clear(LightObjType.Points);
            Clear(LightObjType.Sprite);
            return this;
        }

        public override Object3D Add(params Object3D[] _objects)
        {
            if (_objects.Length == 0) return this;

            // With several arguments, each is added through the single-object path.
            if (_objects.Length > 1)
            {
                for (var i = 0; i < _objects.Length; i++)
                {
                    Add(_objects[i]);
                }
                return this;
            }

            Object3D _object = _objects[0];

            // Meshes whose position array has fewer than 65535 entries get their transform baked
            // into the geometry and are offered to PutMeshIntoPool. That returns false, so the
            // mesh then continues to the normal child add.
            if (_object is Mesh)//为了支持颜色字段,短整型索引存储上限只支持255块不同材质
            {
                var mesh2 = _object as Mesh;
                if (mesh2.geometry.getAttribute("position").array.Length < 65535)
                {
                    // 3 is the squared length of the unit scale (1,1,1).
                    if (mesh2.position.LengthSq() > 0 || mesh2.rotation.ToVector3().LengthSq() > 0 || mesh2.scale.LengthSq() != 3)
                    {
                        Matrix4 matrix = new Matrix4();
                        matrix.Compose(mesh2.position, new Quaternion(0, 0, 0, 1).SetFromEuler(mesh2.rotation), mesh2.scale);
                        mesh2.geometry.applyMatrix4(matrix);
                    }
                    if (PutMeshIntoPool(mesh2))
                        return this;
                }
            }

            if (_object == this)
            {
                console.error("THREE.Object3D.add: object can\"t be added as a child of itself.", _objects);
                return this;
            }

            if (_object != null && _object is Object3D)
            {
                // Reparenting detaches the object from its previous parent first, so it is never a
                // child of two parents.
                if (_object.parent != null)
                {
                    _object.parent.Remove(_object);
                }

                _object.parent = this;
                children.Push(_object);

                _object.dispatchEvent(_addedEvent);
            }
            else
            {
                console.error("THREE.Object3D.add: object not an instance of THREE.Object3D.", _object);
            }

            return this;
        }

        private bool PutMeshIntoPool(Mesh mesh)
        {
            return false;
        }

        internal Object3D RemoveAt(ListEx<int> removeIndics)
        {
            // Removing in descending order keeps the remaining indices valid: [1,3] removes index
            // 3, then index 1.
            removeIndics.Sort();
            removeIndics.Reverse();
            for (int i = 0; i < removeIndics.Count; i++)
            {
                base.RemoveAt(removeIndics[i]);
            }
            return this;
        }

        /// <summary>
        /// 清除普通对象和绘制池
        /// </summary>
        public override Object3D Clear(bool recursion = true)
        {
            // Ordinary children are cleared first, then the pools are emptied, though their pool
            // groups stay as children.
            base.Clear(recursion);
            ClearPoolObjects();
            return this;
        }

        public override string ToString()
        {
            return $"RenderGroup: {name ?? string.Empty}";
        }

        /// <summary>
        /// Drops all references and clears the geometry attributes, leaving the mesh unusable. The
        /// geometry must be non-null here.
        /// </summary>
        internal void ClearMeshData(Mesh mesh)
        {
            mesh.position = null;
            mesh.rotation = null;
            mesh.quaternion = null;
            mesh.scale = null;
            mesh.matrixWorld = null;
            mesh.matrix = null;
            mesh.modelViewMatrix = null;
            mesh.normalMatrix = null;
            mesh.uuid = null;
            mesh.name = null;
            mesh.geometry.attributes.Clear();
            mesh.geometry = null;
            mesh.up = null;
            mesh.userData = null;
            mesh.animations = null;
            mesh.type = null;
        }

        /// <summary>
        /// 增量模式和覆盖模式
        /// 增量模式再添加东西的时候会把以前Attribute的数据复制过来，使用性能优化上限远大于内存优化节省的那些空间
        /// </summary>
        /// <param name="value"></param>
        public void SetPoolQuickAppend(bool value)
        {
            void SetQuick(LightObjType grpType)
            {
                // Only MeshPool and LinePool children take the setting; other pool children are
                // skipped.
                foreach (var item in GetPoolsGroup(grpType).children)
                    if (item is MeshPool mp)
                    {
                        mp.SetQuickAppend(value);
                    }
                    else if (item is LinePool lp)
                    {
                        lp.SetQuickAppend(value);
                    }
            }
            SetQuick(LightObjType.Line);
            SetQuick(LightObjType.Mesh);
            SetQuick(LightObjType.Points);
            SetQuick(LightObjType.Sprite);
        }
    }
}
