/*
 * Transform-only container with no geometry or materials. It converts to a plain Group, with its
 * transform copied across.
 */
namespace ThreeJs4Net
{
    public class LightGroup : LightObject3D
    {
        public LightGroup() : base(null, System.Array.Empty<Material>())
        {
            Type = LightObjType.Group;
        }

        protected override Object3D ToObject3DNoChild()
        {
            var grp = new Group();
            CopyTransToObject3D(grp);
            return grp;
        }

        /// <summary>
        /// Returning a null item and a null pool keeps groups out of object pooling.
        /// </summary>
        internal override PoolItem AcquirePoolItem(Object3D objPool, out AcquireState state)
        {
            state = AcquireState.None;
            return null;
        }

        internal override Object3D NewOjbPool()
        {
            return null;
        }
    }
}
