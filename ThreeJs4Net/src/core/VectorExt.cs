using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>Vector3 helpers that need scene types (attributes, cameras).</summary>
    public static class Vector3Ext
    {
        /// <summary>Reads item index of the attribute into v (changed and returned).</summary>
        public static Vector3 FromBufferAttribute(this Vector3 v, BufferAttribute attribute, int index)
        {
            v.X = attribute.getX(index);
            v.Y = attribute.getY(index);
            v.Z = attribute.getZ(index);
            return v;
        }

        /// <summary>World point to normalized device coordinates of the camera (v changed and returned).</summary>
        public static Vector3 Project(this Vector3 v, Camera camera)
        {
            return v.ApplyMatrix4(camera.matrixWorldInverse).ApplyMatrix4(camera.projectionMatrix);
        }

        /// <summary>Normalized device coordinates of the camera to a world point (v changed and returned).</summary>
        public static Vector3 Unproject(this Vector3 v, Camera camera)
        {
            return v.ApplyMatrix4(camera.projectionMatrixInverse).ApplyMatrix4(camera.matrixWorld);
        }
    }

    public static class Vector2Ext
    {
        /// <summary>Reads item index of the attribute into v (changed and returned).</summary>
        public static Vector2 FromBufferAttribute(this Vector2 v, BufferAttribute attribute, int index)
        {
            v.X = attribute.getX(index);
            v.Y = attribute.getY(index);
            return v;
        }
    }

    /// <summary>Box3 helpers that need scene types.</summary>
    public static class Box3Ext
    {
        /// <summary>The world-space box of the object and its descendants.</summary>
        public static Box3 SetFromObject(this Box3 box, Object3D obj, bool precise = false)
        {
            box.MakeEmpty();
            return box.ExpandByObject(obj, precise);
        }

        public static Box3 ExpandByObject(this Box3 box, Object3D obj, bool precise = false)
        {
            obj.updateWorldMatrix(false, false);
            if (obj is IGeometry g && g.getGeometry() is BufferGeometry geometry)
            {
                var pos = geometry.attributes.position;
                if (precise && pos != null)
                {
                    var v = new Vector3();
                    for (int i = 0; i < pos.count; i++)
                        box.ExpandByPoint(v.FromBufferAttribute(pos, i).ApplyMatrix4(obj.matrixWorld));
                }
                else
                {
                    if (geometry.boundingBox == null) geometry.computeBoundingBox();
                    if (!geometry.boundingBox.IsEmpty())
                        box.Union(geometry.boundingBox.Clone().ApplyMatrix4(obj.matrixWorld));
                }
            }
            foreach (var child in obj.children)
                box.ExpandByObject(child, precise);
            return box;
        }
    }
}
