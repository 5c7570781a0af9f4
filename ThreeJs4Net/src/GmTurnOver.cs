/*
 * Builds a tube mesh by sweeping a cross-section loop along a path of two-point segments. Where
 * the gap between one segment and the next passes an alignment check, the tube is lifted over that
 * gap with straight pieces joined by arc bends. generate walks the path to collect straight
 * segments and bend descriptors. Each segment becomes a prism through generatePath, and each bend
 * becomes a revolve of the outline placed by getMatrix, all merged into one GmAttribute. close
 * chooses which path ends get caps.
 */
using AlbeDor.MathLib;
using System;

namespace ThreeJs4Net
{
    public class GmTurnOver : GmFace
    {
        public bool fromFace;
        public bool toFace;
        public GmLoop outline;
        /// <summary>
        /// Each entry is read as a start point at index 0 and an end point at index 1; generate
        /// rewrites the next entry in place, so each call changes this list.
        /// </summary>
        public ListEx<ListEx<Vector3>> path;

        /// <summary>
        /// Registers the new face in the owning geometry's face list as soon as it is built.
        /// </summary>
        public GmTurnOver(GeometryMaker gm, string id, GmLoop outlinePath, ListEx<ListEx<Vector3>> paths)
        {
            this.gm = gm;
            this.id = id;
            this.outline = outlinePath;
            this.path = paths;
            this.gm.geometry.faces.Add(this);
        }

        /// <summary>
        /// Z follows dir1, Y is the normal of the plane spanned by dir1 and the reversed dir2, X
        /// completes the basis and the origin is pos1, so a revolve about Y turns within the plane
        /// of the two headings.
        /// </summary>
        private Matrix4 getMatrix(Vector3 dir1, Vector3 dir2, Vector3 pos1)
        {
            Vector3 rotateVec = dir1.Clone().Cross(dir2.Clone().Negate()).Normalize();
            Vector3 rotateVec2 = dir1.Clone().Cross(rotateVec).Normalize();
            Matrix4 matrix = new Matrix4();
            matrix.MakeBasis(rotateVec2.Clone().Negate(), rotateVec, dir1.Clone());
            matrix.SetPosition(pos1);
            return matrix;
        }

        /// <summary>
        /// Builds one straight prism in local space along Z, centred on the origin with length
        /// equal to the distance from p0 to p1. Example: p0 and p1 4 apart give a start ring at z =
        /// -2 and an end ring at z = +2.
        /// </summary>
        private GmAttribute generatePath(ListEx<Vector3> curPoints, Vector3 p0, Vector3 p1, bool from, bool to)
        {
            double distance = p0.DistanceTo(p1);
            var curDir = new Vector3(0, 0, 1);
            var curOftZ = curDir.Clone().MulScalar((0 - distance) / 2);
            var points = new ListEx<Vector3>();
            var exPoints = new ListEx<Vector3>();
            //起始形状
            curPoints.ForEach(c => { points.Add(c.Clone().Add(curOftZ)); });
            //目标形状
            curOftZ = curDir.Clone().MulScalar((distance));
            // The end ring is the start ring moved by the full distance, so index i in both lists
            // is the same outline vertex.
            points.ForEach(c => { exPoints.Add(c.Clone().Add(curOftZ)); });

            var attribute = new GmAttribute();
            for (int i = 0; i < points.Length; i++)
            {
                var p = points[i];
                var next = (i + 1) >= points.Length ? points[0] : points[i + 1];
                var p1a = exPoints[i];
                var next2 = (i + 1) >= exPoints.Length ? exPoints[0] : exPoints[i + 1];
                // Quad p, p1a, next2, next is split into two triangles; the last vertex wraps to
                // index 0 to close the tube.
                attribute.addIndics(new[] { 0, 1, 2, 0, 2, 3 });
                attribute.addPoints(new[] { p, p1a, next2, next });
                attribute.addLinePoints(new[] { p, p1a, next2, next });
            }
            // Marks the side faces as one smooth-shaded group, separate from the flat caps added
            // below.
            attribute.addSmoothScope();

            //如果需要添加起始面
            if (from)
            {
                // Triangle fan from the ring centre; the end cap uses the order 0,2,1 so the two
                // caps wind opposite ways and face away from each other.
                var pos = new Vector3(0, 0, (0 - distance) / 2);
                for (int i = 0; i < points.Count; i++)
                {
                    var cur = points[i];
                    var nextp = (i != points.Count - 1) ? points[i + 1] : points[0];
                    attribute.addIndics(new[] { 0, 1, 2 });
                    attribute.addPoints(new[] { pos, cur, nextp });
                }
                attribute.addPlaneScope();
            }

            //如果需要添加终止面
            if (to)
            {
                var pos = new Vector3(0, 0, (distance) / 2);
                for (int i = 0; i < exPoints.Count; i++)
                {
                    var cur = exPoints[i];
                    var nextp = (i != exPoints.Count - 1) ? exPoints[i + 1] : exPoints[0];
                    attribute.addIndics(new[] { 0, 2, 1 });
                    attribute.addPoints(new[] { pos, cur, nextp });
                }
                attribute.addPlaneScope();
            }

            var targetCenter = p0.Clone().Add(p1).MulScalar(0.5);
            var orgDir = p1.Clone().Sub(p0).Normalize();
            // The local prism is placed by a matrix built from the unit direction p0 to p1 and the
            // midpoint.
            var mat = gm.util.getMatrix(orgDir, targetCenter);
            attribute.applyMatrix(mat);
            return attribute;
        }

        public override GmAttribute generate(GmSetting setting = null)
        {
            var curPoints = outline.toPoints();
            // Reversing the outline flips the winding of every side and cap triangle built from
            // it.
            if (sideTurned) { curPoints.Reverse(); }

            //临时解决方案
            var up = new Vector3(0, -1, 0);
            // Bridge clearance is the outline's diameter for a circle, otherwise 0, which
            // collapses every offset below onto the segment end points.
            var r = 0d;
            if (outline is GmCircle)
            {
                r = (outline as GmCircle).radius * 2;
            }

            var segments = new ListEx<ListEx<Vector3>>();
            var bends = new ListEx<ListEx<Vector3>>();
            for (int i = 0; i < path.Count; i++)
            {
                var acc = path[i];
                var p1 = acc[0];
                var p2 = acc[1];
                var dir1 = p2.Clone().Sub(p1).Normalize();
                // The last segment has no successor and is emitted unchanged.
                if (i == path.Count - 1)
                {
                    segments.Add(new ListEx<Vector3> { p1, p2 });
                    continue;
                }
                var acc2 = path[i + 1];
                var p3 = acc2[0];
                var p4 = acc2[1];
                // dir2 points from the next segment's end back to its start, so both directions
                // face into the gap between p2 and p3.
                var dir2 = p3.Clone().Sub(p4).Normalize();
                var distance = p2.DistanceTo(p3);
                var center = p2.Clone().Add(p3).MulScalar(0.5);
                var p2a = center.Clone().Add(dir1.Clone().Negate().MulScalar(distance / 2));
                var dira = p2a.Clone().Sub(p1).Normalize();
                var p3a = center.Clone().Add(dir2.Clone().Negate().MulScalar(distance / 2));
                var dir2a = p3a.Clone().Sub(p4).Normalize();

                // A bridge is kept only if p2a lies ahead of p1 along dir1 and p3a lies ahead of
                // p4 along dir2; otherwise the next entry becomes p1 to p4, absorbing the current
                // segment, which is not emitted on its own.
                if (!GeoUtil.Vec3EQ(dir1, dira, 1e-08) || !GeoUtil.Vec3EQ(dir2, dir2a, 1e-08))
                {
                    //既然相交的点没有被设置，则需要将下一点设置为当前点
                    acc2[0] = p1;
                    acc2[1] = p4;
                    continue;
                }

                //既然相交的点被设置,那么下一点设置成上次的最后点，否则会导致会断掉
                p2 = p2a;
                // Writing p3a back into the next entry makes that segment start where the bridge
                // ends.
                p3 = acc2[0] = p3a;

                segments.Add(new ListEx<Vector3> { p1, p2 });
                //生成拐角表面
                var origin1 = p2.Clone().Add(dir1.Clone().MulScalar(r));
                var offsetUp = up.Clone().MulScalar(r);
                var extOrigin1 = origin1.Add(offsetUp);
                var extOrigin2 = extOrigin1.Clone().Add(offsetUp);
                segments.Add(new ListEx<Vector3> { extOrigin1, extOrigin2 });

                var origin2 = p3.Clone().Add(dir2.Clone().MulScalar(r));
                var extOrigin3 = origin2.Add(offsetUp);
                var extOrigin4 = extOrigin3.Clone().Add(offsetUp);
                segments.Add(new ListEx<Vector3> { extOrigin3, extOrigin4 });

                var midup = extOrigin4.Clone().Sub(extOrigin2).Normalize();
                var or1 = extOrigin2.Clone().Add(offsetUp);
                origin2 = extOrigin4.Clone().Add(offsetUp);
                var or3 = or1.Clone().Add(midup.Clone().MulScalar(r));
                var or4 = origin2.Clone().Add(midup.Clone().Negate().MulScalar(r));

                segments.Add(new ListEx<Vector3> { or3, or4 });

                //三角补缺口
                //直线三角面片
                bends.Add(new ListEx<Vector3> { p2, dir1, extOrigin1, up.Clone().Negate() });
                //圆弧三角面片
                bends.Add(new ListEx<Vector3> { extOrigin2, up, or3, midup.Clone().Negate() });
                // Each bend holds a start point, the heading there, an end point and the heading
                // there.
                bends.Add(new ListEx<Vector3> { or4, midup, extOrigin4, up });
                bends.Add(new ListEx<Vector3> { extOrigin3, up.Clone().Negate(), p3, dir2 });
            }

            var retPath = new GmAttribute();
            for (int i = 0; i < segments.Count; i++)
            {
                var points = segments[i];
                var p1 = points[0];
                var p2 = points[1];
                GmAttribute attribute = null;
                // A single segment gets both the start and end caps; with several segments the
                // first gets the start cap and the last gets the end cap.
                if (i == segments.Count - 1 && i == 0)
                {
                    attribute = generatePath(curPoints, p1, p2, fromFace, toFace);
                }
                else if ((i == segments.Count - 1 && i != 0) || i == 0)
                {
                    attribute = generatePath(curPoints, p1, p2, i == 0 && fromFace, i != 0 && toFace);
                }
                else
                {
                    attribute = generatePath(curPoints, p1, p2, false, false);
                }
                retPath.merge(attribute);
            }

            for (int i = 0; i < bends.Count; i++)
            {
                var points = bends[i];
                var p1 = points[0];
                var dir1 = points[1];
                var p2 = points[2];
                var dir2 = points[3];

                // The sweep is π minus the angle between the headings, and r1 is the radius whose
                // arc of that sweep has the two points as chord. Example: p2 and extOrigin1 are
                // r√2 apart with headings at 90°, so angle = π/2 and r1 = r√2/2/sin(π/4) = r.
                var distance = p1.DistanceTo(p2);
                double angle = Math.PI - dir1.AngleTo(dir2);
                // A NaN angle skips the bend, so no revolve is made for it.
                if (double.IsNaN(angle)) { continue; }
                var r1 = distance / 2 / Math.Sin(angle / 2);

                // Revolves the outline, offset r1 along X, about Y from 0 to angle; getMatrix then
                // moves it to p1 with Z along dir1.
                var revolve = new GmRevolve(gm, outline, new Vector3(r1, 0, 0), GmAxis.Y, 0, angle);
                revolve.close(true, true);
                var att = revolve.generateGeo(curPoints);
                var mat = getMatrix(dir1, dir2, p1);
                att.applyMatrix(mat);
                retPath.merge(att);
            }
            return retPath;
        }

        /// <summary>
        /// from caps the first segment and to caps the last, or both go on a single segment;
        /// returns this for chaining.
        /// </summary>
        public GmTurnOver close(bool from, bool to)
        {
            this.fromFace = from;
            this.toFace = to;
            return this;
        }
    }
}
