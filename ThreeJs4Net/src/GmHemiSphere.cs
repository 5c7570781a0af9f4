/*
 * Builds a half-sphere surface. A half-circle profile of the given radius is divided by the
 * setting's angle steps, and each profile point becomes a half ring about the X axis. genSection
 * stitches each pair of neighbouring rings into triangles. The result is then turned by a basis
 * built from dir and moved to center. The flat side is filled only after close(true), which makes
 * genSection triangulate the strip joining each ring's last point to its first.
 */
using System;
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    //半球体
    public class GmHemiSphere : GmFace
    {
        /// <summary>
        /// When true, the strips joining each ring's last point back to its first are filled, which
        /// closes the flat side.
        /// </summary>
        public bool toFace;
        private Vector3 center;
        private Vector3 dir;
        private double radius;
        public bool bottomFace;
        /// <summary>
        /// 半球
        /// </summary>
        /// <param name="gm"></param>
        /// <param name="id">实体ID</param>
        public GmHemiSphere(GeometryMaker gm, string id) : base()
        {
            this.gm = gm;
            this.id = id;
            this.gm.geometry.faces.Add(this);
        }
        public GmHemiSphere(GeometryMaker gm, string id, Vector3 center, Vector3 dir, double radius) : base()
        {
            this.gm = gm;
            this.id = id;
            this.center = center;
            this.dir = dir;
            this.radius = radius;
            this.gm.geometry.faces.Add(this);
        }
        public GmHemiSphere(GeometryMaker gm, string id, double cx, double cy, double cz, double dx, double dy, double dz, double radius) : base()
        {
            this.gm = gm;
            this.id = id;
            this.center = new Vector3(cx, cy, cz);
            this.dir = new Vector3(dx, dy, dz);
            this.radius = radius;
            this.gm.geometry.faces.Add(this);
        }
        
        public override GmAttribute generate(GmSetting setting = null)
        {
            GmAttribute attribute = new GmAttribute();
            int count = 0;
            // The angles come from the setting for the span 0 to π at this radius. The same list
            // is used for the profile and for every ring, so there are as many rings as points per
            // ring.
            ListEx<double> args = this.gm.setting.getDivAngles(0, Math.PI, this.radius, ref count);
            ListEx<Vector3> centers = new ListEx<Vector3>();
            foreach (double angle in args)
            {
                // Profile points lie on a half circle about the origin in the XY plane; each one's
                // Y value becomes the radius of a ring around the X axis.
                double px = radius * Math.Cos(angle);
                double y = radius * Math.Sin(angle);
                centers.Add(new Vector3(px, y, 0));
            }
            ListEx<ListEx<Vector3>> points = new ListEx<ListEx<Vector3>>();
            for (int i = 0; i < centers.Count; i++)
            {
                Vector3 d = centers[i];
                // At angle 0 the ring radius is 0, so every point of that ring collapses onto
                // (radius, 0, 0).
                double r = d.Y;
                ListEx<Vector3> bufferItem = new ListEx<Vector3>();
                for (int j = 0; j < args.Count; j++)
                {
                    double angle = args[j];
                    double sinAngle = Math.Sin(angle);
                    double cosAngle = Math.Cos(angle);
                    // The ring angles cover the same 0 to π span, so z = r·sin stays at or above
                    // zero and each ring is a half ring whose first and last points lie near the z
                    // = 0 plane.
                    Vector3 p = new Vector3(d.X, r * cosAngle, r * sinAngle);
                    bufferItem.Add(p);
                }
                this.applyTransform(bufferItem);
                points.Push(new ListEx<Vector3>[] { bufferItem });
            }

            ListEx<Vector3> faces = new ListEx<Vector3>();
            // Each pair of neighbouring rings gives one band, so n rings make n − 1 bands.
            for (int i = 0; i < args.Length - 1; i++)
            {
                ListEx<Vector3> parr0 = points[i];
                ListEx<Vector3> parr1 = points[i + 1];
                GmAttribute gmAttrData = this.genSection(parr0, parr1);
                attribute.merge(gmAttrData);
                faces.Push(new Vector3[] { parr0[0], parr1[0], parr0[parr0.Count - 1], parr1[parr1.Count - 1] });
            }
            attribute.addSmoothScope();
            Vector3 zPole = new Vector3();
            Vector3 xPole = new Vector3();
            // The Y of dir is flipped on a copy, so the stored dir field keeps its value and every
            // call gives the same orientation.
            Vector3 z = new Vector3(dir.X, -dir.Y, dir.Z).Normalize();
            Vector3 angleHeading = new Vector3(0, 0, 1);
            // x is perpendicular to both z and world Z. It is zero when z is parallel to world Z,
            // and the branch below then uses the world X axis instead.
            Vector3 x = z.Clone().Cross(angleHeading).Normalize();
            if (x.Z == 0 && x.X == 0 && x.Y == 0)
            {
                xPole = new Vector3(1.0, 0, 0);
                zPole = z.Clone().Cross(xPole);
            }
            else
            {
                xPole = x.Clone();
                // zPole completes the frame as z × x, so the three basis vectors are at right
                // angles to each other.
                zPole = z.Clone().Cross(xPole);
            }
            Matrix4 affineTransform = new Matrix4();
            // The local Z axis is mapped onto dir, which points the dome's axis along it, and the
            // origin is moved to center.
            affineTransform.MakeBasis(xPole, zPole, z);
            affineTransform.SetPosition(center);
            attribute.applyMatrix(affineTransform);
            return attribute;
        }

        /// <summary>
        /// genSection stitches two neighbouring rings point by point. Each step takes a point, the
        /// next point (wrapping to index 0 after the last) and the matching two points on the other
        /// ring, and adds them as p0, p00, p11, p1. A quad with one collapsed side, as at a
        /// collapsed ring, becomes one triangle without the repeated vertex; a quad with both sides
        /// collapsed adds nothing.
        /// </summary>
        private GmAttribute genSection(ListEx<Vector3> parr0, ListEx<Vector3> parr1)
        {
            GmAttribute attribute = new GmAttribute();
            int len = parr0.Length;

            for (int i = 0; i < len; i++)
            {
                Vector3 p0 = parr0[i];
                Vector3 p1 = parr1[i];
                Vector3 p00, p11;
                if (i == len - 1)
                {
                    p00 = parr0[0];
                    p11 = parr1[0];
                }
                else
                {
                    p00 = parr0[i + 1];
                    p11 = parr1[i + 1];
                }
                // The last step joins the ring's end back to its start. Its two edges are always
                // drawn as outline, but the strip itself is filled only when toFace is set.
                if (i == len - 1)
                {
                    attribute.addLinePoints(new Vector3[] { p0, p1 });
                    attribute.addLinePoints(new Vector3[] { p11, p00 });
                    if (!toFace) break;
                }
                if (!p0.Equals(p1) || !p00.Equals(p11))
                {
                    // The indices follow the order of addPoints below: 0 is p0, 1 is p00, 2 is p11
                    // and 3 is p1. Here vertex 3 duplicates vertex 0 and is dropped.
                    if (p0.Equals(p1))
                    {
                        if (this.sideTurned)
                            attribute.addIndics(new int[] { 0, 2, 1 });
                        else
                            attribute.addIndics(new int[] { 0, 1, 2 });
                    }
                    else if (p00.Equals(p11))
                    {
                        // Here vertex 2 duplicates vertex 1 and is dropped.
                        if (this.sideTurned)
                            attribute.addIndics(new int[] { 0, 3, 1 });
                        else
                            attribute.addIndics(new int[] { 0, 1, 3 });
                    }
                    else
                    {
                        // sideTurned reverses the winding of each triangle.
                        if (this.sideTurned)
                            attribute.addIndics(new int[] { 0, 2, 1, 0, 3, 2 });
                        else
                            attribute.addIndics(new int[] { 0, 1, 2, 0, 2, 3 });
                    }
                    attribute.addPoints(new Vector3[] { p0, p00, p11, p1 });
                }
            }
            return attribute;
        }

        /// <summary>
        /// close returns the same instance so calls can be chained.
        /// </summary>
        public GmHemiSphere close(bool toFace){
            this.toFace = toFace;
            return this;
        }

    }
}
