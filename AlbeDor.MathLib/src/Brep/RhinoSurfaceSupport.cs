/*
 * Two analytic surfaces of revolution, a cone and a cylinder, each defined by an origin, a unit
 * axis, a unit x-axis perpendicular to it, a radius and a height, with u an angle in radians and v
 * a distance along the axis. Constructors normalize the axis, derive the x-axis from it and then
 * build a boundary profile from the finished geometry, unless a profile is passed in. PointAt and
 * NormalAt evaluate each surface in closed form, and Trianglate samples them on a grid whose
 * density depends on the level of detail. For the cone, Origin is the apex and the radius grows
 * linearly with v.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib.Brep
{
    /// <summary>
    /// Light local Rhino-style cone helper.
    /// This is parameter-based but reduced:
    /// it keeps analytic circular-base evaluation, simplified normals,
    /// and Line3d-based profiles.
    /// </summary>
    public class RhinoConeSurface3d : Surface3d
    {
        public Vector3 Origin { get; set; }
        public Vector3 Axis { get; set; }
        public Vector3 XAxis { get; set; }
        public double Radius { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// The cone's apex is Origin itself; the base circle lies Height along Axis from it, around
        /// BaseCenter.
        /// </summary>
        public Vector3 Apex
        {
            get { return Origin.Clone(); }
        }
        public Vector3 BaseCenter
        {
            get { return Origin.Clone().AddScaledVector(Axis, Height); }
        }

        /// <summary>
        /// Default domains are a full turn in u and [0, height] in v, so v = height reaches the
        /// base circle at full Radius; xAxis is passed as null, so CreateXAxis picks one.
        /// </summary>
        public RhinoConeSurface3d(Vector3 origin, Vector3 axis, double radius, double height)
            : this(origin, axis, null, radius, height, new Interval(0, Math.PI * 2), new Interval(0, height))
        {
        }

        public RhinoConeSurface3d(Vector3 origin, Vector3 axis, double radius, double height, Profile3 profile)
            : this(origin, axis, null, radius, height, new Interval(0, Math.PI * 2), new Interval(0, height), true, profile)
        {
        }

        public RhinoConeSurface3d(Vector3 origin, Vector3 axis, Vector3 xAxis, double radius, double height,
            Interval domainU, Interval domainV, bool isClosed = true)
        {
            Origin = origin ?? new Vector3();
            // Axis is normalized before CreateXAxis and CreateProfile, since the x-axis is
            // projected against it and the profile reads it; a null axis becomes the Z axis.
            Axis = (axis ?? Vector3.ZAxis).Clone().Normalize();
            XAxis = CreateXAxis(Axis, xAxis);
            Radius = radius;
            Height = height;
            DomainU = domainU;
            DomainV = domainV;
            IsClosed = isClosed;
            // CreateProfile must run last because it reads Axis, XAxis, Radius, Height, DomainU
            // and IsClosed assigned above.
            Profiles = CreateProfile();
        }

        public RhinoConeSurface3d(Vector3 origin, Vector3 axis, Vector3 xAxis, double radius, double height,
            Interval domainU, Interval domainV, bool isClosed, Profile3 profile)
        {
            Origin = origin ?? new Vector3();
            Axis = (axis ?? Vector3.ZAxis).Clone().Normalize();
            XAxis = CreateXAxis(Axis, xAxis);
            Radius = radius;
            Height = height;
            DomainU = domainU;
            DomainV = domainV;
            IsClosed = isClosed;
            // The given profile replaces the generated one, so Profiles holds exactly that one
            // element.
            Profiles = new List<Profile3> { profile };
        }

        public Interval DomainU { get; set; } = new Interval(0, Math.PI * 2);
        public Interval DomainV { get; set; } = new Interval(0, 1);
        public bool IsClosed { get; set; } = true;

        public Vector3 PointAt(double u, double v)
        {
            // perpendicularAxis = Axis × XAxis completes a right-handed frame (XAxis,
            // perpendicularAxis, Axis), as both inputs are unit and perpendicular.
            Vector3 perpendicularAxis = Axis.Clone().Cross(XAxis).Normalize();
            // A singleton u domain pins the angle to its T0, and v is clamped into DomainV, so
            // out-of-range parameters land on the boundary.
            double angle = DomainU.IsSingleton ? DomainU.T0 : u;
            double heightParameter = DomainV.Clamp(v);
            double distanceFromApex = heightParameter - DomainV.T0;
            // With Radius 2, Height 4 and DomainV [0, 4], v = 2 gives radius 2 * 2 / 4 = 1 at
            // distance 2 from the apex, and v = 4 gives the full radius 2 on the base circle.
            double radiusAtHeight = EvaluateRadius(heightParameter);

            return Origin.Clone()
                .AddScaledVector(XAxis, radiusAtHeight * Math.Cos(angle))
                .AddScaledVector(perpendicularAxis, radiusAtHeight * Math.Sin(angle))
                .AddScaledVector(Axis, distanceFromApex);
        }

        public Vector3 NormalAt(double u, double v)
        {
            Vector3 perpendicularAxis = Axis.Clone().Cross(XAxis).Normalize();
            double angle = DomainU.IsSingleton ? DomainU.T0 : u;
            Vector3 radial = XAxis.Clone().MulScalar(Math.Cos(angle))
                .Add(perpendicularAxis.Clone().MulScalar(Math.Sin(angle))).Normalize();
            // The result is |Height|·radial − sign(Height)·|Radius|·Axis, which for positive
            // values is perpendicular to the generator Radius·radial + Height·Axis from the apex;
            // with Radius 1 and Height 1 it is (radial − Axis)/√2. It does not depend on v.
            double heightSign = Height >= 0 ? 1 : -1;

            return radial.MulScalar(Math.Abs(Height))
                .Sub(Axis.Clone().MulScalar(heightSign * Math.Abs(Radius))).Normalize();
        }

        public override TrianglateResult Trianglate(ModelLOD lod)
        {
            // Middle gives a 16 × 2 grid, Low 8 × 1, and any other level 32 × 4.
            int segU = lod == ModelLOD.Middle ? 16 : lod == ModelLOD.Low ? 8 : 32;
            int segV = lod == ModelLOD.Middle ? 2 : lod == ModelLOD.Low ? 1 : 4;

            ListEx<Vector3> pointArr = new ListEx<Vector3>();
            ListEx<int> indexArr = new ListEx<int>();
            ListEx<Vector3> normalArr = new ListEx<Vector3>();

            // Steps divide the whole domains, so the grid spans DomainU and DomainV exactly.
            double uStep = DomainU.Length / segU;
            double vStep = DomainV.Length / segV;

            for (int i = 0; i < segU; i++)
            {
                double u1 = DomainU.T0 + uStep * i;
                double u2 = DomainU.T0 + uStep * (i + 1);

                for (int j = 0; j < segV; j++)
                {
                    double v1 = DomainV.T0 + vStep * j;
                    double v2 = DomainV.T0 + vStep * (j + 1);

                    var p1 = PointAt(u1, v1);
                    var p2 = PointAt(u2, v1);
                    var p3 = PointAt(u1, v2);
                    var p4 = PointAt(u2, v2);

                    var n1 = NormalAt(u1, v1);
                    var n2 = NormalAt(u2, v1);
                    var n3 = NormalAt(u1, v2);
                    var n4 = NormalAt(u2, v2);

                    // Each cell appends its own four vertices, so no vertex is shared between
                    // cells: Low detail yields 8 × 1 × 4 = 32 vertices and 16 triangles.
                    int baseIndex = pointArr.Count;
                    // With points pushed as p1, p2, p3, p4, the triangles are (p1, p2, p3) and
                    // (p3, p2, p4), split along the p2–p3 diagonal.
                    indexArr.Push(baseIndex + 0, baseIndex + 1, baseIndex + 2);
                    indexArr.Push(baseIndex + 2, baseIndex + 1, baseIndex + 3);

                    pointArr.Push(p1, p2, p3, p4);
                    normalArr.Push(n1, n2, n3, n4);
                }
            }

            return new TrianglateResult(
                GeoUtil.GenerateVertexArr(pointArr),
                indexArr.ToArray(),
                GeoUtil.GenerateVertexArr(normalArr),
                null);
        }

        public RhinoConeSurface3d Clone()
        {
            // Clone goes through the constructor that rebuilds Profiles from the geometry, so the
            // copy carries the generated profile.
            return new RhinoConeSurface3d(Origin.Clone(), Axis.Clone(), XAxis.Clone(), Radius, Height, DomainU, DomainV, IsClosed);
        }

        private double EvaluateRadius(double heightParameter)
        {
            // A height within 1e-8 of zero gives radius 0 instead of dividing by it.
            if (Math.Abs(Height) <= 1e-8)
                return 0;
            // Linear in the distance from DomainV.T0: 0 at the apex and Radius once that distance
            // equals Height.
            return Radius * ((heightParameter - DomainV.T0) / Height);
        }

        private List<Profile3> CreateProfile()
        {
            Vector3 perpendicularAxis = Axis.Clone().Cross(XAxis).Normalize();
            // The base arc runs from DomainU.T0 to T1 around BaseCenter; its last argument is true
            // only for an open surface spanning less than a full turn.
            Arc3d baseArc = CreateArc(BaseCenter, XAxis, perpendicularAxis, Radius, DomainU.T0, DomainU.T1,
                !IsClosed && DomainU.Length < Math.PI * 2 - 1e-8);

            // The loop goes along the arc, from its end to the apex, then back to its start, so
            // consecutive curves share endpoints and the loop closes.
            List<Curve3d> loop = new List<Curve3d>
            {
                baseArc,
                new Line3d(baseArc.End, Apex),
                new Line3d(Apex, baseArc.Start)
            };

            return new List<Profile3> { new Profile3 { OuterLoop = loop } };
        }

        private static Vector3 CreateXAxis(Vector3 axis, Vector3 xAxis)
        {
            // The given x-axis is projected onto the plane normal to axis; when it is null, no
            // longer than 1e-8, or projects to length 1e-8 or less as when parallel to axis, the
            // perpendicular from Surface3d is used.
            if (xAxis != null && xAxis.Length() > 1e-8)
            {
                Vector3 projected = xAxis.Clone().ProjectOnPlane(axis).Normalize();
                if (projected.Length() > 1e-8)
                    return projected;
            }
            return Surface3d.CreatePerpendicularUnitVector(axis);
        }

        private static Arc3d CreateArc(Vector3 center, Vector3 xAxis, Vector3 yAxis, double radius, double startAngle, double endAngle, bool clockwise)
        {
            var arc = new Arc3d(center.Clone(), radius, startAngle, endAngle, clockwise);
            // With yAxis = Axis × XAxis and unit perpendicular inputs, xAxis × yAxis equals Axis,
            // so the arc lies in a plane normal to the surface axis.
            arc.Normal = xAxis.Clone().Cross(yAxis).Normalize();
            arc.XAxis = xAxis.Clone().Normalize();
            // This runs after Normal and XAxis are set, and the profile code reads arc.Start and
            // arc.End right afterwards.
            arc.computeStartAndEndPoint();
            return arc;
        }
    }

    /// <summary>
    /// Light version of Rhino logic: analytic parameter-based cylindrical surface.
    /// </summary>
    public class RhinoCylinderSurface3d : Surface3d
    {
        public Vector3 Origin { get; set; }
        public Vector3 Axis { get; set; }
        public Vector3 XAxis { get; set; }
        public double Radius { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// The top circle is centered Height along Axis from Origin, which is the base center.
        /// </summary>
        public Vector3 TopCenter
        {
            get { return Origin.Clone().AddScaledVector(Axis, Height); }
        }

        /// <summary>
        /// Same defaults as the cone: a full turn in u and [0, height] in v, so v = height reaches
        /// the top circle.
        /// </summary>
        public RhinoCylinderSurface3d(Vector3 origin, Vector3 axis, double radius, double height)
            : this(origin, axis, null, radius, height, new Interval(0, Math.PI * 2), new Interval(0, height))
        {
        }

        public RhinoCylinderSurface3d(Vector3 origin, Vector3 axis, double radius, double height, Profile3 profile)
            : this(origin, axis, null, radius, height, new Interval(0, Math.PI * 2), new Interval(0, height), true, profile)
        {
        }

        public RhinoCylinderSurface3d(Vector3 origin, Vector3 axis, Vector3 xAxis, double radius, double height,
            Interval domainU, Interval domainV, bool isClosed = true)
        {
            Origin = origin ?? new Vector3();
            Axis = (axis ?? Vector3.ZAxis).Clone().Normalize();
            XAxis = CreateXAxis(Axis, xAxis);
            Radius = radius;
            Height = height;
            DomainU = domainU;
            DomainV = domainV;
            IsClosed = isClosed;
            Profiles = CreateProfile();
        }

        public RhinoCylinderSurface3d(Vector3 origin, Vector3 axis, Vector3 xAxis, double radius, double height,
            Interval domainU, Interval domainV, bool isClosed, Profile3 profile)
        {
            Origin = origin ?? new Vector3();
            Axis = (axis ?? Vector3.ZAxis).Clone().Normalize();
            XAxis = CreateXAxis(Axis, xAxis);
            Radius = radius;
            Height = height;
            DomainU = domainU;
            DomainV = domainV;
            IsClosed = isClosed;
            Profiles = new List<Profile3> { profile };
        }

        public Interval DomainU { get; set; } = new Interval(0, Math.PI * 2);
        public Interval DomainV { get; set; } = new Interval(0, 1);
        public bool IsClosed { get; set; } = true;

        public Vector3 PointAt(double u, double v)
        {
            Vector3 perpendicularAxis = Axis.Clone().Cross(XAxis).Normalize();
            double angle = DomainU.IsSingleton ? DomainU.T0 : u;
            double heightParameter = DomainV.Clamp(v);

            // Radius is constant, so v only moves the point along Axis by its clamped distance
            // from DomainV.T0; with default domains PointAt(0, height) is Origin + Radius·XAxis +
            // height·Axis.
            return Origin.Clone()
                .AddScaledVector(XAxis, Radius * Math.Cos(angle))
                .AddScaledVector(perpendicularAxis, Radius * Math.Sin(angle))
                .AddScaledVector(Axis, heightParameter - DomainV.T0);
        }

        public Vector3 NormalAt(double u, double v)
        {
            Vector3 perpendicularAxis = Axis.Clone().Cross(XAxis).Normalize();
            double angle = DomainU.IsSingleton ? DomainU.T0 : u;
            // The normal is the unit radial direction at the angle, the same for every v.
            return XAxis.Clone().MulScalar(Math.Cos(angle))
                .Add(perpendicularAxis.Clone().MulScalar(Math.Sin(angle))).Normalize();
        }

        public override TrianglateResult Trianglate(ModelLOD lod)
        {
            int segU = lod == ModelLOD.Middle ? 16 : lod == ModelLOD.Low ? 8 : 32;
            int segV = lod == ModelLOD.Middle ? 2 : lod == ModelLOD.Low ? 1 : 4;

            ListEx<Vector3> pointArr = new ListEx<Vector3>();
            ListEx<int> indexArr = new ListEx<int>();
            ListEx<Vector3> normalArr = new ListEx<Vector3>();

            double uStep = DomainU.Length / segU;
            double vStep = DomainV.Length / segV;

            for (int i = 0; i < segU; i++)
            {
                double u1 = DomainU.T0 + uStep * i;
                double u2 = DomainU.T0 + uStep * (i + 1);

                for (int j = 0; j < segV; j++)
                {
                    double v1 = DomainV.T0 + vStep * j;
                    double v2 = DomainV.T0 + vStep * (j + 1);

                    var p1 = PointAt(u1, v1);
                    var p2 = PointAt(u2, v1);
                    var p3 = PointAt(u1, v2);
                    var p4 = PointAt(u2, v2);

                    var n1 = NormalAt(u1, v1);
                    var n2 = NormalAt(u2, v1);
                    var n3 = NormalAt(u1, v2);
                    var n4 = NormalAt(u2, v2);

                    int baseIndex = pointArr.Count;
                    indexArr.Push(baseIndex + 0, baseIndex + 1, baseIndex + 2);
                    indexArr.Push(baseIndex + 0, baseIndex + 2, baseIndex + 3);

                    // Points are pushed as p1, p2, p4, p3, so indices (0,1,2) and (0,2,3) give
                    // triangles (p1, p2, p4) and (p1, p4, p3): split along the p1–p4 diagonal
                    // instead of the cone's p2–p3, with the same u-then-v winding.
                    pointArr.Push(p1, p2, p4, p3);
                    normalArr.Push(n1, n2, n4, n3);
                }
            }

            return new TrianglateResult(
                GeoUtil.GenerateVertexArr(pointArr),
                indexArr.ToArray(),
                GeoUtil.GenerateVertexArr(normalArr),
                null);
        }

        public RhinoCylinderSurface3d Clone()
        {
            // As with the cone, the copy gets the profile generated from its geometry.
            return new RhinoCylinderSurface3d(Origin.Clone(), Axis.Clone(), XAxis.Clone(), Radius, Height, DomainU, DomainV, IsClosed);
        }

        private List<Profile3> CreateProfile()
        {
            Vector3 perpendicularAxis = Axis.Clone().Cross(XAxis).Normalize();
            // The base arc runs around Origin from DomainU.T0 to T1, and its last argument is true
            // only for an open surface under a full turn.
            Arc3d baseArc = CreateArc(Origin, XAxis, perpendicularAxis, Radius, DomainU.T0, DomainU.T1,
                !IsClosed && DomainU.Length < Math.PI * 2 - 1e-8);
            // The top arc runs from T1 back to T0, always passing true, so walking base arc, side
            // line, top arc and side line returns to the start.
            Arc3d topArc = CreateArc(TopCenter, XAxis, perpendicularAxis, Radius, DomainU.T1, DomainU.T0, true);

            List<Curve3d> loop = new List<Curve3d>
            {
                baseArc,
                new Line3d(baseArc.End, topArc.Start),
                topArc,
                new Line3d(topArc.End, baseArc.Start)
            };

            return new List<Profile3> { new Profile3 { OuterLoop = loop } };
        }

        /// <summary>
        /// Same projection and fallback rule as the cone's CreateXAxis.
        /// </summary>
        private static Vector3 CreateXAxis(Vector3 axis, Vector3 xAxis)
        {
            if (xAxis != null && xAxis.Length() > 1e-8)
            {
                Vector3 projected = xAxis.Clone().ProjectOnPlane(axis).Normalize();
                if (projected.Length() > 1e-8)
                    return projected;
            }
            return Surface3d.CreatePerpendicularUnitVector(axis);
        }

        private static Arc3d CreateArc(Vector3 center, Vector3 xAxis, Vector3 yAxis, double radius, double startAngle, double endAngle, bool clockwise)
        {
            var arc = new Arc3d(center.Clone(), radius, startAngle, endAngle, clockwise);
            arc.Normal = xAxis.Clone().Cross(yAxis).Normalize();
            arc.XAxis = xAxis.Clone().Normalize();
            arc.computeStartAndEndPoint();
            return arc;
        }
    }
}
