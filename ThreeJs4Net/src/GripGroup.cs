/*
 * Hands out LightGrip handles that are drawn as instances of one shared geometry per shape. Each
 * shape's geometry is built on first use from a small 2D outline around the origin. Under this
 * group, each shape has a child Group named after its geometry, holding GripPool instanced meshes.
 * AcquirGrip takes the first free slot from those pools in order and adds a new pool when all of
 * them are full.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>
    /// 路点群组
    /// </summary>
    public class GripGroup : Group
    {
        static object lckObj = new object();
        static BufferGeometry _rect;
        static BufferGeometry triangle;
        static BufferGeometry cross;
        static BufferGeometry Rect {
            get
            {
                lock (lckObj)
                {
                    if (_rect == null)
                    {
                        // A 2×2 square from (−1,−1) to (1,1); the name set on it below is the key
                        // GetGripPoolGrp uses to group pools.
                        Curve2d curve = new Rect2d { Min = new Vector2(-1, -1), Max = new Vector2(1, 1) };
                        var circleGeometry = new ShapeGeometry(new Shape(curve.GetPoints().ToListEx()), 12);
                        circleGeometry.name = "RectGrip";
                        _rect = circleGeometry;
                    }
                    return _rect;
                }
            }
        }

        static BufferGeometry Triangle
        {
            get
            {
                if (triangle == null)
                {
                    int sideLength = 1;
                    ListEx<Vector2> path = new ListEx<Vector2>();
                    path.Add(new Vector2(-sideLength, -sideLength));
                    path.Add(new Vector2(sideLength, -sideLength));
                    path.Add(new Vector2(0, sideLength * 2));
                    // A triangle with its base from (−1,−1) to (1,−1) and its apex at (0,2).
                    var triangleGeometry = new ShapeGeometry(new Shape(path), 12);
                    triangleGeometry.name = "TriangleGrip";
                    triangle = triangleGeometry;
                }
                return triangle;
            }
        } 
        
        static BufferGeometry Cross
        {
            get
            {
                if (cross == null)
                {
                    int width = 1;//总宽度的一半
                    float innnerWidth = 0.5f;//内部的宽度的一半
                    ListEx<Vector2> path = new ListEx<Vector2>();
                    path.Add(new Vector2(-innnerWidth, width)); //0
                    path.Add(new Vector2(-innnerWidth, -width)); //1
                    path.Add(new Vector2(-width, -width));  //2
                    path.Add(new Vector2(-width, -innnerWidth));  //3
                    path.Add(new Vector2(width, -innnerWidth));   //4
                    path.Add(new Vector2(width, -width));   //5
                    path.Add(new Vector2(innnerWidth, -width));    //6
                    path.Add(new Vector2(innnerWidth, width));   //7
                    path.Add(new Vector2(width, width));   //8
                    path.Add(new Vector2(width, innnerWidth));    //9
                    path.Add(new Vector2(-width, innnerWidth));   //10
                    path.Add(new Vector2(-width, width));   //11
                    var circleGeometry = new ShapeGeometry(new Shape(path), 12);
                    circleGeometry.name = "CrossingGrip";
                    cross = circleGeometry;
                }
                return cross;
            }
        }

        /// <summary>
        /// 获取一个LightGrip对象，可供操作形状
        /// </summary>
        /// <param name="shape"></param>
        /// <returns></returns>
        public LightGrip AcquirGrip(GripShape shape)
        {
            var geo = GetGeo(shape);
            var grp = GetGripPoolGrp(geo);
            LightGrip gp = null;
            // Pools are tried in the order they were added; Acquire returns null from a pool whose
            // 2048 slots are all taken.
            foreach (GripPool child in grp.children)
            {
                gp = child.Acquire();
                if (gp != null)
                    break;
            }
            if (gp == null)
            {
                // A new pool shares this shape's geometry with the existing pools.
                var pool = new GripPool(geo);
                gp = pool.Acquire();
                grp.Add(pool);
            }
            return gp;
        }

        /// <summary>
        /// Shapes other than Triangle and Cross fall back to the Rect geometry.
        /// </summary>
        internal BufferGeometry GetGeo(GripShape gripShape)
        {
            //根据形状类型，
            return gripShape switch
            {
                GripShape.Rect => GripGroup.Rect,
                GripShape.Triangle => GripGroup.Triangle,
                GripShape.Cross => GripGroup.Cross,
                _ => GripGroup.Rect,
            };
        }

        internal Group GetGripPoolGrp(BufferGeometry key)
        {
            // The lookup goes by geometry name, so geometries with equal names would share one
            // group of pools.
            var grp = this.GetObjectByName(key.name) as Group;
            if (grp == null)
            {
                grp = new Group() { name = key.name };
                this.Add(grp);
            }
            return grp;
        }
    }
}
