/*
 * Extends a planar surface with a public link to another surface and a usage flag; each of its
 * three constructors only forwards the plane and loop data to the matching base constructor.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace AlbeDor.MathLib
{
    public class PushPullSurface3d : PlanarSurface3d
    {
        public Surface3d LinkSurface;
        public bool IsUsed;

        public PushPullSurface3d(Plane plane, List<Curve3d> outloop)
        : base(plane, outloop)
        {

        }

        public PushPullSurface3d(Plane plane, Profile3 profile)
        : base (plane, profile)
        {

        }

        public PushPullSurface3d(Plane plane, List<Profile3> profiles)
        : base (plane, profiles)
        {

        }
    }
}
