/*
 * Builds a solid by sweeping a planar profile about an axis through a given origin, between a
 * start angle and an end angle. The private parameters are written only in SetSize, which every
 * property setter calls with one value replaced. SetSize drops the cached face model when any
 * value differs. CreateTopoModel turns each outer-loop curve of each profile into a revolved
 * surface and, when closed, adds planar caps at the start and end angles, then caches the result.
 * CreateMesh lets the base class triangulate those faces and then replaces the edge data.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public class Revolve3d : Solid3d
    {
        private PlanarSurface3d profile;
        private Vector3 origin;
        private Vector3 axis;
        private double startAngle;
        private double endAngle;
        private bool isClosed;

        public Surface3d[] Surfaces;
        private TopoFaceModel topoFaceModel;

        public PlanarSurface3d Profile
        {
            get => profile;
            set => SetSize(value, origin, axis, startAngle, endAngle, isClosed);
        }
        public Vector3 Origin
        {
            get => origin;
            set => SetSize(profile, value, axis, startAngle, endAngle, isClosed);
        }
        public Vector3 Axis
        {
            get => axis;
            set => SetSize(profile, origin, value, startAngle, endAngle, isClosed);
        }
        public double StartAngle
        {
            get => startAngle;
            set => SetSize(profile, origin, axis, value, endAngle, isClosed);
        }
        public double EndAngle
        {
            get => endAngle;
            set => SetSize(profile, origin, axis, startAngle, value, isClosed);
        }
        public bool IsClosed
        {
            get => isClosed;
            set => SetSize(profile, origin, axis, startAngle, endAngle, value);
        }


        public Revolve3d()
        {

        }

        public Revolve3d(PlanarSurface3d profile, Vector3 origin, Vector3 axis, double startAngle,
            double endAngle, bool isClosed = true)
        {
            SetSize(profile, origin, axis, startAngle, endAngle, isClosed);
        }

        public Revolve3d SetSize(PlanarSurface3d profile, Vector3 origin, Vector3 axis, double startAngle,
            double endAngle, bool isClosed = true)
        {
            // The cache is cleared only when at least one argument differs from the stored value,
            // so setting identical values again keeps the built model.
            if (topoFaceModel != null)
            {
                if (
                    this.profile != profile
                    || this.origin != origin
                    || this.axis != axis
                    || this.startAngle != startAngle
                    || this.endAngle != endAngle
                    || this.isClosed != isClosed
                )
                {
                    this.topoFaceModel = null;
                }
            }
            
            this.profile = profile;
            this.origin = origin;
            this.axis = axis;
            this.startAngle = startAngle;
            this.endAngle = endAngle;
            this.isClosed = isClosed;
            return this;
        }

        public override TopoFaceModel CreateTopoModel()
        {
            if (topoFaceModel != null) { return topoFaceModel; }

            List<Surface3d> surfaceList = new List<Surface3d>();
            // Only OuterLoop curves are revolved, so inner loops of a profile get no side
            // surfaces; a profile with four outer curves gives four revolved surfaces.
            foreach (var profile in profile.Profiles)
            {
                foreach (var curve in profile.OuterLoop)
                {
                    var tempSurface = new RevolvedSurface3d(curve, origin, axis, startAngle, endAngle);

                    surfaceList.Add(tempSurface);
                }
            }

            // Caps are added only when closed; with isClosed false the model holds just the swept
            // side surfaces.
            if (isClosed)
            {
                var surface1 = GeneratesPlanarSurface(origin, axis, startAngle);
                // The start cap's normal is negated, while the end cap keeps the normal of the
                // rotated profile plane.
                surface1.Normal.Negate();
                surfaceList.Add(surface1);
                var surface2 = GeneratesPlanarSurface(origin, axis, endAngle);
                surfaceList.Add(surface2);
            }

            // Surfaces is written only here, so it stays null until the first build.
            this.Surfaces = surfaceList.ToArray();
            this.topoFaceModel = new TopoFaceModel { Surfaces = Surfaces.ToListEx() };

            return this.topoFaceModel;
        }

        /// <summary>
        /// Works on a copy of the profile's plane and on cloned loops, so the profile itself is not
        /// rotated.
        /// </summary>
        private PlanarSurface3d GeneratesPlanarSurface(Vector3 origin, Vector3 axis, double angle)
        {
            var plane = profile.Plane.Clone();
            // Translating to the origin, rotating and translating back turns about an axis through
            // origin rather than through the world origin. With origin (5,0,0), a z axis and a
            // quarter turn, point (6,0,0) goes to (1,0,0), then (0,1,0), then (5,1,0).
            var matrix = new Matrix4().MakeTranslation(origin.X, origin.Y, origin.Z)
                .Multiply(new Matrix4().MakeRotationAxis(axis, angle))
                .Multiply(new Matrix4().MakeTranslation(-origin.X, -origin.Y, -origin.Z));
            plane.ApplyMatrix4(matrix);

            // Each profile is cloned before RotateRoundAxis, so building one cap does not move the
            // loops used by the other cap or by the side surfaces.
            var profiles = Profile.Profiles.Select(pf =>
                {
                    var tempPf = pf.Clone() as Profile3;
                    tempPf.RotateRoundAxis(origin, axis, angle);

                    return tempPf;
                })
                .ToList();

            return new PlanarSurface3d(plane, profiles);
        }

        // HOW MANY SEGEMENTS ARE IN EACH 360-DEGREE CIRCLE
        public static int TempSegments = 50;

        public override Solid3d CreateMesh(ModelLOD lod = ModelLOD.Middle)
        {
            base.CreateMesh(lod);
            // Edge is reset to new geometry built from two empty lists, so after meshing it holds
            // no vertices or indices and any earlier edge data is discarded.
            Edge = new GeometryData();
            var vertexArr = new ListEx<Vector3>();
            var indexArr = new ListEx<int>();

            Edge.Verteics = GeoUtil.GenerateVertexArr(vertexArr);
            Edge.Indics = indexArr.ToArray();

            return this;
        }
    }
}
