/*
 * Base type for surfaces: holds boundary profiles and helpers that subclasses use to evaluate
 * their defining curves. The default plane intersection walks the profile loops, while meshing and
 * transforms do nothing until overridden.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 曲面基类
    /// </summary>
    public abstract class Surface3d
    {
        public List<Profile3> Profiles = new List<Profile3>();
        public bool IsRegular;

        protected Surface3d()
        {
        }

        /// <summary>
        /// Concatenates the lists IntersectCurveWithPlane returns for every outer-loop curve of
        /// every profile; only OuterLoop is read.
        /// </summary>
        public virtual List<Curve3d> IntersectPlane(Plane plane, double tolerance = 1e-8)
        {
            var result = new List<Curve3d>();
            foreach (var profile in Profiles)
            {
                foreach (var curve in profile.OuterLoop)
                {
                    var intersections = IntersectCurveWithPlane(curve, plane, tolerance);
                    result.AddRange(intersections);
                }
            }
            return result;
        }

        protected List<Curve3d> IntersectCurveWithPlane(Curve3d curve, Plane plane, double tolerance)
        {
            var result = new List<Curve3d>();
            if (curve is Line3d line)
            {
                plane.IntersectLine(line, null);
            }
            return result;
        }

        public virtual TrianglateResult Trianglate(ModelLOD lod = ModelLOD.Middle)
        {
            return null;
        }

        public virtual void Translate(Vector3 offset)
        {
        }

        public virtual void RotateRoundAxis(Vector3 origin, Vector3 axis, double angle)
        {
        }

        /// <summary>
        /// A zero-length domain returns 0.
        /// </summary>
        protected static double NormalizeParameter(double value, Interval domain)
        {
            if (domain.IsSingleton)
                return 0;

            return domain.NormalizedParameterAt(value);
        }

        protected static Vector3 EvaluateCurvePoint(Curve3d curve, double parameter, Interval domain)
        {
            if (curve == null)
                return null;

            // NURBS curves and polylines take the parameter as is; other curves take its relative
            // position in the domain, e.g. 3 in [2,4] becomes 0.5.
            if (curve is NurbsCurve3d || curve is Polyline3d)
                return curve.GetPointAt(parameter, null);

            return curve.GetPointAt(NormalizeParameter(parameter, domain), null);
        }

        protected static Vector3 EvaluateCurveTangent(Curve3d curve, double parameter, Interval domain)
        {
            if (curve == null)
                return null;

            if (curve is NurbsCurve3d || curve is Polyline3d)
                return curve.GetTangentAt(parameter, null);

            return curve.GetTangentAt(NormalizeParameter(parameter, domain), null);
        }

        protected static Vector3 CreatePerpendicularUnitVector(Vector3 axis)
        {
            if (axis == null)
                return Vector3.XAxis;

            Vector3 axisDir = axis.Clone().Normalize();
            // Y replaces X as the reference when |axis·X| exceeds 0.9, which keeps the cross
            // product well away from zero; e.g. axis (1,0,0) gives (1,0,0)×(0,1,0) = (0,0,1).
            Vector3 reference = Math.Abs(axisDir.Dot(Vector3.XAxis)) > 0.9 ? Vector3.YAxis : Vector3.XAxis;
            return axisDir.Clone().Cross(reference).Normalize();
        }
    }
}
