/*
 * Describes an axis-aligned box between two corner points and turns it into triangle and edge
 * data. Every constructor records the owning GeometryMaker and id and appends the box to that
 * maker's geometry face list, so creating an instance is enough to register it. generate later
 * builds a top and a bottom rectangle from min and max. It passes both through applyTransform,
 * then emits four side quads plus two caps into a fresh GmAttribute.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GmBox : GmFace
    {
        /// <summary>
        /// Opposite corners of the box; generate takes the bottom level from min.Z, the top level
        /// from max.Z, and the X and Y bounds from both.
        /// </summary>
        public Vector3 min;
        public Vector3 max;
        /// <summary>
        /// Stored by the height constructors only; generate takes the vertical extent from min.Z
        /// and max.Z and does not read this field.
        /// </summary>
        public double height;
        /// <summary>
        /// 矩形构造特殊构造函数，用于继承
        /// </summary>
        /// <param name="gm"></param>
        /// <param name="id"></param>
        public GmBox(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
            this.gm.geometry.faces.Add(this);
        }
        public GmBox(GeometryMaker gm, string id, Vector3 min, Vector3 max, double height)
        {
            this.gm = gm;
            this.id = id;
            this.min = min;
            this.max = max;
            this.height = height;
            this.gm.geometry.faces.Add(this);
        }
        /// <summary>
        /// Convenience form for a box standing on Z = 0: for example minX 0, minY 0, maxX 2, maxY
        /// 1, height 3 gives min (0,0,0) and max (2,1,3).
        /// </summary>
        public GmBox(GeometryMaker gm, string id, double minX, double minY, double maxX, double maxY, double height)
        {
            this.gm = gm;
            this.id = id;
            // The box spans from Z = 0 up to Z = height.
            this.min = new Vector3(minX, minY, 0);
            this.max = new Vector3(maxX, maxY, height);
            this.height = height;
            this.gm.geometry.faces.Add(this);
        }
        /// <summary>
        /// 矩形拉伸体构造函数
        /// </summary>
        /// <param name="gm"></param>
        /// <param name="id"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        public GmBox(GeometryMaker gm, string id, Vector3 min, Vector3 max)
        {
            this.gm = gm;
            this.id = id;
            this.min = min;
            this.max = max;
            this.gm.geometry.faces.Add(this);
        }
        /// <summary>
        /// 
        /// 4------------3
        /// |            |
        /// |            |
        /// |            |
        /// 0------------2
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public override GmAttribute generate(GmSetting setting = null)
        {
            // parr0 collects the top ring at max.Z and parr1 the bottom ring at min.Z. Both use
            // the same corner order (minX,minY), (maxX,minY), (maxX,maxY), (minX,maxY), so equal
            // indices sit directly above each other.
            GmAttribute attribute = new GmAttribute();
            ListEx<Vector3> parr0 = new ListEx<Vector3>();
            ListEx<Vector3> parr1 = new ListEx<Vector3>();

            Vector3 p_max_min = new Vector3(min.X, min.Y, max.Z);
            Vector3 p_max_max_min = new Vector3(max.X, min.Y, max.Z);
            Vector3 p_max_max_max = new Vector3(max.X, max.Y, max.Z);
            Vector3 p_max_min_max = new Vector3(min.X, max.Y, max.Z);

            parr0.Push(p_max_min, p_max_max_min, p_max_max_max, p_max_min_max);

            Vector3 p_min_min = new Vector3(min.X, min.Y, min.Z);
            Vector3 p_min_max_min = new Vector3(max.X, min.Y, min.Z);
            Vector3 p_min_max_max = new Vector3(max.X, max.Y, min.Z);
            Vector3 p_min_min_max = new Vector3(min.X, max.Y, min.Z);

            parr1.Push(p_min_min, p_min_max_min, p_min_max_max, p_min_min_max);


            // Both rings go through the same transform so the side quads stay paired; the caps
            // below reuse the same corner variables that were pushed into these lists.
            applyTransform( parr0);
            applyTransform( parr1);

            // One side quad per ring edge, with the last edge wrapping from index 3 back to 0.
            // With min (0,0,0) and max (2,1,3), i = 1 joins top (2,0,3)-(2,1,3) to bottom
            // (2,1,0)-(2,0,0).
            for (int i = 0; i < parr0.Length; i++)
            {
                var a1 = parr0[i];
                var a2 = i + 1 >= parr0.Length ? parr0[0] : parr0[i + 1];

                var b1 = parr1[i];
                var b2 = i + 1 >= parr1.Length ? parr1[0] : parr1[i + 1];

                // The pattern 2,1,0 / 3,2,0 is the reversed winding of the 0,1,2 / 0,2,3 split
                // used for the top cap. Only the vertical edge a1-b1 is recorded as a line here;
                // the horizontal edges come with the caps.
                attribute.addIndics(2, 1, 0, 3, 2, 0);
                attribute.addPoints(a1, a2, b2, b1);
                attribute.addLinePoints(a1, b1);
            }

            // The top cap uses the forward winding, and its outline adds the four top edges.
            attribute.addIndics(0, 1, 2, 0, 2, 3);
            attribute.addPoints(p_max_min, p_max_max_min, p_max_max_max, p_max_min_max);
            attribute.addLinePoints(p_max_min, p_max_max_min, p_max_max_max, p_max_min_max);


            // The bottom cap reuses the side winding, which is the reverse of the top cap's for
            // the same corner order, so the two caps face opposite ways.
            attribute.addIndics(2, 1, 0, 3, 2, 0);
            attribute.addPoints(p_min_min, p_min_max_min, p_min_max_max, p_min_min_max);
            attribute.addLinePoints(p_min_min, p_min_max_min, p_min_max_max, p_min_min_max);


            return attribute;
        }
    }
}
