/*
 * Builds a triangle mesh for a solid that blends a bottom planar profile into a top planar profile
 * while sweeping along a path of lines and arcs. CreateMesh first aligns the two outer loops: it
 * makes their orientations agree, pairs their curves through Blend3d.SDicMatch, and lets
 * Blend3d.MatchTopBotPL even out unequal curve counts. It then samples the path into local frames
 * and linearly interpolates each matched curve pair from bottom to top across those samples. Each
 * interpolated section is placed with its frame's matrix. Side quads and two cap triangulations go
 * into Geometry, and a separate line buffer goes into Edge. SetProperty drops the cached topology
 * model when any of the three inputs changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 拉伸方法扫掠3d实体
    /// </summary>
    public class SweptBlend3d : Solid3d
    {
        //底部轮廓线
        private PlanarSurface3d botProfile;

        /// <summary>
        /// Assigning any of the three inputs goes through SetProperty with the other two current
        /// values, so the cache check runs on every assignment.
        /// </summary>
        public PlanarSurface3d BotProfile
        {
            get { return botProfile; }
            set { SetProperty(value, topProfile, path); }
        }
        //顶部轮廓线
        private PlanarSurface3d topProfile;

        public PlanarSurface3d TopProfile
        {
            get { return topProfile; }
            set { SetProperty(botProfile, value, path); }
        }
        //坡面路径线
        private List<Curve3d> path;

        public List<Curve3d> Path
        {
            get { return path; }
            set { SetProperty(botProfile, topProfile, value); }
        }

        //拓扑数据模型
        private TopoFaceModel topoFaceModel;

        public Surface3d[] Surfaces;

        /// <summary>
        /// Stores all three inputs and returns this for chaining. A cached topology model is set to
        /// null when any argument differs by != from the stored value. The comparison must run
        /// before the assignments, because afterwards the values would always match.
        /// </summary>
        public SweptBlend3d SetProperty(PlanarSurface3d botProfile, PlanarSurface3d topProfile, List<Curve3d> path)
        {
            if (topoFaceModel != null)
            {
                if (this.botProfile != botProfile ||
                    this.topProfile != topProfile ||
                    this.path != path)     
                {
                    topoFaceModel = null;
                }
            }
            this.botProfile = botProfile;
            this.topProfile = topProfile;
            this.path = path;
            return this;
        }
        //描述下轮廓中的线段和上轮廓中线段的对应关系
        private List<Tuple<Curve3d, Curve3d>> sDic = new List<Tuple<Curve3d, Curve3d>>();
        //记录匹配结果
        private List<Tuple<Curve3d, Curve3d>> matchResult = new List<Tuple<Curve3d, Curve3d>>();

        public SweptBlend3d()
        {
        }
        public SweptBlend3d(PlanarSurface3d botProfile, PlanarSurface3d topProfile, List<Curve3d> Path)
        {
            this.SetProperty(botProfile, topProfile, Path);
        }


        /// <summary>
        /// Edge-line vertices and index pairs filled by CreateMesh; each call replaces them before
        /// Edge is built from them.
        /// </summary>
        private ListEx<Vector3> edgePoints { get; set; }
        private ListEx<int> edgeIndices { get; set; }

        /// <summary>
        /// Samples the curves into points with Curve3d.GetCurvePs and asks
        /// Curve3d.JudgePolyDirection for the polygon's orientation. CreateMesh treats the result
        /// as a clockwise flag, since it compares it with Arc3d.IsClockwise.
        /// </summary>
        private bool GetCurveDirection(List<Curve3d> curves)
        {
            List<Vector3> curvePoints = Curve3d.GetCurvePs(curves);
            return Curve3d.JudgePolyDirection(curvePoints);
        }

        /// <summary>
        /// Builds the placement matrix for one path sample: Item2, Item3 and Item4 become the X, Y
        /// and Z basis axes and Item1 the translation. Profile points given in that local system
        /// therefore land around the path point.
        /// </summary>
        private Matrix4 GetWorkPlaneMatrix4(Tuple<Vector3, Vector3, Vector3, Vector3> dic)
        {
            Vector3 p = dic.Item1;
            Vector3 x = dic.Item2;
            Vector3 y = dic.Item3;
            Vector3 z = dic.Item4;

            Matrix4 matrix4 = new Matrix4();
            matrix4.MakeBasis(x, y, z);
            matrix4.SetPosition(p);

            return matrix4;
        }
        /// <summary>
        /// Returns null without building anything when there is no bottom profile. Only the outer
        /// loop of the first profile of each surface is read; inner loops play no part.
        /// </summary>
        public override Solid3d CreateMesh(ModelLOD lod = ModelLOD.Middle)
        {
            if (botProfile == null)
            {
                return null;
            }

            // Both match lists are rebuilt from scratch, so a repeated call carries no pairs over
            // from an earlier run.
            matchResult = new List<Tuple<Curve3d, Curve3d>>();
            sDic = new List<Tuple<Curve3d, Curve3d>>();

            List<Curve3d> curves3D = Blend3d.GetCurves(botProfile?.Profiles[0].OuterLoop);
            List<Curve3d> curves3D1 = Blend3d.GetCurves(topProfile?.Profiles[0].OuterLoop);

            bool isTopCurveClockWise = GetCurveDirection(curves3D1);
            // When every top curve is an arc, the polygon test on sampled points is replaced by
            // the first arc's own IsClockwise flag.
            if (curves3D1.Where(x => x is Arc3d).ToList().Count == curves3D1.Count)
            {
                if (curves3D1[0] is Arc3d)
                {
                    isTopCurveClockWise = (curves3D1[0] as Arc3d).IsClockwise;
                }
            }

            bool isBotCurveClockWise = GetCurveDirection(curves3D);

            bool isClockwise = false;

            List<Tuple<Vector3, Vector3, Vector3, Vector3>> pointsAndNormals = new List<Tuple<Vector3, Vector3, Vector3, Vector3>>();

            List<Curve3d> ForMatchBotOut = new List<Curve3d>();
            List<Curve3d> ForMatchTopOut = new List<Curve3d>();

            // When the bottom loop has more curves, it is the one reversed on a direction
            // mismatch, and the top direction is kept. Otherwise the top loop is reversed and the
            // bottom direction is kept. SDicMatch always receives the loop with fewer or equal
            // curves first, plus the offset from the second loop's centroid to the first's.
            if (curves3D.Count > curves3D1.Count)
            {
                if (isTopCurveClockWise != isBotCurveClockWise)
                {
                    ForMatchBotOut = Blend3d.GetCurves(Curve3d.ReverseCurve(botProfile.Profiles[0].OuterLoop));
                }
                else
                {
                    ForMatchBotOut.AddRange(curves3D);
                }
                ForMatchTopOut.AddRange(curves3D1);

                Vector2 topPoints = CalGravityPoint(ForMatchTopOut);
                Vector2 botPoints = CalGravityPoint(ForMatchBotOut);

                // Example: with a four-line bottom and a one-arc top, this branch runs, and the
                // call is SDicMatch(top, bottom, topCentroid − bottomCentroid).
                sDic = Blend3d.SDicMatch(ForMatchTopOut, ForMatchBotOut, topPoints - botPoints);
                isClockwise = isTopCurveClockWise;
            }
            else
            {
                if (isTopCurveClockWise != isBotCurveClockWise)
                {
                    ForMatchTopOut = Blend3d.GetCurves(Curve3d.ReverseCurve(topProfile.Profiles[0].OuterLoop));
                }
                else
                { 
                    ForMatchTopOut.AddRange(curves3D1); 
                }
                ForMatchBotOut.AddRange(curves3D);



                Vector2 topPoints = CalGravityPoint(ForMatchTopOut);      
                Vector2 botPoints = CalGravityPoint(ForMatchBotOut);

                sDic = Blend3d.SDicMatch(ForMatchBotOut, ForMatchTopOut, botPoints - topPoints);
                isClockwise = isBotCurveClockWise;
            }


            // MatchTopBotPL is given the loop with more curves to spread over the sDic pairs; with
            // equal counts the SDicMatch pairs are used directly.
            if (curves3D.Count < curves3D1.Count)
            {
                matchResult = Blend3d.MatchTopBotPL(ForMatchTopOut, sDic, false);
            }
            else if (curves3D.Count > curves3D1.Count)
            {
                matchResult = Blend3d.MatchTopBotPL(ForMatchBotOut, sDic, false);
            }
            else
            {
                matchResult.AddRange(sDic);
            }


            ListEx<Vector3> points = new ListEx<Vector3>(); ;
            ListEx<int> indices = new ListEx<int>(); ;


            this.edgePoints = new ListEx<Vector3>();
            this.edgeIndices = new ListEx<int>();


            // Each path curve is sampled at the chosen LOD, and every sample gets a frame: X is a
            // perpendicular in the XY plane, Z is the reversed tangent, and Y = Z × X gives a
            // right-handed basis.
            List<Curve3d> curves2 = Blend3d.GetCurves(path);
            for (int i = 0; i < curves2.Count; i++)
            {
                List<Vector3> vector3s = SolidExt.GetPoints(curves2[i], lod);

                Vector3 normal = new Vector3();
                Vector3 normal2 = new Vector3();
                Vector3 normal05 = new Vector3();
                foreach (Vector3 point in vector3s)
                {
                    if (curves2[i] is Line3d line)
                    {
                        // For a line, rotating End by 90° about Start in the XY plane and
                        // subtracting Start gives the direction perpendicular to the line. Z is
                        // dropped, so this X axis always lies in the XY plane.
                        normal = (Matrix3.RotateInRadian(Math.PI / 2, line.Start.ToVector2()).MultiplyPoint(line.End.Clone().ToVector2()) - line.Start.ToVector2()).Normalize().ToVector3();
                        normal2 = (line.Dir.Clone().Negate());
                    }
                    if (curves2[i] is Arc3d arc)
                    {
                        // For an arc, X points from the sample toward the center. It is flipped
                        // for clockwise arcs so X stays on the same side of the direction of
                        // travel whichever way the arc turns. Z is the negated 2D tangent at the
                        // sample.
                        normal = (arc.Center.Clone().Sub(point)).Normalize();
                        if (arc.IsClockwise)
                        {
                            normal.Negate();
                        }
                        normal2 = (Arc3d.ArcTangential(arc.Center, point.Clone().ToVector2(), arc.IsClockwise).ToVector3().Negate());
                    }


                    // Y = Z × X completes the frame, which is passed to GetWorkPlaneMatrix4 as
                    // (position, X, Y, Z).
                    normal05 = (normal2.Clone().Cross(normal));
                    pointsAndNormals.Add(new Tuple<Vector3, Vector3, Vector3, Vector3>(point, normal, normal05, normal2));
                }
            }

            Matrix4 matrix4Start = new Matrix4();
            Matrix4 matrix4End = new Matrix4();

            List<Vector3> points1 = new List<Vector3>();
            List<Vector3> points11 = new List<Vector3>();

            List<Vector3> points2 = new List<Vector3>();
            List<Vector3> points21 = new List<Vector3>();

            // Walks consecutive path samples. With N samples there are N−1 bands, and band i joins
            // the section at sample i to the section at sample i+1. The first and last frames are
            // kept for the caps.
            for (int i = 0; i < pointsAndNormals.Count - 1; i++)
            {
                int j = i + 1;
                Tuple<Vector3, Vector3, Vector3, Vector3> transInfo = (System.Linq.Enumerable.ToList(pointsAndNormals))[i];
                Tuple<Vector3, Vector3, Vector3, Vector3> transInfo1 = (System.Linq.Enumerable.ToList(pointsAndNormals))[j];
                Matrix4 matrix4 = GetWorkPlaneMatrix4(transInfo);
                Matrix4 matrix41 = GetWorkPlaneMatrix4(transInfo1);
                

                if (i == 0) { matrix4Start = matrix4; }
                if (i == (pointsAndNormals.Count - 1) - 1) { matrix4End = matrix41; }


                // Each matched pair adds one strip. IsContanin decides which member lies on the
                // bottom loop, so points2 holds bottom samples and points21 top samples. The top
                // curve is sampled with points2.Count − 1 segments, so both lists have the same
                // length and index m corresponds on both.
                for (int k = 0; k < matchResult.Count; k++)
                {
                    Curve3d curve = matchResult[k].Item1;
                    Curve3d curve1 = matchResult[k].Item2;

                    if (IsContanin(ForMatchBotOut, curve1))
                    {
                        if (curve is Arc3d || curve1 is Arc3d)
                        {
                            points2 = SolidExt.GetPoints(curve1, lod);
                            points21 = curve.GetPoints(points2.Count - 1);
                        }
                        else
                        {
                            points2 = SolidExt.GetPoints(curve1, lod);
                            points21 = curve.GetPoints(points2.Count - 1);
                        }
                    }
                    else if (IsContanin(ForMatchBotOut, curve))
                    {
                        if (curve is Arc3d || curve1 is Arc3d)
                        {
                            points2 = SolidExt.GetPoints(curve, lod);
                            points21 = curve1.GetPoints(points2.Count - 1);
                        }
                        else
                        {
                            points2 = SolidExt.GetPoints(curve, lod);
                            points21 = curve1.GetPoints(points2.Count - 1);
                        }
                    }


                    // The untransformed bottom and top samples are collected once, on the first
                    // band, and later become the cap outlines.
                    if (i == 0)
                    {
                        points1.AddRange(points2);
                        points11.AddRange(points21);
                    }


                    for (int m = 0; m < points2.Count - 1; m++)
                    {
                        Vector3 bottomStart = points2[m].Clone();
                        Vector3 bottomEnd = points2[m + 1].Clone();

                        Vector3 topStart = points21[m].Clone();
                        Vector3 topEnd = points21[m + 1].Clone();


                        // Blending is linear in the sample index: the section at sample i sits at
                        // fraction i/(N−1) between bottom and top. With N = 5 samples, band i = 2
                        // uses 2/4 = 0.5 at its start and 3/4 = 0.75 at its end. The last band
                        // therefore reaches the top profile exactly.
                        Vector3 subVector = (topStart - bottomStart) / (double)(pointsAndNormals.Count - 1);
                        Vector3 subVectorEnd = (topEnd - bottomEnd) / (double)(pointsAndNormals.Count - 1);

                        Vector3 newStart = bottomStart + subVector * i;
                        Vector3 newEnd = bottomEnd + subVectorEnd * i;
                        Vector3 newStart1 = bottomStart + subVector * (i + 1);
                        Vector3 newEnd1 = bottomEnd + subVectorEnd * (i + 1);

                        // Points at sample i are placed with that sample's frame and points at i+1
                        // with the next frame, so the quad bridges the two placed sections.
                        newStart.ApplyMatrix4(matrix4);
                        newEnd.ApplyMatrix4(matrix4);
                        newStart1.ApplyMatrix4(matrix41);
                        newEnd1.ApplyMatrix4(matrix41);





                        // Each quad becomes two triangles, each with three new vertices; no vertex
                        // is shared. The two branches give mirrored winding, so the side each
                        // triangle faces follows the orientation the loops were aligned to.
                        int startIndex = points.Count;
                        if (isClockwise)
                        {
                            points.Push(new Vector3[] { newStart, newEnd1, newStart1 });
                            indices.Push(new [] { startIndex, startIndex + 1, startIndex + 2 });

                            startIndex = points.Count;
                            points.Push(new Vector3[] { newStart, newEnd, newEnd1 });
                            indices.Push(new [] { startIndex, startIndex + 1, startIndex + 2 });
                        }
                        else
                        {
                            points.Push(new Vector3[] { newStart, newStart1, newEnd1 });
                            indices.Push(new [] { startIndex, startIndex + 1, startIndex + 2 });

                            startIndex = points.Count;
                            points.Push(new Vector3[] { newStart, newEnd1, newEnd });
                            indices.Push(new [] { startIndex, startIndex + 1, startIndex + 2 });
                        }

                        // Every quad pushes its two start points, at samples i and i+1. Pair (idx,
                        // idx+1) draws the line along the path at the first point of each matched
                        // curve. Pairs (idx, idx+2) and (idx+1, idx+3) draw section edges to the
                        // next pushed pair. After the final quad of the final curve, the end
                        // points are pushed so those indices exist. Example: quads pushed at idx 0
                        // and 2 give segments (0,2) and (1,3).
                        int idx = edgePoints.Count;
                        edgePoints.Push(new Vector3[]{ newStart, newStart1 });

                        if (m == 0)
                        {
                            edgeIndices.Push(new [] { idx, idx + 1 });
                        }
                        edgeIndices.Push(new [] { idx, idx + 2 });
                        edgeIndices.Push(new [] { idx + 1, idx + 3 });
                        if (k == matchResult.Count - 1 && m == points2.Count - 2)
                        {
                            edgePoints.Push(new Vector3[] { newEnd, newEnd1 });
                        }
                    }
                }
            }

            // The start cap outline is the bottom samples placed with the first frame. The end cap
            // outline is the top samples placed with the last frame. Both are joined as straight
            // segments.
            List<Curve3d> curveList = new List<Curve3d>();
            for (int i = 0; i < points1.Count - 1; i++)
            {
                Vector3 lineStart = points1[i].Clone();
                Vector3 lineEnd = points1[i + 1].Clone();

                lineStart.ApplyMatrix4(matrix4Start);
                lineEnd.ApplyMatrix4(matrix4Start);

                curveList.Add(new Line3d(lineStart, lineEnd));
            }

            List<Curve3d> curveList1 = new List<Curve3d>();
            for (int i = 0; i < points11.Count - 1; i++)
            {
                Vector3 lineStart = points11[i].Clone();
                Vector3 lineEnd = points11[i + 1].Clone();

                lineStart.ApplyMatrix4(matrix4End);
                lineEnd.ApplyMatrix4(matrix4End);

                curveList1.Add(new Line3d(lineStart, lineEnd));
            }



            // The end cap plane faces along the negated last Z axis, which is forward along the
            // path. The start cap faces along the first Z axis, which is backward. Both caps
            // therefore face away from the swept body.
            PlanarSurface3d plane = new PlanarSurface3d(new Plane(pointsAndNormals.Last().Item4.Clone().Negate(), 0), curveList1);
            PlanarSurface3d plane1 = new PlanarSurface3d(new Plane(pointsAndNormals[0].Item4.Clone(), 0), curveList);


            // Each cap's indices are offset by the vertex count taken before that cap's vertices
            // are appended, so they address the cap's own block. The end cap is appended first,
            // then the start cap.
            TrianglateResult result = plane.Trianglate(lod);
            int idxArrCount = points.Count();
            indices.AddRange(result.Indices.Select(idx => idx = (idx + idxArrCount)));
            for (int i = 0; i < result.Position.Length; i += 3)
            {
                double x = result.Position[i];
                double y = result.Position[i + 1];
                double z = result.Position[i + 2];

                points.Add(new Vector3(x, y, z));
            }

            TrianglateResult result1 = plane1.Trianglate(lod);
            int idxArrCount1 = points.Count();
            indices.AddRange(result1.Indices.Select(idx => idx = (idx + idxArrCount1)));

            // Reports whether a curve belongs to a loop, either by Equals or, for a zero-length
            // line, when some line or arc in the loop starts or ends at that line's point. Arc
            // endpoints come from computeStartAndEndPoint on a clone, so that call runs on the
            // clone rather than on the loop's arc.
            bool IsContanin(List<Curve3d> curves, Curve3d curve)
            {
                if (curves.Where(x => x.Equals(curve)).ToList().Count > 0)
                {
                    return true;
                }

                //比如判断p1不在，需要判断是否有一条线是p1到另一个点的线
                else if (curve is Line3d checkPoint && object.Equals(checkPoint.Start, checkPoint.End)) 
                {
                    Vector3 originPoint = new Vector3();
                    Vector3 endPoint = new Vector3();

                    for (int i = 0; i < curves.Count; i++)
                    {
                        if (curves[i] is Arc3d arcCurve)
                        {
                            Arc3d arc = curves[i] as Arc3d;
                            Arc3d arccurve = arc.Clone() as Arc3d;
                            arccurve.computeStartAndEndPoint();

                            originPoint = arccurve.Start;
                            endPoint = arccurve.End;
                        }
                        else if (curves[i] is Line3d lineCurve)
                        {
                            originPoint = (curves[i] as Line3d).Start;
                            endPoint = (curves[i] as Line3d).End;
                        }
                        if (object.Equals(originPoint, checkPoint.Start) || object.Equals(endPoint, checkPoint.Start))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }



            for (int i = 0; i < result1.Position.Length; i += 3)
            {
                double x = result1.Position[i];
                double y = result1.Position[i + 1];
                double z = result1.Position[i + 2];

                points.Add(new Vector3(x, y, z));
            }

            // All side and cap triangles go into one group using material index 0.
            this.Geometry = new GeometryData();


            double[] vertexData = GeoUtil.GenerateVertexArr(points);

            this.Geometry.Verteics = vertexData;
            this.Geometry.Indics = indices.ToArray();
            this.Geometry.Groups = new GeometryGroup[1]
            {
            new GeometryGroup(){ Name = "Geometry", Start = 0, Count = this.Geometry.Indics.Length, MaterialIndex = 0 }
            };



            // The edge buffer is built separately, from the edgePoints and edgeIndices filled
            // during the band loop.
            this.Edge = new GeometryData();
            double[] edges = GeoUtil.GenerateVertexArr(edgePoints);
            this.Edge.Verteics = edges;
            this.Edge.Indics = edgeIndices.ToArray();


            return this;
        }

        /// <summary>
        /// Flattens the curves' points to XY and returns their center of gravity from
        /// Curve2d.GetCenterOfGravityPoint. CreateMesh subtracts two of these to give SDicMatch the
        /// offset between the loops.
        /// </summary>
        public static Vector2 CalGravityPoint(List<Curve3d> curves)
        {
            List<Vector3> points = Curve3d.GetCurvePsWithoutSimpleP(curves);
            List<Vector2> v2Points = new List<Vector2>();
            foreach (Vector3 p in points)
            {
                v2Points.Add(p.ToVector2());
            }

            Vector2 point = Curve2d.GetCenterOfGravityPoint(v2Points);

            return point;
        }


    }
}
