/*
 * Builds the mesh of a path whose middle is offset by turningHeight along an up direction, by
 * sweeping a closed outline profile along straight runs and revolving it round each corner.
 * generate picks generateMyself or generateOtherself by turningWay; these turn path into straight
 * runs and corner descriptors. generatePath extrudes the profile along each run, and each corner
 * is revolved and placed with getMatrix. The path builders write new start points back into path,
 * so path is changed by generate. close sets the end-cap flags and has to run before generate for
 * them to take effect.
 */
using System;
using System.Linq;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>
    /// 折弯面
    /// </summary>
    public class GmTurning : GmFace
    {
        /// <summary>
        /// Added to three outline lengths to give the span of the bend along the incoming segment,
        /// centred on the junction of two segments.
        /// </summary>
        public double turningWidth;
        /// <summary>
        /// Distance the offset part of the path is moved along the up direction.
        /// </summary>
        public double turningHeight;
        /// <summary>
        /// Ramp slope in radians, as passed to Math.Tan; a ramp's run along the segment is
        /// turningHeight / tan(turningAngle).
        /// </summary>
        public double turningAngle;
        /// <summary>
        /// NEA offsets the path along +Y; any other type offsets it along -Y.
        /// </summary>
        public TurningType turningType = TurningType.NEA;
        /// <summary>
        /// True selects generateOtherself, false selects generateMyself.
        /// </summary>
        public bool turningWay = false;

        /// <summary>
        /// End-cap flags set by close; generatePath applies them only to the first and last
        /// straight run.
        /// </summary>
        public bool fromFace = false;
        public bool toFace = false;

        /// <summary>
        /// Closed profile swept along the path; a GmCircle also supplies its diameter as the
        /// clearance length.
        /// </summary>
        public GmLoop outline;
        /// <summary>
        /// Segments read as [start, end]; during generation the start of every segment after the
        /// first is overwritten.
        /// </summary>
        public ListEx<ListEx<Vector3>> path;

        /// <summary>
        /// Registers itself in the shared geometry face list as soon as it is constructed.
        /// </summary>
        public GmTurning(GeometryMaker gm, string id,GmLoop outlinePath, ListEx<ListEx<Vector3>> paths,double width,double height,double angle,TurningType type, bool way)
        {
            this.gm = gm;
            this.id = id;
            this.outline = outlinePath;
            this.path = paths;
            this.turningWidth = width;
            this.turningHeight = height;
            this.turningAngle = angle;
            this.turningType = type;
            this.turningWay = way;
            this.gm.geometry.faces.Add(this);
        }

        /// <summary>
        /// Builds a frame at pos1 whose Z axis is dir1 and whose Y axis is the normal of the plane
        /// of dir1 and dir2, used to place a revolved corner at its start point along its incoming
        /// direction.
        /// </summary>
        private Matrix4 getMatrix(Vector3 dir1, Vector3 dir2, Vector3 pos1)
        {
            Vector3 e2 = dir1.Clone().Cross(dir2.Clone().Negate()).Normalize();
            Vector3 e3 = dir1.Clone().Cross(e2).Normalize();
            Matrix4 mtx = new Matrix4();
            mtx.MakeBasis(e3.Clone().Negate(), e2, dir1.Clone());
            mtx.SetPosition(pos1);
            return mtx;
        }

        /// <summary>
        /// Extrudes the profile along p0→p1: the profile is set at z = -dist/2 and copied to z =
        /// +dist/2, each profile edge becomes a quad, optional fan caps close either end, and a
        /// final matrix moves the result onto the segment.
        /// </summary>
        private GmAttribute generatePath(ListEx<Vector3> curPoints, Vector3 p0,Vector3 p1,bool from,bool to)
        {
            double dist = p0.DistanceTo(p1);

            Vector3 normal = new Vector3(0, 0,1);

            // Centres the extrusion on the origin; a segment of length 8 spans z = -4 to z = 4.
            Vector3 oft = normal.Clone().MulScalar(-dist / 2);

            ListEx<Vector3> points = new ListEx<Vector3>();
            ListEx<Vector3> exPoints = new ListEx<Vector3>();

            curPoints.ForEach(c =>
            {
                points.Add(c.Clone().Add(oft));
            });

            oft = normal.Clone().MulScalar(dist);
            points.ForEach(c =>
            {
                exPoints.Add(c.Clone().Add(oft));
            });

            GmAttribute geo = new GmAttribute();

            // The wrap to index 0 joins the last profile point to the first so the side is closed;
            // each quad's indices 0..3 refer to the four points added with it.
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 p1_1 = points[i];
                Vector3 p2_1 = (i + 1 >= points.Length) ? points[0] : points[i + 1];

                Vector3 p1_2 = exPoints[i];
                Vector3 p2_2 = (i + 1 >= exPoints.Length) ? exPoints[0] : exPoints[i + 1];

                geo.addIndics(new int[] { 0, 1, 2, 0, 2, 3 });
                geo.addPoints(new Vector3[] { p1_1, p1_2, p2_2, p2_1 });
                geo.addLinePoints(new Vector3[] { p1_1, p1_2, p2_2, p2_1 });
            }
            geo.addSmoothScope();

            // Start cap as a fan from the axis point at z = -dist/2 to each profile edge.
            if (from)
            {
                Vector3 nor = new Vector3(0, 0, -dist / 2);
                for (int i = 0; i < points.Count; i++)
                {
                    Vector3 p1_0 = points[i];
                    Vector3 p2_0 = (i != points.Count - 1) ? points[i + 1] : points[0];
                    geo.addIndics(new int[] { 0, 1, 2 });
                    geo.addPoints(new Vector3[] { nor, p1_0, p2_0 });
                }
                geo.addPlaneScope();
            }

            if (to)
            {
                Vector3 nor = new Vector3(0, 0, dist / 2);
                for (int i = 0; i < exPoints.Count; i++)
                {
                    Vector3 p1_0 = exPoints[i];
                    Vector3 p2_0 = (i != exPoints.Count - 1) ? exPoints[i + 1] : exPoints[0];
                    // Winding 0,2,1 is the reverse of the start cap, so the two caps face opposite
                    // ways.
                    geo.addIndics(new int[] { 0, 2, 1 });
                    geo.addPoints(new Vector3[] { nor, p1_0, p2_0 });
                }
                geo.addPlaneScope();
            }

            Vector3 dirPos = p0.Clone().Add(p1).MulScalar(0.5);

            normal = p1.Clone().Sub(p0).Normalize();

            // gm.util.getMatrix receives the unit direction p0→p1 and the midpoint; the geometry,
            // built along Z about the origin, is transformed by it.
            Matrix4 matrix = gm.util.getMatrix(normal, dirPos);

            geo.applyMatrix(matrix);

            return geo;
        }

        /// <summary>
        /// For each pair of consecutive segments, climbs by turningHeight before their junction and
        /// stays raised to the end of the next segment. Item1 holds straight runs as [start, end];
        /// Item2 holds corners as [point, incoming direction, point, negated outgoing direction].
        /// With fewer than two segments both lists are empty.
        /// </summary>
        public Tuple<ListEx<ListEx<Vector3>>, ListEx<ListEx<Vector3>>> generateOtherself(Vector3 updir,double length)
        {
            ListEx<ListEx<Vector3>> result_f = new ListEx<ListEx<Vector3>>();
            ListEx<ListEx<Vector3>> result_t = new ListEx<ListEx<Vector3>>();

            for (int i = 0; i < path.Count - 1; i++)
            {
                ListEx<Vector3> path_1 = path[i];
                Vector3 p1_1 = path_1[0];
                Vector3 p2_1 = path_1[1];
                Vector3 normal_1 = p2_1.Clone().Sub(p1_1).Normalize();

                ListEx<Vector3> path_2 = path[i + 1];
                Vector3 p1_2 = path_2[0];
                Vector3 p2_2 = path_2[1];
                Vector3 normal_2 = p1_2.Clone().Sub(p2_2).Normalize();

                // Span of the bend: width 20 and length 2 give 26, so sp1 and sp2 lie 13 either
                // side of the junction midpoint.
                double dist = (length * 3) + turningWidth;
                Vector3 centerPos = p2_1.Clone().Add(p1_2).MulScalar(0.5);

                Vector3 sp1 = centerPos.Clone().Add(normal_1.Clone().Negate().MulScalar(dist / 2));
                Vector3 sp2 = centerPos.Clone().Add(normal_1.Clone().MulScalar(dist / 2));

                // Height 10 at π/4 gives 10, at π/3 about 5.77. Values under 0.001, negative ones
                // included, become 0, which makes the ramp vertical.
                double oftLength = turningHeight / Math.Tan(turningAngle);

                if (oftLength < 0.001) oftLength = 0;

                // f1/f2 are the ramp feet pushed out by a further outline length; t1/t2 are the
                // feet without it and r1/r2 the tops above sp1/sp2, so rd1/rd2 are unit ramp
                // directions and rdist1/rdist2 the ramp lengths.
                Vector3 f1 = sp1.Clone().Add(normal_1.Clone().Negate().MulScalar(oftLength + length));
                Vector3 f2 = sp2.Clone().Add(normal_1.Clone().MulScalar(oftLength + length));

                Vector3 t1 = sp1.Clone().Add(normal_1.Clone().Negate().MulScalar(oftLength));
                Vector3 t2 = sp2.Clone().Add(normal_1.Clone().MulScalar(oftLength));

                Vector3 r1 = sp1.Clone().Add(updir.Clone().MulScalar(turningHeight));
                Vector3 r2 = sp2.Clone().Add(updir.Clone().MulScalar(turningHeight));

                Vector3 rd1 = r1.Clone().Sub(t1).Normalize();
                Vector3 rd2 = r2.Clone().Sub(t2).Normalize();

                double rdist1 = r1.DistanceTo(t1);
                double rdist2 = r2.DistanceTo(t2);

                Vector3 c1 = f1;
                Vector3 c2 = f2;

                bool fromOther = false;

                double d1 = p2_1.DistanceTo(c1);
                double d2 = p1_1.DistanceTo(c1);
                double d3 = p1_1.DistanceTo(p2_1);
                // Triangle inequality: the sum equals d3 only when c1 lies on the segment between
                // p1_1 and p2_1. An excess beyond rounding tolerance means the bend start falls
                // outside the incoming segment, so that segment is replaced by one sloped run.
                if ((d1 + d2) > d3 + 0.001)
                {
                    fromOther = true;
                }

                // p2_1 changes only locally, but path_2[0] is written back, so the next pair's
                // incoming segment starts at c2.
                p2_1 = c1;
                p1_2 = path_2[0] = c2;

                // Steps one outline length along the segment and one along the ramp; the corner
                // arc spans this chord. Add changes dp1 in place, so sp1_1 is the same object.
                Vector3 dp1 = p2_1.Clone().Add(normal_1.Clone().MulScalar(length));
                Vector3 t1_1 = rd1.Clone().MulScalar(length);
                Vector3 sp1_1 = dp1.Add(t1_1);

                // The ramp run is shortened by one outline length at each end to leave room for
                // the corners at its foot and top.
                Vector3 sp2_1 = sp1_1.Clone().Add(rd1.Clone().MulScalar(rdist1 - 2 * length));

                Vector3 dp2 = p1_2.Clone().Add(normal_2.Clone().MulScalar(length));
                Vector3 t2_1 = rd2.Clone().MulScalar(length);
                // Same construction on the far side, measured from the new start of the next
                // segment back along normal_2.
                Vector3 sp3_1 = dp2.Add(t2_1).Clone().Add(rd2.Clone().MulScalar(rdist2 - 2 * length));

                // Direction of the raised run between the two ramp tops.
                Vector3 rd3 = sp3_1.Clone().Sub(sp2_1).Normalize();

                Vector3 sp1_2 = sp2_1.Clone().Add(t1_1);
                dp2 = sp3_1.Clone().Add(t2_1);

                // Ends of the raised run, each one outline length in from a top corner.
                Vector3 ep1_1 = sp1_2.Add(rd3.Clone().MulScalar(length));
                Vector3 ep2_1 = dp2.Add(rd3.Clone().Negate().MulScalar(length));

                // On-segment case: a flat run to c1, the ramp, and corners at its foot and top.
                // Otherwise one straight run climbs from the raised start of the incoming segment
                // straight to ep1_1 with no corners.
                if (!fromOther)
                {
                    result_f.Add(new ListEx<Vector3> { p1_1, p2_1 });
                    result_f.Add(new ListEx<Vector3> { sp1_1, sp2_1 });

                    result_t.Add(new ListEx<Vector3> { p2_1, normal_1, sp1_1, rd1.Clone().Negate() });
                    result_t.Add(new ListEx<Vector3> { sp2_1, rd1, ep1_1, rd3.Clone().Negate() });
                }
                else
                {
                    Vector3 sp1_0 = p1_1.Clone().Add(updir.Clone().MulScalar(turningHeight));
                    Vector3 ep1_0 = ep1_1;
                    result_f.Add(new ListEx<Vector3> { sp1_0, ep1_0 });
                }

                // The run stays raised by turningHeight to the end of the outgoing segment.
                Vector3 sp1_3 = p2_2.Clone().Add(updir.Clone().MulScalar(turningHeight));

                result_f.Add(new ListEx<Vector3> { ep1_1, sp1_3 });

            }
            return Tuple.Create(result_f,result_t);
        }
        /// <summary>
        /// Same construction as generateOtherself, but after the raised run the path descends on
        /// the far side back onto the outgoing segment, giving up to four corners per junction in
        /// the same output formats.
        /// </summary>
        public Tuple<ListEx<ListEx<Vector3>>, ListEx<ListEx<Vector3>>> generateMyself(Vector3 updir,double length)
        {
            ListEx<ListEx<Vector3>> result_f = new ListEx<ListEx<Vector3>>();
            ListEx<ListEx<Vector3>> result_t = new ListEx<ListEx<Vector3>>();

            for (int i = 0; i < path.Count - 1; i++)
            {
                ListEx<Vector3> path_1 = path[i];
                Vector3 p1_1 = path_1[0];
                Vector3 p2_1 = path_1[1];
                Vector3 normal_1 = p2_1.Clone().Sub(p1_1).Normalize();

                ListEx<Vector3> path_2 = path[i + 1];
                Vector3 p1_2 = path_2[0];
                Vector3 p2_2 = path_2[1];
                Vector3 normal_2 = p1_2.Clone().Sub(p2_2).Normalize();

                double dist = (length * 3) + turningWidth;
                Vector3 centerPos = p2_1.Clone().Add(p1_2).MulScalar(0.5);

                Vector3 sp1 = centerPos.Clone().Add(normal_1.Clone().Negate().MulScalar(dist / 2));
                Vector3 sp2 = centerPos.Clone().Add(normal_1.Clone().MulScalar(dist / 2));

                double oftLength = turningHeight / Math.Tan(turningAngle);

                if (oftLength < 0.001) oftLength = 0;

                Vector3 f1 = sp1.Clone().Add(normal_1.Clone().Negate().MulScalar(oftLength + length));
                Vector3 f2 = sp2.Clone().Add(normal_1.Clone().MulScalar(oftLength + length));

                Vector3 t1 = sp1.Clone().Add(normal_1.Clone().Negate().MulScalar(oftLength));
                Vector3 t2 = sp2.Clone().Add(normal_1.Clone().MulScalar(oftLength));

                Vector3 r1 = sp1.Clone().Add(updir.Clone().MulScalar(turningHeight));
                Vector3 r2 = sp2.Clone().Add(updir.Clone().MulScalar(turningHeight));

                Vector3 rd1 = r1.Clone().Sub(t1).Normalize();
                Vector3 rd2 = r2.Clone().Sub(t2).Normalize();

                double rdist1 = r1.DistanceTo(t1);
                double rdist2 = r2.DistanceTo(t2);

                Vector3 c1 = f1;
                Vector3 c2 = f2;

                bool fromOther = false;
                bool toOther = false;

                double d1 = p2_1.DistanceTo(c1);
                double d2 = p1_1.DistanceTo(c1);
                double d3 = p1_1.DistanceTo(p2_1);
                if ((d1 + d2) > d3 + 0.001)
                {
                    fromOther = true;
                }

                double d4 = p2_2.DistanceTo(c2);
                double d5 = p1_2.DistanceTo(c2);
                double d6 = p1_2.DistanceTo(p2_2);
                // Same test for c2 lying on the outgoing segment.
                if ((d4 + d5) > d6 + 0.001)
                {
                    toOther = true;
                }

                p2_1 = c1;
                p1_2 = path_2[0] = c2;

                Vector3 dp1 = p2_1.Clone().Add(normal_1.Clone().MulScalar(length));
                Vector3 t1_1 = rd1.Clone().MulScalar(length);
                Vector3 sp1_1 = dp1.Add(t1_1);

                Vector3 sp2_1 = sp1_1.Clone().Add(rd1.Clone().MulScalar(rdist1 - 2 * length));

                Vector3 dp2 = p1_2.Clone().Add(normal_2.Clone().MulScalar(length));
                Vector3 t2_1 = rd2.Clone().MulScalar(length);
                Vector3 dp2_1 = dp2.Add(t2_1);
                Vector3 sp3_1 = dp2_1.Clone().Add(rd2.Clone().MulScalar(rdist2 - 2 * length));

                Vector3 rd3 = sp3_1.Clone().Sub(sp2_1).Normalize();

                Vector3 sp1_2 = sp2_1.Clone().Add(t1_1);
                dp2 = sp3_1.Clone().Add(t2_1);

                Vector3 ep1_1 = sp1_2.Add(rd3.Clone().MulScalar(length));
                Vector3 ep2_1 = dp2.Add(rd3.Clone().Negate().MulScalar(length));

                if (!fromOther)
                {
                    result_f.Add(new ListEx<Vector3> { p1_1, p2_1 });
                    result_f.Add(new ListEx<Vector3> { sp1_1, sp2_1 });

                    result_t.Add(new ListEx<Vector3> { p2_1, normal_1, sp1_1, rd1.Clone().Negate() });
                    result_t.Add(new ListEx<Vector3> { sp2_1, rd1, ep1_1, rd3.Clone().Negate() });
                }
                else
                {
                    Vector3 sp1_0 = p1_1.Clone().Add(updir.Clone().MulScalar(turningHeight));
                    Vector3 ep1_0 = ep1_1;
                    result_f.Add(new ListEx<Vector3> { sp1_0, ep1_0 });
                }

                // Raised run between the two ramp tops.
                result_f.Add(new ListEx<Vector3> { ep1_1, ep2_1 });

                // Descending ramp with its two corners. The flat rest of the outgoing segment is
                // added here only for the last pair; otherwise the next iteration adds it as its
                // incoming run, which starts at the written-back c2.
                if (!toOther)
                {
                    result_f.Add(new ListEx<Vector3> { dp2_1, sp3_1 });

                    if (i == path.Count - 2)
                        result_f.Add(new ListEx<Vector3> { p1_2, p2_2 });

                    result_t.Add(new ListEx<Vector3> { ep2_1, rd3, sp3_1, rd2 });
                    result_t.Add(new ListEx<Vector3> { dp2_1, rd2.Clone().Negate(), p1_2, normal_2 });
                }
                else
                {
                    // Off-segment case: one straight run from ep2_1 to the end of the outgoing
                    // segment raised by turningHeight, with no corners.
                    Vector3 ep1_0 = ep2_1;
                    Vector3 sp1_3 = p2_2.Clone().Add(updir.Clone().MulScalar(turningHeight));
                    result_f.Add(new ListEx<Vector3> { ep1_0, sp1_3 });
                }
            }
            return Tuple.Create(result_f, result_t);
        }

        /// <summary>
        /// Ends of the first and last straight run, set by generate when any runs exist and left
        /// unchanged otherwise.
        /// </summary>
        public Vector3 startPoint;
        public Vector3 endPoint;

        public override GmAttribute generate(GmSetting setting = null)
        {
            ListEx<Vector3> points = outline.toPoints();
            // Reversing the profile order flips the winding of every quad and cap built from it.
            if (sideTurned)
                points.Reverse();
            Vector3 updir = new Vector3(0, -1, 0);
            if(turningType == TurningType.NEA)
            {
                updir = new Vector3(0,1,0);
            }

            // Clearance length: the outline diameter for a GmCircle, otherwise 0, so runs meet the
            // corners with no step-in.
            double outlineLength = 0;
            if(outline is GmCircle)
            {
                outlineLength = (outline as GmCircle).radius * 2;
            }

            var pairs = turningWay ? generateOtherself(updir, outlineLength) : generateMyself(updir, outlineLength);

            ListEx<ListEx<Vector3>> f = pairs.Item1;
            ListEx<ListEx<Vector3>> t = pairs.Item2;

            GmAttribute geo = new GmAttribute();

            if(f.Count > 0)
            {
                startPoint = f[0][0];
                endPoint = f[f.Count-1][1];
            }

            // Only the first run gets the start cap and only the last the end cap; a single run
            // gets both.
            for (int i = 0; i < f.Count; i++)
            {
                ListEx<Vector3> fl = f[i];
                Vector3 fp1 = fl[0];
                Vector3 fp2 = fl[1];

                GmAttribute geoP = null;
                if (i == f.Count-1 && i == 0)
                {
                    geoP = generatePath(points, fp1, fp2, fromFace, toFace);
                }
                else if (i == f.Count - 1 && i != 0)
                {
                    geoP = generatePath(points, fp1, fp2, false, toFace);
                }
                else if (i != 0)
                {
                    geoP = generatePath(points, fp1, fp2, false, false);
                }
                else
                {
                    geoP = generatePath(points, fp1, fp2, fromFace,false);
                }

                geo.merge(geoP);
            }

            for (int i = 0; i < t.Count; i++)
            {
                ListEx<Vector3> tl = t[i];
                Vector3 t1 = tl[0];
                Vector3 t2 = tl[1];
                Vector3 t3 = tl[2];
                Vector3 t4 = tl[3];


                // Chord between the corner's start and end points.
                double dist = t1.DistanceTo(t3);

                // t4 is the negated outgoing direction, so π minus its angle to the incoming t2 is
                // the turn angle. Corners whose angle is NaN are skipped.
                double angle = Math.PI - t2.AngleTo(t4);

                if (!double.IsNaN(angle)) {
                    // Radius from chord = 2·r·sin(θ/2); a quarter turn with chord 10√2 gives r =
                    // 10.
                    double revolveDist = dist / 2 / Math.Sin(angle / 2);

                    // The profile is offset by the radius along X and revolved about Y from 0 to
                    // the turn angle; getMatrix then places the arc at t1.
                    GmRevolve revolve = new GmRevolve(gm, outline, new Vector3(revolveDist, 0, 0), GmAxis.Y, 0, angle);
                    GmAttribute geoP = revolve.generateGeo(points);

                    Matrix4 matrix = getMatrix(t2, t4, t1);
                    geoP.applyMatrix(matrix);

                    geo.merge(geoP);
                }

                
            }

            return geo;
        }

        /// <summary>
        /// Sets both cap flags and returns this for chaining; it must run before generate for the
        /// caps to appear.
        /// </summary>
        public GmTurning close(bool from, bool to)
        {
            fromFace = from;
            toFace = to;
            return this;
        }
    }
}
