/*
 * Holds a solid's surface and its profile as plain fields.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    public class PushPullFace
    {
        public Surface3d SolidSurface;
        public Profile3d SolidProfile;
    }
}
