/*
 * Extends Frustum with visibility tests that reduce an object or a sprite to a world-space
 * bounding sphere and pass it to IntersectsSphere. Both tests write into the sphere held by
 * Frustum.GetContext and use it as scratch space instead of allocating a new one.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public static class FrustumExt
    {
        public static bool IntersectsObject(this Frustum frustum, Object3D _object)
        {
            if (_object == null)
                return false;
            FrustumContext context = Frustum.GetContext();
            // Objects that expose a geometry use its bounding sphere, which is computed on first
            // need; otherwise the object must implement IBounding, and anything else counts as not
            // intersecting.
            if (_object is IGeometry)
            {
                BufferGeometry geometry = (_object as IGeometry).getGeometry();
                if (geometry.boundingSphere == null)
                    geometry.computeBoundingSphere();

                // Copying first means the geometry's own local-space sphere is left unchanged by
                // the world transform.
                context._sphere.Copy(geometry.boundingSphere).ApplyMatrix4(_object.matrixWorld);
            }
            else
            {
                var bounding = _object as IBounding;
                if (bounding != null)
                {
                    // The sphere is read by field name; when it is null, computeBoundingSphere
                    // fills it and the field is read again.
                    var sphere = (Sphere)_object.GetField("boundingSphere");
                    if (sphere == null)
                    {
                        bounding.computeBoundingSphere();
                        sphere = (Sphere)_object.GetField("boundingSphere");
                    }
                    context._sphere.Copy(sphere).ApplyMatrix4(_object.matrixWorld);
                }
                else
                {
                    return false;
                }
            }

            return frustum.IntersectsSphere(context._sphere);
        }

        public static bool IntersectsSprite(this Frustum frustum, Sprite sprite)
        {
            Sphere sphere = Frustum.GetContext()._sphere;
            // The center is reset because the scratch sphere still holds whatever the previous
            // test left in it.
            sphere.Center.Set(0, 0, 0);
            // 0.7071067811865476 is √0.5, the distance from the origin to the corner (0.5, 0.5) of
            // a unit square centred there.
            sphere.Radius = 0.7071067811865476;
            sphere.ApplyMatrix4(sprite.matrixWorld);
            return frustum.IntersectsSphere(sphere);
        }
    }
}
