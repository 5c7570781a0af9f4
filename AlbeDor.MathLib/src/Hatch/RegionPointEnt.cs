/*
 * Base for entities that stand for a single point. It reports the kPointEnt type, answers isKindOf
 * for kPointEnt before deferring to the base, and routes point2d and Ops to the getPoint that each
 * subclass supplies.
 */
namespace AlbeDor.MathLib.Hatch
{
    internal abstract class RegionPointEnt : RegionEntity
    {
        protected abstract RegionPoint2D getPoint();

        public RegionPointEnt() : base() { }
        public RegionPointEnt(RegionPointEnt source) : base(source) { }

        public override bool isKindOf(RegionEntity.Type entityType)
        {
            if (entityType == Type.kPointEnt) return true;
            return base.isKindOf(entityType);
        }

        public override RegionEntity.Type type() { return RegionEntity.Type.kPointEnt; }

        public RegionPoint2D point2d()
        {
            return getPoint();
        }

        public RegionPoint2D Ops()
        {
            return getPoint();
        }
    }
}
