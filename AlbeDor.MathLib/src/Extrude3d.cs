/*
 * Builds a solid by sweeping a planar profile along a normal for a given depth, with separate
 * scale factors for the bottom and top outlines. Every setter goes through SetSize, which drops
 * the cached topology when any input changes. CreateTopoModel then builds the bottom face, the top
 * face and one side face per profile curve, in that order, and stores them in Surfaces.
 * SetEdgeData and the face-index checks in GetUvs rely on that order, so CreateTopoModel must have
 * filled Surfaces before edges or UVs are made.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{

    public class Extrude3d: Solid3d
    {
        private PlanarSurface3d profile ;
        private double depth;
        /// <summary>
        /// Scale factors are applied about the world origin by kg before the outline is moved into
        /// place, so 1 keeps the profile size.
        /// </summary>
        private double topScale=1;
        private double bottomScale =1;
        private Vector3 _normal = new Vector3(0, 0, 1);
        private int curveSegments ;
        /// <summary>
        /// Filled by CreateTopoModel: index 0 is the bottom face, 1 the top face, and the rest are
        /// side faces in profile, outer-loop, inner-loop order.
        /// </summary>
        public Surface3d[] Surfaces;
        /// <summary>
        /// Cached result of CreateTopoModel; null means it must be rebuilt on the next call.
        /// </summary>
        private TopoFaceModel topoFaceModel;
        

        public Vector3 Normal 
        { 
            get=>_normal;
            // Each setter passes the current values plus the one new value to SetSize, so the
            // cache check there sees exactly one change.
            set=> SetSize(profile, value,depth, topScale, bottomScale, curveSegments);
        }
        public PlanarSurface3d Profile { 
            get => profile; 
            set => SetSize(value,Normal ,depth,topScale, bottomScale, curveSegments);
        }
        public double Depth { 
            get => depth;
            set => SetSize(profile, Normal, value, topScale, bottomScale, curveSegments);
        }
        public int CurveSegments { 
            get => curveSegments; 
            set => SetSize(profile,Normal ,depth, topScale,bottomScale, value); 
        }
        public double TopScale { 
            get => topScale;
            set => SetSize(profile, Normal, depth, value, bottomScale, curveSegments); 
        }
        public double BottomScale 
        { 
            get => bottomScale;
            set => SetSize(profile, Normal, depth, topScale, value, curveSegments); 
        }

        public Extrude3d() { }
        public Extrude3d(PlanarSurface3d profile, Vector3 normal, double depth = 100, double topScale =1, double bottomScale =1 ,int curveSegments = 12) {
            SetSize(profile, normal, depth, topScale, bottomScale, curveSegments);
        }

        /// <summary>
        /// Stores all build inputs and clears the cached topology only if at least one input
        /// differs; the profile is compared by reference, so editing the same profile object in
        /// place does not clear the cache.
        /// </summary>
        public void SetSize(PlanarSurface3d profile, Vector3 normal,double depth =100,double topScale =1,  double bottomScale = 1, int curveSegments = 12)
        {
            if (topoFaceModel != null)
            {
                if (!ReferenceEquals(this.profile, profile) || this._normal != normal || this.depth != depth || this.topScale != topScale || this.bottomScale != bottomScale || this.curveSegments != curveSegments)
                {
                    topoFaceModel = null;
                }
            }
            this._normal = normal;
            this.profile = profile;
            this.depth = depth;
            this.topScale =topScale;
            this.bottomScale = bottomScale;
            this.curveSegments = curveSegments;
        }

        /// <summary>
        /// Returns the cached model when there is one; with no profile it returns null and caches
        /// nothing.
        /// </summary>
        public override TopoFaceModel CreateTopoModel()
        {
            if (topoFaceModel != null)
                return topoFaceModel;
            if (profile == null)
                return null;


            // Both caps are moved by the negated Origin, so the bottom cap sits at -Origin and the
            // top cap is offset from there.
            var InsertPoint = Origin.Clone().Negate();
            //底面
            ListEx<Surface3d> surfaces = new ListEx<Surface3d>();
            var newProfiles = Profile.Profiles.Clone();
            newProfiles.ForEach(pf =>
            {
                // kg changes each curve in place: it scales about the world origin, then
                // translates, so a line from (1,0,0) to (2,0,0) with scale 2 and offset (0,0,5)
                // becomes (2,0,5) to (4,0,5).
                pf.OuterLoop.ForEach(c => kg(c,bottomScale,InsertPoint));
                pf.InnerLoops.ForEach(loop => loop.ForEach(c => kg(c, bottomScale,InsertPoint)));
            });
            // The bottom plane uses the profile normal reversed, so the bottom face is oriented
            // opposite to the top face.
            var btmFace=new PlanarSurface3d(new Plane(profile?.Normal.Clone().Negate(),0),newProfiles);
            
            //顶面
            var topOrign=InsertPoint.Clone().AddScaledVector(Normal.Normalize(),depth);
            // The top offset is -Origin plus the unit Normal times depth; with Origin (0,0,0),
            // Normal (0,0,2) and depth 100 it is (0,0,100).
            var newProfiles_2 = Profile.Profiles.Clone();
            newProfiles_2.ForEach(pf =>
            {
                pf.OuterLoop.ForEach(c => kg(c,topScale, topOrign));
                pf.InnerLoops.ForEach(loop => loop.ForEach(c => kg(c, topScale,topOrign)));
            });
            var topFace = new PlanarSurface3d(new Plane(profile.Normal.Clone(), 0), newProfiles_2);

            // Bottom must stay at index 0 and top at index 1, because SetEdgeData reads
            // Surfaces[0] and Surfaces[1] and GetUvs treats face indices 0 and 1 as the caps.
            surfaces.Push(btmFace, topFace);

            //侧面
            List<Surface3d> sideFaces = new List<Surface3d>();
            for (int n = 0; n < btmFace.Profiles.Count; n++)
            {
                var btmProfile = btmFace.Profiles[n];
                var topProfile = topFace.Profiles[n];
                // The winding of the whole outer loop, sampled from its points, decides the face
                // orientation flag for every side face of that loop.
                var cwPoints = btmProfile.OuterLoop.SelectMany(c => c.ToCurve2d().GetPoints()).ToListEx();
                var isClock = ShapeUtils.isClockWise(cwPoints);
                // Side faces pair curves by index, so the top and bottom profiles must have the
                // same count and type of curve at each position.
                for (int i = 0; i < btmProfile.OuterLoop.Count; i++)
                {
                    var btm = topProfile.OuterLoop[i].Clone();
                    var top = btmProfile.OuterLoop[i].Clone();
                    var surface = GenerateSurface(btm, top, isClock);
                    sideFaces.Add(surface);

                }
                for (int i = 0; i < btmProfile.InnerLoops.Count; i++)
                {
                    var btmLoop = btmProfile.InnerLoops[i];
                    var topLoop = topProfile.InnerLoops[i];
                    var cwPoints2 = btmLoop.SelectMany(c => c.ToCurve2d().GetPoints()).ToListEx();
                    // Each inner loop gets its own winding test, so holes are oriented
                    // independently of the outer boundary.
                    var isClock2 = ShapeUtils.isClockWise(cwPoints2);
                    for (int j = 0; j < btmLoop.Count; j++)
                    {
                        var top = topLoop[j].Clone();
                        var btm = btmLoop[j].Clone();
                        var surface = GenerateSurface(btm, top, isClock2);
                        sideFaces.Add(surface);
                    }
                }
            }
            surfaces.AddRange(sideFaces);
            // Surfaces and the cached model are set together, so a cache hit later still finds
            // Surfaces filled.
            Surfaces = surfaces.ToArray();
            topoFaceModel = new TopoFaceModel { Surfaces = Surfaces.ToListEx() };
            return topoFaceModel;

        }

        /// <summary>
        /// Builds one side face between two matching curves: arcs give a CylindricalSurface3d and
        /// lines give a planar quad. Any other curve type gives null. The top curve is cast to the
        /// same type as the bottom one, so the two must match.
        /// </summary>
        public static Surface3d GenerateSurface(Curve3d topCurve, Curve3d btmCurve, bool isBackFace = false)
        {
            if (btmCurve is Arc3d)
            {
                var btmArc = (Arc3d)btmCurve;
                var topArc = (Arc3d)topCurve;
                var Origin = btmArc.Center.Clone();
                // The axis runs from the bottom arc centre to the top arc centre. The height
                // passed in is the distance between the two centres.
                var Axis = topArc.Center.Clone().Sub(btmArc.Center).Normalize();
                // The orientation flag is the bottom arc's own direction, inverted when isBackFace
                // is set.
                var isClockWise=isBackFace? !btmArc.IsClockwise: btmArc.IsClockwise;  
                // The start and end angles are swapped for clockwise arcs before being passed to
                // the surface, which is built with 32 segments.
                return new CylindricalSurface3d(topArc.Radius, btmArc.Radius, btmArc.Center.DistanceTo(topArc.Center), btmArc.IsClockwise ? btmArc.EndAngle : btmArc.StartAngle, btmArc.IsClockwise ? btmArc.StartAngle : btmArc.EndAngle, Origin, Axis, 32 ,isClockWise);
            }
            else if(btmCurve is Line3d)
            {
                var topLine=(Line3d)topCurve;
                // The bottom line is reversed so the quad loop runs top start to top end, then
                // bottom end to bottom start, and closes back to the top start.
                var btmLine =(Line3d)btmCurve.Clone().Reverse();

                var normal = topLine.End.Clone().Sub(topLine.Start).Normalize();
                // The plane normal is the cross product of the vector from the reversed bottom end
                // to the top start with the top line direction, normalized and negated. isBackFace
                // flips it once more.
                var start = topLine.Start.Clone().Sub(btmLine.End).Cross(normal).Normalize().Negate();
                var newLine = new Line3d(topLine.End.Clone(),btmLine.Start.Clone());
                var newLine2 = new Line3d(btmLine.End.Clone(), topLine.Start.Clone()); 
                start=isBackFace? start.Negate():start;
                var newProfiles = new List<Profile3> { new Profile3 { OuterLoop = new List<Curve3d> { topLine.Clone(), newLine, btmLine.Clone(),newLine2} } };
                return new PlanarSurface3d(new Plane(start,0),newProfiles);
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Rebuilds the base mesh first, then copies each geometry group's Start and Count into a
        /// FaceRange, in group order, and attaches the edge lines.
        /// </summary>
        public override Solid3d CreateMesh(ModelLOD lod = ModelLOD.Middle)
        {
            base.CreateMesh(lod);
            if (profile == null)
                return null;
            

            List<FaceRange> faceRanges = new List<FaceRange>();
            foreach (GeometryGroup group in this.Geometry.Groups)
            {
                FaceRange faceRange = new FaceRange();
                faceRange.Start = group.Start;
                faceRange.Count = group.Count;
                faceRanges.Add(faceRange);
            }
            this.Geometry.FaceRanges = faceRanges.ToArray();
            
            Edge = SetEdgeData();

            return this;
        }

        /// <summary>
        /// Builds line-segment edges as index pairs. For a straight curve it adds the top and
        /// bottom start points and links three pairs: the vertical edge (b, b+1), the top edge (b,
        /// b+2) and the bottom edge (b+1, b+3). The +2 and +3 vertices come from the next curve, or
        /// from the closing pair added after the loop's last curve.
        /// </summary>
        public GeometryData SetEdgeData()
        {

            Edge = new GeometryData();

            List<Vector3> verteics = new List<Vector3>();
            ListEx<int> indics = new ListEx<int>();

            var bInSurface = Surfaces[0];
            var top = Surfaces[1];
            for (int n = 0; n < bInSurface.Profiles.Count; n++)
            {
                var btmProfile = bInSurface.Profiles[n];
                var topProfile = top.Profiles[n];
                for (int i = 0; i < btmProfile.OuterLoop.Count; i++)
                {
                    var btm = btmProfile.OuterLoop[i];
                    var top_2 = topProfile.OuterLoop[i];

                    // For a square of four lines this gives vertices 0 to 7 plus the closing pair
                    // 8 and 9. The last curve (base 6) therefore links 6 to 8 and 7 to 9.
                    int baseidx = verteics.Count;
                    if (top_2 is Line3d)
                    {
                        verteics.Add(top_2.Start.Clone());
                        verteics.Add(btm.Start.Clone());
                        indics.Push(baseidx, baseidx + 1);
                        indics.Push(baseidx, baseidx + 2);
                        indics.Push(baseidx + 1, baseidx + 3);
                    }
                    else if (top_2 is Arc3d)
                    {
                        // An arc contributes 32 sampled top and bottom pairs, each linked only to
                        // the next pair along the arc. Arcs get no vertical edge lines.
                        var topPoints = ((Arc3d)top_2).GetPoints(32);
                        var bottomPoints = btm.GetPoints(32);
                        for (int j = 0; j < 32; j++)
                        {
                            baseidx = verteics.Count;
                            verteics.Add(topPoints[j]);
                            verteics.Add(bottomPoints[j]);
                            indics.Push(baseidx, baseidx + 2);
                            indics.Push(baseidx + 1, baseidx + 3);
                        }
                    }
                    // After the last curve of a loop, its end points are appended from
                    // GetPoints(1). These give the final +2 and +3 targets, so every loop adds two
                    // extra vertices.
                    if (i == btmProfile.OuterLoop.Count -1)
                    {
                        verteics.Add(top_2.GetPoints(1).Last().Clone());
                        verteics.Add(btm.GetPoints(1).Last().Clone());
                    }
                }
                for (int i = 0; i < btmProfile.InnerLoops.Count; i++)
                {
                    var btmLoop = btmProfile.InnerLoops[i];
                    var topLoop = topProfile.InnerLoops[i];
                    for (int j = 0; j < btmLoop.Count; j++)
                    {
                        var btm = btmLoop[j];
                        var top_2 = topLoop[j];
                        int baseidx = verteics.Count;
                        if (top_2 is Line3d)
                        {
                            verteics.Add(top_2.Start.Clone());
                            verteics.Add(btm.Start.Clone());
                            indics.Push(baseidx, baseidx + 1);
                            indics.Push(baseidx, baseidx + 2);
                            indics.Push(baseidx + 1, baseidx + 3);
                        }
                        else if (top_2 is Arc3d)
                        {
                            Arc3d spline = (Arc3d)top_2;

                            var topPoints = spline.GetPoints(32);
                            var bottomPoints = btm.GetPoints(32);
                            for (int offet = 0; offet < 32; offet++)
                            {
                                baseidx = verteics.Count;
                                verteics.Add(topPoints[offet]);
                                verteics.Add(bottomPoints[offet]);
                                indics.Push(baseidx, baseidx + 2);
                                indics.Push(baseidx + 1, baseidx + 3);
                            }
                        }
                        if (j == btmLoop.Count -1)
                        {
                            verteics.Add(top_2.GetPoints(1)[1]);
                            verteics.Add(btm.GetPoints(1)[1]);
                        }
                    }
                }
            }

            Edge.Verteics =GeoUtil.GenerateVertexArr( verteics);
            Edge.Indics = indics.ToArray();

            return Edge;
        }


        public override double[] GetUvs(int faceIdx, Surface3d face, double[] positions, double[] normals)
        {
            // Cap faces are mapped flat by their x and y bounds. A zero width or height divides by
            // zero and gives infinity or NaN values.
            if ((faceIdx == 0 || faceIdx == 1))
            {
                var box = new Box2();
                double[] uV = new double[positions.Length / 3 * 2];
                for (int i = 0; i < positions.Length; i += 3)
                {
                    double x = positions[i];
                    double y = positions[i + 1];
                    double z = positions[i + 2];
                    box.ExpandByPoint(x, y);
                }
                if (faceIdx == 0)
                {
                    var min = box.Min;
                    double width = box.Width;
                    double height = box.Height;
                    for (int i = 0; i < positions.Length / 3; i++)
                    {
                        double x = positions[i * 3];
                        double y = positions[i * 3 + 1];
                        double z = positions[i * 3 + 2];
                        uV[i * 2] = (x - min.X) / width;
                        uV[i * 2 + 1] = (y - min.Y) / height;
                    }
                    return uV;
                }
                else
                {
                    // The top cap measures u from the maximum x, which mirrors it. With x spanning
                    // 0 to 200, a point at x = 50 gets u = 0.25 on the bottom cap and 0.75 on the
                    // top cap.
                    var min = box.Min.Clone();
                    min.X = box.Max.X;
                    double width = box.Width;
                    double height = box.Height;
                    for (int i = 0; i < positions.Length / 3; i++)
                    {
                        double x = positions[i * 3];
                        double y = positions[i * 3 + 1];
                        double z = positions[i * 3 + 2];
                        uV[i * 2] = (min.X - x) / width;
                        uV[i * 2 + 1] = (y - min.Y) / height;
                    }
                    return uV;
                }

            }

            if (face is PlanarSurface3d)
            {
                var planarSurface3d = (PlanarSurface3d)face;
                // Other planar faces use a frame with the Z axis as v and Z × normal as u. The
                // inverse basis brings points into that frame before their x and y are taken.
                Vector3 xAix = Vector3.ZAxis.Cross(planarSurface3d.Normal);
                Vector3 yAix = Vector3.ZAxis;
                Vector3 LookAix = planarSurface3d.Normal;
                Matrix4 uvGenrateMartix = new Matrix4().MakeBasis(xAix, yAix, LookAix);
                Matrix4 comitMatrix = new Matrix4().GetInverse(uvGenrateMartix);
                Vector3 tempProjectPoint = new Vector3();
                Box2 box2 = new Box2();
                double[] uVs = new double[positions.Length / 3 * 2];
                for (int start = 0; start < positions.Length; start += 3)
                {
                    tempProjectPoint.FromArray(positions, start);
                    tempProjectPoint.ApplyMatrix4(comitMatrix);
                    var uvOffset = start / 3;
                    box2.ExpandByPoint(tempProjectPoint.X, tempProjectPoint.Y);
                    uVs[2 * uvOffset] = tempProjectPoint.X;
                    uVs[2 * uvOffset + 1] = tempProjectPoint.Y;

                }
                var width = box2.Width;
                var height = box2.Height;
                var min = box2.Min;
                // The projected coordinates are rescaled by their own bounding box, so u and v run
                // from 0 to 1 across the face.
                for (int start = 0; start < uVs.Length; start += 2)
                {
                    uVs[start] = (uVs[start] - min.X) / width;
                    uVs[start + 1] = (uVs[start + 1] - min.Y) / height;
                }
                return uVs;
            }
            // Non-planar side faces get all-zero UVs of the right length.
            return new double[positions.Length / 3 * 2];
        }

        /// <summary>
        /// Changes the curve in place: lines scale both endpoints about the origin and arcs scale
        /// the centre and radius, then either is translated. Other curve types are left untouched.
        /// </summary>
        internal static void kg(Curve3d curve,double scale,Vector3 offset)
        {
            if (curve is Line3d)
            {
                var line=(Line3d)curve;
                line.Start.MulScalar(scale);
                line.End.MulScalar(scale);
                line.Translate(offset);
            }
            else if(curve is Arc3d)
            {
                var arc = (Arc3d)curve;
                arc.Center.MulScalar(scale);
                arc.Radius*=scale;
                arc.Translate(offset);
            }
        }

    }
}
