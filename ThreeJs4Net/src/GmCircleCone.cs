/*
 * Builds a frustum between two circular rings centered on the local Z axis: a bottom ring of
 * bottomRadius at Z = -length/2 and a top ring of topRadius at Z = +length/2. The constructors
 * register the shape in gm.geometry.faces. generate samples both rings with the shared division
 * setting, stitches the sides through genSection and adds fan caps for the ends chosen by close.
 * It then moves the whole result by a matrix from dir and center when both are set. sideTurned
 * flips every winding it builds.
 */
using AlbeDor.MathLib;
using System;

namespace ThreeJs4Net
{
    public class GmCircleCone : GmFace
    {
        public bool fromFace = false;
        public bool toFace = false;
        public GmCircle circle;
        public Vector3 dir;
        public double angle;
        public double length;
        /// <summary>
        /// Set only by the radius constructors; generate reads them when circle is null.
        /// </summary>
        public double bottomRadius;
        public double topRadius;
        /// <summary>
        /// Set only by the constructor that takes it; together with dir, it positions the finished
        /// shape at the end of generate.
        /// </summary>
        public Vector3 center;

        /// <summary>
        /// 矩形构造特殊构造函数，用于继承
        /// </summary>
        /// <param name="gm"></param>
        /// <param name="id"></param>
        public GmCircleCone(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
            this.gm.geometry.faces.Add(this);
        }
        public GmCircleCone(GeometryMaker gm, string id, GmCircle circle, Vector3 dir, double angle, double length = 0)
        {
            this.gm = gm;
            this.id = id;
            this.circle = circle;
            this.dir = dir;
            this.length = length;
            this.gm.geometry.faces.Add(this);
        }

        public GmCircleCone(GeometryMaker gm, string id, GmCircle circle, double dirX, double dirY, double dirZ, double angle, double length = 0)
        {
            this.gm = gm;
            this.id = id;
            this.circle = circle;
            this.dir = new Vector3(dirX, dirY, dirZ);
            this.length = length;
            this.gm.geometry.faces.Add(this);
        }
        public GmCircleCone(GeometryMaker gm, string id, Vector3 center, Vector3 dir, double bottomRadius, double topRadius, double length = 0)
        {
            this.gm = gm;
            this.id = id;
            this.bottomRadius = bottomRadius;
            this.topRadius = topRadius;
            this.length = length;
            this.center = center;
            this.dir = dir;
            this.gm.geometry.faces.Add(this);
        }
        /// <summary>
        /// Stores no center or dir, so generate leaves the shape in its local frame, centered on
        /// the origin along Z.
        /// </summary>
        public GmCircleCone(GeometryMaker gm, string id, double bottomRadius, double topRadius, double length = 0)
        {
            this.gm = gm;
            this.id = id;
            this.bottomRadius = bottomRadius;
            this.topRadius = topRadius;
            this.length = length;
            this.gm.geometry.faces.Add(this);
        }

        public override GmAttribute generate(GmSetting setting = null)
        {
            GmAttribute attribute = new GmAttribute();
            int divCount = 0;
            if (circle == null)
            {

                // Sampling is based on bottomRadius alone, so both rings get the same number of
                // points at the same angles; divCount is a local counter for this call.
                ListEx<double> angles = this.gm.setting.getDivAngles(0, Math.PI * 2, bottomRadius, ref divCount);
                ListEx<Vector3> parr0 = new ListEx<Vector3>();
                ListEx<Vector3> parr1 = new ListEx<Vector3>();
                // Equal indices in parr0 and parr1 share one angle, which genSection relies on.
                // With length 10, bottomRadius 5 and topRadius 0, the bottom points lie on a
                // radius-5 circle at Z = -5 and every top point is (0,0,5), giving a cone.
                for (int i = 0; i < angles.Count; i++)
                {
                    var a = angles[i];
                    var x1 = bottomRadius * Math.Cos(a);
                    var y1 = bottomRadius * Math.Sin(a);

                    var point1 = new Vector3(x1, y1, -length / 2);

                    parr0.Add(point1);
                    var x12 = topRadius * Math.Cos(a);
                    var y12 = topRadius * Math.Sin(a);

                    var point12 = new Vector3(x12, y12, length / 2);
                    parr1.Add(point12);
                }
                // Each ring's center is appended as its last element. genSection stops before it,
                // and the caps use it as the hub of their triangle fans.
                var center0 = new Vector3(0, 0, -length / 2);
                var center1 = new Vector3(0, 0, length / 2);
                parr0.Add(center0);
                parr1.Add(center1);


                // Both rings, centers included, are transformed before any triangles are made.
                applyTransform(parr0);
                applyTransform(parr1);

                attribute = genSection(parr0, parr1);
                attribute.addSmoothScope();

                if (fromFace || toFace)
                {
                    if (fromFace)
                    {
                        // Each bottom cap triangle joins the hub a0 with two neighbouring ring
                        // points. The last ring point, at index Count - 2, pairs with index 0 to
                        // close the fan, and only ring edges are added as lines.
                        var a0 = parr0[parr0.Count - 1];
                        for (int i1 = 0; i1 < parr0.Count - 1; i1++)
                        {
                            var a1 = parr0[i1];
                            var a2 = i1 != parr0.Count - 2 ? parr0[i1 + 1] : parr0[0];
                            if (!sideTurned)
                            {
                                attribute.addIndics(2, 1, 0);
                            }
                            else
                            {
                                attribute.addIndics(0, 1, 2);
                            }
                            attribute.addPoints(a0, a1, a2);
                            attribute.addLinePoints(a1, a2);
                        }
                        attribute.addPlaneScope();
                    }
                    if (toFace)
                    {
                        // The top cap uses the winding opposite to the bottom cap, so the two ends
                        // face opposite ways; sideTurned swaps both.
                        var b0 = parr1[parr1.Count - 1];
                        for (int i1 = 0; i1 < parr1.Count - 1; i1++)
                        {
                            var b1 = parr1[i1];
                            var b2 = i1 != parr1.Count - 2 ? parr1[i1 + 1] : parr1[0];
                            if (!sideTurned)
                            {
                                attribute.addIndics(0, 1, 2);
                            }
                            else
                            {
                                attribute.addIndics(2, 1, 0);
                            }
                            attribute.addPoints(b0, b1, b2);
                            attribute.addLinePoints(b1, b2);
                        }
                        attribute.addPlaneScope();
                    }
                }


                // Applied to the finished attribute after applyTransform has already acted on the
                // rings, so both take effect. Among the constructors, only the one taking center
                // and dir sets both.
                if (center != null && dir != null)
                {
                    var matrix = this.gm.util.getMatrix(dir, center);
                    attribute.applyMatrix(matrix);
                }

            }
            return attribute;
        }


        /// <summary>
        /// Builds the side wall from index-aligned rings. alen is one less than the ring length so
        /// the appended center is skipped, and the last step wraps to index 0. Each step adds four
        /// points a1, a3, a4, a2, which are bottom i, bottom i+1, top i+1 and top i.
        /// </summary>
        private GmAttribute genSection(ListEx<Vector3> parr0, ListEx<Vector3> parr1)
        {
            GmAttribute attribute = new GmAttribute();

            var alen = parr0.Length - 1;
            for (int i = 0; i < alen; i++)
            {
                var a1 = parr0[i];
                var a2 = parr1[i];
                Vector3 a3, a4;
                if (i == alen - 1)
                {
                    a3 = parr0[0];
                    a4 = parr1[0];
                }
                else
                {
                    a3 = parr0[i + 1];
                    a4 = parr1[i + 1];
                }

                // When Equals reports both vertical pairs equal, the strip has no area and is
                // skipped. When only one pair is equal, a single triangle is used; for example, a1
                // equal to a2 gives 0,1,2, the triangle a1, a3, a4.
                if (a1.Equals(a2) && a3.Equals(a4))
                {
                    continue;
                }
                if (a1.Equals(a2))
                {
                    if (sideTurned)
                    {
                        attribute.addIndics(0, 2, 1);
                    }
                    else
                    {
                        attribute.addIndics(0, 1, 2);
                    }
                }
                else if (a3.Equals(a4))
                {
                    if (sideTurned)
                    {
                        attribute.addIndics(0, 3, 1);
                    }
                    else
                    {
                        attribute.addIndics(0, 1, 3);
                    }
                }
                else
                {
                    // A full strip is split along the a1-a4 diagonal; sideTurned swaps the last
                    // two indices of each triangle to flip its facing.
                    if (sideTurned)
                    {
                        attribute.addIndics(0, 2, 1, 0, 3, 2);
                    }
                    else
                    {
                        attribute.addIndics(0, 1, 2, 0, 2, 3);
                    }
                }


                attribute.addPoints(a1, a3, a4, a2);
            }
            return attribute;
        }

        /// <summary>
        /// Sets which end caps generate adds and returns this cone, so the call can be chained
        /// after construction.
        /// </summary>
        public GmCircleCone close(bool from, bool to)
        {
            this.fromFace = from;
            this.toFace = to;
            return this;
        }

    }
}
