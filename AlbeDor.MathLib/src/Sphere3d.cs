/*
 * Describes a sphere solid by radius, an angular span and whether the cut is closed. It builds a
 * topology model of two ellipsoid surface pieces and, when closed, two flat caps. Every property
 * setter writes through SetSize, which discards the cached topology when a value actually changes,
 * so the next CreateTopoModel call rebuilds it. Until then the cached model is returned as is.
 * CreateMesh builds on the base class mesh and then sets material indices on its groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public class Sphere3d : Solid3d
    {
        public Axis3dType Axis { get; set; } = Axis3dType.Z;
        private double radius;
        private bool isClosed = true;
        /// <summary>
        /// Every property setter goes through SetSize so a cached topology is dropped when a
        /// value changes.
        /// </summary>
        public bool IsClosed { get => isClosed; set=> SetSize(radius, startAngle, endAngle,value); }
        public double Radius { get => radius; set => SetSize(value, startAngle, endAngle, isClosed); }
        private double startAngle;
        public double StartAngle { get => startAngle; set => SetSize(radius, value, endAngle, isClosed); }
        private double endAngle;
        public double EndAngle { get => endAngle; set => SetSize(radius, startAngle, value, isClosed); }
        public Surface3d[] Surfaces;

        private TopoFaceModel topoFaceModel;
        public Sphere3d()
        {
        }

        /// <summary>
        /// Values are compared exactly, so setting the same values keeps the cached topology.
        /// radialSegments is not read here. Any call returns the same instance for chaining.
        /// </summary>
        public Sphere3d SetSize(double radius = 10.0f, double startAngle = 0, double endAngle = Math.PI * 2, bool isClosed = true, int radialSegments = 32)
        {
            // A change of radius, angles or closure clears the cached topology.
            if (topoFaceModel != null && (this.radius != radius || this.startAngle != startAngle || this.endAngle != endAngle || this.isClosed != isClosed))
            {
                topoFaceModel = null;
            }
            this.radius = radius;
            this.startAngle = startAngle;
            this.endAngle = endAngle;
            this.isClosed = isClosed;
            return this;

        }

        public override TopoFaceModel CreateTopoModel()
        {
            if (topoFaceModel != null)
            {
                return topoFaceModel;
            }
            List<Surface3d> surfaces = new List<Surface3d>();
            // The span is split in half to give two surface pieces. For example, 0 to 2π gives
            // pieces [0, π] and [π, 2π].
            double medAngle = (endAngle - startAngle) / 2.0f;
            EllipsoidSurface3d sur1 = new EllipsoidSurface3d(new Vector3(), Radius, Radius, Radius, startAngle, startAngle + medAngle);
            surfaces.Add(sur1);

            EllipsoidSurface3d sur2 = new EllipsoidSurface3d(new Vector3(), Radius, Radius, Radius, startAngle + medAngle, endAngle);
            surfaces.Add(sur2);

            if (IsClosed)
            {
                // An ellipse with the sphere's radius, lying in the plane with normal (0,-1,0) and
                // spanning the sweep, gives the first and last sample points. These fix the
                // direction of each cut plane.
                Ellipse3d ellipse = new Ellipse3d();
                ellipse.Center = new Vector3();
                ellipse.StartAngle = StartAngle;
                ellipse.EndAngle = EndAngle;
                ellipse.RadiusX = Radius;
                ellipse.RadiusY = Radius;
                ellipse.Normal = new Vector3(0, -1, 0);
                var points = ellipse.GetPoints(1);

                var halfPnt = points.First();
                double halfR = halfPnt.DistanceTo(ellipse.Center);
                Vector3 halfDir = halfPnt.Clone().Sub(ellipse.Center).Normalize();
                // The cap outline is a half circle from -π/2 to π/2 in the cut plane, with normal
                // halfDir × (0,1,0). line1 runs from its last sample point back to its first,
                // closing the half circle along the diameter.
                Ellipse3d ellipse1 = new Ellipse3d();
                ellipse1.Center = ellipse.Center;
                ellipse1.RadiusX = halfR;
                ellipse1.RadiusY = halfR;
                ellipse1.StartAngle = -Math.PI / 2;
                ellipse1.EndAngle = Math.PI / 2;
                ellipse1.Normal = halfDir.Cross(new Vector3(0, 1, 0));
                var halfpts = ellipse1.GetPoints(1);
                Line3d line1 = new Line3d(halfpts.Last().Clone(), halfpts.First().Clone());

                // The first cap's plane passes through the origin with normal -halfDir. The second
                // cap uses +halfDir2, so the two caps have opposite orientations relative to their
                // cut directions.
                PlanarSurface3d h1 = new PlanarSurface3d(new Plane(halfDir.Clone().Negate(), 0), new List<Curve3d>() { ellipse1, line1 });
                surfaces.Add(h1);


                var halfPnt2 = points.Last();
                double halfR2 = halfPnt2.DistanceTo(ellipse.Center);
                Vector3 halfDir2 = halfPnt2.Clone().Sub(ellipse.Center).Normalize();
                Ellipse3d ellipse2 = new Ellipse3d();
                ellipse2.Center = ellipse.Center;
                ellipse2.RadiusX = halfR2;
                ellipse2.RadiusY = halfR2;
                ellipse2.StartAngle = -Math.PI / 2;
                ellipse2.EndAngle = Math.PI / 2;
                ellipse2.Normal = halfDir2.Cross(new Vector3(0, 1, 0));
                var halfpts2 = ellipse2.GetPoints(1);
                Line3d line2 = new Line3d(halfpts2.Last().Clone(), halfpts2.First().Clone());
                PlanarSurface3d h2 = new PlanarSurface3d(new Plane(halfDir2.Clone(), 0), new List<Curve3d>() { ellipse2, line2 });
                surfaces.Add(h2);
            }

            // The surfaces are kept both in the public Surfaces field and in the cached model that
            // later calls return.
            Surfaces = surfaces.ToArray();
            topoFaceModel = new TopoFaceModel()
            {
                Surfaces = Surfaces.ToListEx()
            };
            return topoFaceModel;
        }

        public override Solid3d CreateMesh(ModelLOD lod = ModelLOD.Middle)
        {
            base.CreateMesh(lod);
            Edge = new GeometryData();

            double[] arr = new double[33 * 33 * 3];
            // Requires the base mesh to have at least four groups; otherwise the indexing throws.
            // Each of the first four groups gets a material index equal to its position.
            Geometry.Groups[0].MaterialIndex = 0;
            Geometry.Groups[1].MaterialIndex = 1;
            Geometry.Groups[2].MaterialIndex = 2;
            Geometry.Groups[3].MaterialIndex = 3;
            ListEx<int> index = new ListEx<int>();

            // Edge gets a position buffer of 33 × 33 points and an empty index list.
            Edge.Verteics = arr;
            Edge.Indics = index.ToArray();
            return this;
        }
    }
}
