/*
 * Chainable extensions that set one Euler angle of a component instance's transform and return the
 * same instance; the XY, XZ and YZ planes map to rotation about Z, Y and X.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
	public static class ComExt
    {
        public static LcComponentInstance SetXYRotation(this LcComponentInstance coms, double angle)
        {
            // The clone is edited and then reassigned, so the change goes through the Transform3d
            // setter and the other two angles stay as they were.
            var b = coms.Transform3d.Clone();
            b.Euler.Z = angle;
            coms.Transform3d = b;
            return coms;
        }

        public static LcComponentInstance SetXZRotation(this LcComponentInstance coms, double angle)
        {
            var b = coms.Transform3d.Clone();
            b.Euler.Y = angle;
            coms.Transform3d = b;
            return coms;
        }

        public static LcComponentInstance SetYZRotation(this LcComponentInstance coms, double angle)
        {
            var b = coms.Transform3d.Clone();
            b.Euler.X = angle;
            coms.Transform3d = b;
            return coms;
        }
    }
}
