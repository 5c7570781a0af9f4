/*
 * Models a round tube of a given radius swept along a path of lines and arcs, as a topology model
 * of flat quad faces plus optional end discs. CreateTopoModel places 32-segment rings at the ends
 * of each line and at consecutive samples of each arc, then joins each pair of rings with planar
 * quadrilaterals. When open is false, it adds a disc at the path's first and last points. The
 * model is cached until SetProperty sees a changed radius, path list or open flag. CreateMesh
 * hands meshing to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace AlbeDor.MathLib
{
    /// <summary>
    /// 拉伸方法扫掠3d实体
    /// </summary>
    public class Tube3d : Solid3d
    {
        //扫掠的半径
        private double radius = 10;

        /// <summary>
        /// Each setter passes the other two current values to SetProperty, so the cache check runs
        /// on every assignment.
        /// </summary>
        public double Radius
        {
            get { return radius; }
            set { SetProperty(value, path, open); }
        }
        //扫掠的路径
        private List<Curve3d> path;

        public List<Curve3d> Path
        {
            get { return path; }
            set { SetProperty(radius, value, open); }
        }
        //两头是否封闭
        private bool open;

        public bool Open
        {
            get { return open; }
            set { SetProperty(radius, path, value); }
        }

        public Surface3d[] Surfaces;

        //拓扑数据模型
        private TopoFaceModel topoFaceModel;


        public Tube3d() { }
        public Tube3d(double radius, List<Curve3d> path, bool open)
        {
            this.SetProperty(radius, path, open);
        }
        /// <summary>
        /// Stores the inputs and returns this. A cached model is dropped when the path is a
        /// different list or has a different count, or when radius or open differ. Changing curves
        /// inside the same list keeps the cache.
        /// </summary>
        public Tube3d SetProperty(double radius, List<Curve3d> path, bool open)
        {
            if (topoFaceModel != null)
            {
                if ((this.path != path || this.path.Count != path.Count) || this.radius != radius || this.open != open)
                {
                    topoFaceModel = null;
                }
            }
            this.radius = radius;
            this.path = path;
            this.open = open;
            return this;
        }
        /// <summary>
        /// Returns the cached model when there is one. Otherwise each Line3d in the path gives 32
        /// side faces, and each Arc3d gives 32 faces for every pair of consecutive arc samples.
        /// Other curve types add nothing.
        /// </summary>
        public override TopoFaceModel CreateTopoModel()
        {
            if (topoFaceModel != null) { return topoFaceModel; }

            int SegmentCount = 32;
            List<Surface3d> surfaces = new List<Surface3d>();

            foreach (Curve3d curve in path)
            {
                if (curve is Line3d line)
                {
                    // The start ring is a full circle around line.Start, in the plane
                    // perpendicular to the line. Its XAxis must not be parallel to the normal, so
                    // lines along ±Z take a fixed X axis. Other lines use Z × normal, a horizontal
                    // vector perpendicular to the line.
                    Arc3d startArc = new Arc3d();
                    startArc.Center = line.Start.Clone();
                    startArc.StartAngle = 0;
                    startArc.EndAngle = Math.PI * 2;
                    startArc.Normal = line.Dir.Clone().Negate();
                    if (line.Dir == (new Vector3(0, 0, 1)))
                    {
                        startArc.XAxis = new Vector3(1, 0, 0);
                    }
                    else if (line.Dir == (new Vector3(0, 0, -1)))
                    {
                        startArc.XAxis = new Vector3(-1, 0, 0);
                    }
                    else
                    {
                        startArc.XAxis = (new Vector3()).CrossVectors(new Vector3(0, 0, 1), startArc.Normal);
                    }
                    startArc.Radius = radius;

                    // The quad loop reads indices j and j+1 up to SegmentCount, so each ring's
                    // sampled list must hold SegmentCount + 1 points.
                    List<Vector3> startPs = startArc.GetPoints(SegmentCount);



                    Arc3d endArc = new Arc3d();
                    endArc.Center = line.End.Clone();
                    endArc.StartAngle = 0;
                    endArc.EndAngle = Math.PI * 2;
                    endArc.Radius = radius;
                    endArc.Normal = line.Dir.Clone().Negate();
                    // The end ring copies the start ring's normal and XAxis, so sample j of both
                    // rings sits at the same angle and each quad's long sides run parallel to the
                    // line.
                    endArc.XAxis = startArc.XAxis.Clone();

                    List<Vector3> endPs = endArc.GetPoints(SegmentCount);



                    for (int j = 0; j < SegmentCount; j++)
                    {
                        Vector3 a = startPs[j];
                        Vector3 b = startPs[j + 1];
                        Vector3 c = endPs[j];
                        Vector3 d = endPs[j + 1];


                        // Quad a-b-d-c joins segment j..j+1 of the start ring to the same segment
                        // of the end ring. Its plane comes from b, a and c, and the boundary runs
                        // a→b→d→c→a.
                        Plane triPlane = new Plane().SetFromCoplanarPoints(b, a, c);


                        PlanarSurface3d p = new PlanarSurface3d(triPlane, new List<Curve3d>() {
                        new Line3d(a, b),
                        new Line3d(b, d),
                        new Line3d(d, c),
                        new Line3d(c, a)
                    });

                        surfaces.Add(p);
                    }



                }
                else if (curve is Arc3d arc3d)
                {


                    // The arc is sampled with its default count, and each consecutive pair of
                    // samples gets its own pair of rings, making the bend out of straight tube
                    // pieces.
                    List<Vector3> pList = arc3d.GetPoints();

                    for (int j = 0; j < pList.Count - 1; j++)
                    {
                        Arc3d startArc = new Arc3d();
                        startArc.Center = pList[j];
                        startArc.StartAngle = 0;
                        startArc.EndAngle = Math.PI * 2;
                        // At an arc sample, the ring's XAxis points at the arc center and its
                        // normal is arcNormal × XAxis, which lies along the arc's tangent. The end
                        // ring of one piece is built exactly like the start ring of the next, so
                        // adjacent pieces meet on the same points.
                        startArc.XAxis = arc3d.Center.Clone().Sub(pList[j]).Normalize();
                        startArc.Normal = (new Vector3()).CrossVectors(arc3d.Normal, startArc.XAxis).Normalize();
                        startArc.Radius = radius;


                        Arc3d endArc = new Arc3d();
                        endArc.Center = pList[j + 1];
                        endArc.StartAngle = 0;
                        endArc.EndAngle = Math.PI * 2;
                        endArc.XAxis = arc3d.Center.Clone().Sub(pList[j + 1]).Normalize();
                        endArc.Normal = (new Vector3()).CrossVectors(arc3d.Normal, endArc.XAxis).Normalize();
                        endArc.Radius = radius;



                        // For clockwise arcs both rings are reversed together, which keeps their
                        // samples in step.
                        if (arc3d.IsClockwise)
                        {
                            startArc.Reverse();
                            endArc.Reverse();
                        }



                        List<Vector3> startPs = startArc.GetPoints(SegmentCount);
                        List<Vector3> endPs = endArc.GetPoints(SegmentCount);

                        for (int i = 0; i < SegmentCount; i++)
                        {
                            Vector3 a = startPs[i];
                            Vector3 b = startPs[i + 1];
                            Vector3 c = endPs[i];
                            Vector3 d = endPs[i + 1];


                            Plane triPlane = new Plane().SetFromCoplanarPoints(b, a, c);


                            PlanarSurface3d p = new PlanarSurface3d(triPlane, new List<Curve3d>() {
                        new Line3d(a, b),
                        new Line3d(b, d),
                        new Line3d(d, c),
                        new Line3d(c, a)
                    });

                            surfaces.Add(p);
                        }
                    }

                }
            }


            // Caps are added only when open is false. Each cap is a disc bounded by one full
            // circle of the tube radius, on a plane through the path's first or last point.
            if (!open)
            {
                Curve3d start = path.First();
                Curve3d end = path.Last();

                Line3d startLine = start as Line3d;
                if (startLine != null)
                {
                    Vector3 p = startLine.Start;
                    Arc3d startFace = new Arc3d();
                    startFace.Center = p.Clone();
                    startFace.Radius = radius;
                    startFace.StartAngle = 0;
                    startFace.EndAngle = Math.PI * 2;
                    // The start disc uses the same XAxis rule as the side rings. Its plane normal
                    // is the negated line direction, facing back out of the tube.
                    startFace.Normal = startLine.Dir.Clone().Negate();
                    if (startLine.Dir == (new Vector3(0, 0, 1)))
                    {
                        startFace.XAxis = new Vector3(1, 0, 0);
                    }
                    else if (startLine.Dir == (new Vector3(0, 0, -1)))
                    {
                        startFace.XAxis = new Vector3(-1, 0, 0);
                    }
                    else
                    {
                        startFace.XAxis = (new Vector3()).CrossVectors(new Vector3(0, 0, 1), startFace.Normal);
                    }
                    PlanarSurface3d p3d = new PlanarSurface3d(new Plane().SetFromNormalAndCoplanarPoint(startFace.Normal, p), new List<Curve3d>() { startFace });
                    surfaces.Add(p3d);
                }
                else
                {
                    Arc3d startArc = start as Arc3d;
                    if (startArc != null)
                    {
                        // For an arc at the start, GetPoints(1) samples the arc as one segment,
                        // and index 0 is its first point. The start plane uses the negated disc
                        // normal.
                        Vector3 p = startArc.GetPoints(1)[0];
                        Arc3d startFace = new Arc3d();
                        startFace.Center = p;
                        startFace.StartAngle = 0;
                        startFace.EndAngle = Math.PI * 2;
                        startFace.XAxis = startArc.Center.Clone().Sub(p).Normalize();
                        startFace.Normal = (new Vector3()).CrossVectors(startArc.Normal, startFace.XAxis).Normalize();
                        startFace.Radius = radius;
                        PlanarSurface3d p3d = new PlanarSurface3d(new Plane().SetFromNormalAndCoplanarPoint(startFace.Normal.Clone().Negate(), p), new List<Curve3d>() { startFace });
                        surfaces.Add(p3d);
                    }
                }




                Line3d endLine = end as Line3d;
                if (endLine != null)
                {
                    Vector3 p = endLine.End;
                    Arc3d endFace = new Arc3d();
                    endFace.StartAngle = 0;
                    endFace.EndAngle = Math.PI * 2;
                    endFace.Center = p.Clone();
                    endFace.Radius = radius;
                    // The end disc faces along the line direction, out of the far end of the tube.
                    endFace.Normal = endLine.Dir.Clone();
                    if (endLine.Dir == (new Vector3(0, 0, 1)))
                    {
                        endFace.XAxis = new Vector3(1, 0, 0);
                    }
                    else if (endLine.Dir == (new Vector3(0, 0, -1)))
                    {
                        endFace.XAxis = new Vector3(-1, 0, 0);
                    }
                    else
                    {
                        endFace.XAxis = (new Vector3()).CrossVectors(new Vector3(0, 0, 1), endFace.Normal);
                    }
                    PlanarSurface3d p3d = new PlanarSurface3d(new Plane().SetFromNormalAndCoplanarPoint(endFace.Normal, p), new List<Curve3d>() { endFace });
                    surfaces.Add(p3d);
                }
                else
                {
                    Arc3d endArc = end as Arc3d;
                    if (endArc != null)
                    {
                        // Index 1 of the one-segment sampling is the arc's last point. Unlike the
                        // arc start, this plane keeps the disc normal as it is.
                        Vector3 p = endArc.GetPoints(1)[1];
                        Arc3d startFace = new Arc3d();
                        startFace.Center = p;
                        startFace.StartAngle = 0;
                        startFace.EndAngle = Math.PI * 2;
                        startFace.XAxis = endArc.Center.Clone().Sub(p).Normalize();
                        startFace.Normal = (new Vector3()).CrossVectors(endArc.Normal, startFace.XAxis).Normalize();
                        startFace.Radius = radius;
                        PlanarSurface3d p3d = new PlanarSurface3d(new Plane().SetFromNormalAndCoplanarPoint(startFace.Normal, p), new List<Curve3d>() { startFace });
                        surfaces.Add(p3d);
                    }
                }
            }


            // The faces are kept in Surfaces and wrapped in a new TopoFaceModel, which is cached
            // for later calls.
            Surfaces = surfaces.ToArray();
            topoFaceModel = new TopoFaceModel()
            {
                Surfaces = Surfaces.ToListEx()
            };
            return topoFaceModel;
        }

        /// <summary>
        /// Meshing is delegated to Solid3d.CreateMesh with the same LOD; this instance is returned
        /// whatever the base call returns.
        /// </summary>
        public override Solid3d CreateMesh(ModelLOD lod = ModelLOD.Middle)
        {
            base.CreateMesh(lod);
            return this;
        }
    }


}
