/*
 * Base class for the generated surfaces. It holds the owner, the id, the runtime class name as
 * type, a side flag and an optional transform. The chainable calls rotate, offset and turnSide
 * build up that side flag and transform. Subclasses override generate to turn their own data into
 * a GmAttribute; the base version returns null.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GmFace
    {
        //基础参数
        public GeometryMaker gm;
        public string id;
        public string baseId;
        /// <summary>
        /// type is set once in the constructor from the runtime class name, for example "GmExtrude"
        /// for an extrude.
        /// </summary>
        public readonly string type;
        public bool needCalArgs;

        public bool sideTurned;//正反面是否取反，默认正面，为true反面。

        public bool hasOffset
        {
            get
            {
                return true;
            }
        }
        public bool hasRotate
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// transform stays null until the first rotate or offset call creates it, and
        /// applyTransform does nothing while it is null.
        /// </summary>
        public GmTransform transform;
        //构造函数
        public GmFace() : base()
        {
            this.type = this.GetType().Name;
        }
        // 几何实体底层方法定义
        // 1、RotateTransform：旋转变换 指定圆心和坡面：支持任意轴旋转
        // 主方法为任意轴旋转。
        public GmFace rotate(Vector3 origin, GmAxis axis, double angle)
        {
            // Each call is added to the same transform object rather than replacing it.
            if (this.transform == null) this.transform = new GmTransform();
            this.transform.rotate(origin, axis, angle);
            return this;
        }
        //指定z增量方向旋转
        public GmFace rotate(double originX, double originY, GmAxis axis, double angle)
        {
            if (this.transform == null) this.transform = new GmTransform();
            // The origin is placed in the z = 0 plane.
            Vector3 origin = new Vector3(originX, originY, 0);
            this.transform.rotate(origin,axis,angle);
            return this;
        }
        // 平移变换
        // 支持正负坐标轴增量
        public GmFace offset(Vector3 v)
        {
            if (this.transform == null) this.transform = new GmTransform();
            this.transform.offset(v);
            return this;
        }
        public GmFace offset(double x, double y, double z)
        {
            if (this.transform == null) this.transform = new GmTransform();
            this.transform.offset(x,y,z);
            return this;
        }
        // 翻转正反面
        public GmFace turnSide()
        {
            // Calling turnSide twice restores the original side.
            this.sideTurned = !this.sideTurned;
            return this;
        }
        // 顶点数据生成接口
        public virtual GmAttribute generate(GmSetting setting = null)
        {
            return null;
        }

        public void applyOffset(ListEx<Vector3> points)
        {
            
        }
        public void applyRotate(ListEx<Vector3> points)
        {
            
        }
        public void applyTransform(ListEx<Vector3> points)
        {
            if (this.transform != null)
            {
                points = transform.applyTransform(points);
            }  
        }

        public virtual GmFace clone()
        {
            return null;
        }
        /// <summary>
        /// genPlane reads index as consecutive triangles of three entries. For a non-hole the
        /// second and third entries are swapped to flip the winding, so (0,1,2) becomes (0,2,1);
        /// holes keep the given order. The points are then stored both as vertices and as an
        /// outline.
        /// </summary>
        protected GmAttribute genPlane(ListEx<int> index,ListEx<Vector3> points,bool isHole)
        {
            GmAttribute attribute = new GmAttribute();
            for (int i = 0; i < index.Length; i += 3)
            {
                if (isHole)
                {
                    attribute.index.Push(new int[] { index[i], index[i + 1], index[i + 2] });
                }

                else
                {
                    attribute.index.Push(new int[] { index[i], index[i + 2], index[i + 1] });
                }

            }
            attribute.addPoints(points.ToArray());
            attribute.addLinePoints(points.ToArray());
            return attribute;
        }
    }
}
