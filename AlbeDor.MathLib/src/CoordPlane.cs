using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// A working plane laid on a planar surface: Z along the surface normal, X along the surface's
    /// parameter X axis (or any direction in the plane), Y completing a right-handed frame.
    /// </summary>
    public class CoordPlane : WorkPlane
    {
        /// <summary>
        /// Sets the axes from the surface and the origin to origin dropped onto the surface plane.
        /// </summary>
        public CoordPlane GetCoordPlane(PlanarSurface3d surface, Vector3 origin)
        {
            ZAxis = surface.Normal.Clone().Normalize();
            var x = surface.ParameterXAxis?.Clone() ?? new Vector3();
            x.ProjectOnPlane(ZAxis);
            if (x.LengthSq() < 1e-20)
            {
                // Any direction in the plane: the axis least aligned with the normal, projected.
                x = System.Math.Abs(ZAxis.X) < 0.9 ? Vector3.XAxis : Vector3.YAxis;
                x.ProjectOnPlane(ZAxis);
            }
            XAxis = x.Normalize();
            YAxis = ZAxis.Clone().Cross(XAxis).Normalize();
            Origin = surface.Plane.ProjectPoint(origin, new Vector3());
            return this;
        }

        /// <summary>
        /// Moves the origin to the centre of the surface's outer loop vertices, transformed by matrix
        /// when one is given.
        /// </summary>
        public CoordPlane CalcuGravityCenter(PlanarSurface3d surface, Matrix4 matrix)
        {
            var points = surface.Profiles[0].GetOutLoopVertexes();
            if (points.Count == 0) return this;
            var center = new Vector3();
            foreach (var p in points) center.Add(p);
            center.DivScalar(points.Count);
            if (matrix != null) center.ApplyMatrix4(matrix);
            Origin = center;
            return this;
        }
    }
}
