/*
 * Builds renderable face data from one loop. A hole-free GmRect becomes two fixed triangles;
 * anything else is flattened to XY and triangulated with Earcut, holes included. Both paths
 * transform the vertices, emit the outlines as line points and honour sideTurned by flipping the
 * winding.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GmPlane : GmFace
    {
        public GmLoop loop;

        /// <summary>
        /// Unlike the public constructors, this one does not register the face in
        /// gm.geometry.faces.
        /// </summary>
        internal GmPlane(GmLoop loop)
        {
            this.loop = loop;
        }
        
        public GmPlane(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
            this.gm.geometry.faces.Add(this);
        }

        public GmPlane(GeometryMaker gm, string id, GmLoop loop)
        {
            this.gm = gm;
            this.id = id;
            this.loop = loop;
            this.gm.geometry.faces.Add(this);
        }

        /// <summary>
        /// 生成面数据
        /// </summary>
        public override GmAttribute generate(GmSetting setting = null)
        {
            if (loop.holes.Length == 0 && loop.type == "GmRect")
            {
                return genRect(loop as GmRect);
            } else
            {
                return genLoop(loop);
            }
        }

        GmAttribute genRect(GmRect gmRect)
        {
            var attr = new GmAttribute();
            var pts = gmRect.toPoints();
            if (sideTurned)
            {
                pts.Reverse();
            }
            applyTransform(pts);

            // Assumes toPoints yields four corners; triangles 0-1-2 and 0-2-3 split the quad along
            // the 0-2 diagonal.
            attr.addIndics(new int[] { 0, 1, 2, 0, 2, 3 });
            attr.addPoints(pts.ToArray());
            attr.addLinePoints(pts.ToArray());

            return attr;
        }

        GmAttribute genLoop(GmLoop loop)
        {
            var attr = new GmAttribute();
            var datas = new ListEx<double>();
            var linepts = new ListEx<Vector3>();
            ListEx<Vector3> outpts = loop.toPoints();
            GmPolygon polygon = new GmPolygon(outpts);
            // The XY data for triangulation is taken before applyTransform runs on outpts.
            datas.AddRange(polygon.getXYArray());
            //计算旋转和偏移过的值
            applyTransform(outpts);
            linepts.AddRange(outpts);
            attr.addLinePoints(linepts.ToArray());
            ListEx<int> holes = new ListEx<int>();
            // Each hole's start is the index of its first vertex in the flattened list; a 4-point
            // outline followed by two 3-point holes gives starts 4 and 7.
            int holeindex = datas.Length / 2;
            for (int i = 0; i < loop.holes.Length; i++)
            {
                var hole = loop.holes[i];
                holes.Push(holeindex);
                var holepts = hole.toPoints();
                double[] data = new GmPolygon(holepts).getXYArray();
                holeindex += data.Length / 2;
                datas.AddRange(data);
                //处理偏移量
                applyTransform(holepts);
                attr.addLinePoints(holepts.ToArray());
                // linepts grows in the same order as datas, so the indices from Earcut address the
                // vertex array added below.
                linepts.AddRange(holepts);
            }
            var idxs = Earcut.triangulate(datas, holes, 2);
            if (sideTurned)
            {
                // Swapping the first and third index of each triangle reverses its winding, so
                // (0,1,2) becomes (2,1,0).
                for (int i = 0; i < idxs.Length; i += 3)
                {
                    var a = idxs[i];
                    var b = idxs[i + 1];
                    var c = idxs[i + 2];
                    idxs[i] = c;
                    idxs[i + 2] = a;
                }
            }
            attr.index.AddRange(idxs);
            attr.addPoints(linepts.ToArray());
            return attr;
        }
    }
}
