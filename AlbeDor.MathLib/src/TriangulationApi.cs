/*
 * Builds triangulations of 2D point sets by growing triangles outward from a seed edge. At each
 * open edge it picks the candidate point on the unexplored side that sees the edge under the
 * widest angle, which is the smallest cosine. TriangulationApi is the entry point: Process and
 * Test2 run TriangulationDelaunayTIN2, and Test1 runs TriangulationDelaunayTIN. The first
 * triangulator keeps value-copied edges with a count flag on each and is driven only by its random
 * test; its Process returns an empty list. The second identifies points by input index, keeps a
 * stack of open edges, and returns each triangle as three input indices.
 */
using MathNet.Numerics;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Policy;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// Every call builds a fresh triangulator, so no points or results are kept between calls.
    /// </summary>
    public class TriangulationApi
    {
        public static bool drawone = false;
        /// <summary>
        /// Triangulates 1000 random points in the 10 by 10 square with the first algorithm and
        /// returns its edges as 2D segments; results differ per call because the random generator
        /// is created without a seed.
        /// </summary>
        public List<Curve2d> Test1()
        {
            var instance = new TriangulationDelaunayTIN();
            return instance.test();
        }
        /// <summary>
        /// Runs the same kind of random test through the second algorithm.
        /// </summary>
        public List<Curve2d> Test2()
        {
            var instance = new TriangulationDelaunayTIN2();
            return instance.test();
        }
        /// <summary>
        /// Returns triangles as triples of positions in ipoints, so a caller can index straight
        /// back into its own list; an empty input throws when the first point is read.
        /// </summary>
        public List<List<int>> Process(List<Vector3> ipoints) {
            var instance = new TriangulationDelaunayTIN2();
            return instance.Process(ipoints);
        }
    }
    
    /// <summary>
    /// Shared contract: points go in and triangles come out as lists of three input indices.
    /// </summary>
    abstract class TriangulationInterface
    {
        public abstract List<List<int>> Process(List<Vector3> ipoints);
    };
    

    /// <summary>
    /// The fields ptlist, allline and baseline are filled by test and shared by its helper steps,
    /// so the helpers must run in the order test calls them.
    /// </summary>
    class TriangulationDelaunayTIN : TriangulationInterface
    {


        /// <summary>
        /// Returns an empty list for any input; this triangulation is reachable only through test.
        /// </summary>
        public override List<List<int>> Process(List<Vector3> ipoints)
        {
            return new List<List<int>>();
        }


        /// <summary>
        /// Candidate points; findcloestpt removes the seed pair from this list before triangle
        /// growth begins.
        /// </summary>
        List<Point> ptlist = new List<Point>();
        /// <summary>
        /// Every edge found so far; flag 1 means one adjacent triangle is known, and 2 means two,
        /// which closes the edge.
        /// </summary>
        List<Line> allline = new List<Line>();
        /// <summary>
        /// Queue of edges still to expand, consumed from the front by creatTin; it starts with the
        /// same Line objects as allline, so flag changes made through one list show in the other.
        /// </summary>
        List<Line> baseline = new List<Line>();

        /// <summary>
        /// Point equality here is an exact comparison of all three coordinates.
        /// </summary>
        class Point
        {
            public double x;
            public double y;
            public double z;
            public Point() { }
            public Point(double _x, double _y, double _z = 0)
            {
                this.x = _x;
                this.y = _y;
                this.z = _z;
            }
            public Point(Point other)
            {
                this.x = other.x;
                this.y = other.y;
                this.z = other.z;
            }
            /// <summary>
            /// Planar distance that ignores z. Example: (0,0) to (3,4) gives 5.
            /// </summary>
            public double cal_distence(Point other)
            {
                return Math.Pow(Math.Pow(x - other.x, 2) + Math.Pow(y - other.y, 2), 0.5);
            }



            /// <summary>
            /// 判断两点是否相等
            /// </summary>
            /// <param name="my"></param>
            /// <param name="p"></param>
            /// <returns></returns>
            public static bool EqualPoint(Point my, Point p)
            {
                return my.EqualPoint(p);
            }
            /// <summary>
            /// Exact floating equality, so points that differ only by rounding count as different;
            /// this matters because Line copies its points and edges are matched by value.
            /// </summary>
            public bool EqualPoint(Point p)
            {
                var isEqualx = x == p.x;
                var isEqualy = y == p.y;
                var isEqualz = z == p.z;
                if (isEqualx && isEqualy && isEqualz)
                    return true;
                return false;
            }
        };

        /// <summary>
        /// An edge plus the third vertex of the triangle it was found in, which tells creatTin
        /// which side is already covered.
        /// </summary>
        class Line
        {
            public Point startpt;
            public Point endpt;
            /// <summary>
            /// Opposite vertex of the triangle this edge came from; creatTin searches only on the
            /// other side of the edge.
            /// </summary>
            public Point sametinpt;
            /// <summary>
            /// Set to 1 once one adjacent triangle is known and to 2 once a second is found; the
            /// default constructor leaves it 0.
            /// </summary>
            public int flag;
            public Line()
            {
                startpt = new Point();
                endpt = new Point();
                sametinpt = new Point();
            }

            public Line(Point _p1, Point _p2, Point _p3, int _flag = 0)
            {
                startpt = new Point(_p1);
                endpt = new Point(_p2);
                flag = _flag;
                sametinpt = new Point(_p3);
            }

            /// <summary>
            /// 判断两线段是否相等
            /// </summary>
            /// <param name="my"></param>
            /// <param name="l"></param>
            /// <returns></returns>
            public static bool EqualLine(Line my, Line l)
            {
                return my.EqualLine(l);
            }
            /// <summary>
            /// Matches regardless of direction, so A–B equals B–A.
            /// </summary>
            public bool EqualLine(Line l)
            {
                var iseqequal1 = startpt.EqualPoint(l.startpt) && endpt.EqualPoint(l.endpt);
                var iseqequal2 = startpt.EqualPoint(l.endpt) && endpt.EqualPoint(l.startpt);
                if (iseqequal1 || iseqequal2)
                    return true;
                return false;
            }

        };

        /// <summary>
        /// Difference vector from startpt to endpt, with its 3D length cached at construction; the
        /// fields are not recomputed if the points change later.
        /// </summary>
        class MyVector
        {
            public Point startpt;
            public Point endpt;
            public double xx;
            public double yy;
            public double zz;
            public double length;
            public MyVector()
            {
                startpt = new Point();
                endpt = new Point();
            }
            public MyVector(Point _sp, Point _ep)
            {
                startpt = new Point(_sp);
                endpt = new Point(_ep);
                xx = _ep.x - _sp.x;
                yy = _ep.y - _sp.y;
                zz = _ep.z - _sp.z;
                length = Math.Pow(Math.Pow(xx, 2) + Math.Pow(yy, 2) + Math.Pow(zz, 2), 0.5);
            }

            /// <summary>
            /// Z-component of the planar cross product; its sign tells which side of this vector v1
            /// turns to. Example: (1,0) against (0,1) gives 1, and against (0,-1) gives -1.
            /// </summary>
            public double cal_vector(MyVector v1)
            {
                return xx * v1.yy - yy * v1.xx;
            }
            public static double cal_vector(MyVector my, MyVector v1)
            {
                return my.xx * v1.yy - my.yy * v1.xx;
            }
            /// <summary>
            /// 3D dot product; divided by both lengths it gives the cosine of the angle between the
            /// vectors.
            /// </summary>
            public double cal_number(MyVector v1)
            {
                return xx * v1.xx + yy * v1.yy + zz * v1.zz;
            }
        };

        /// <summary>
        /// Result of lineusedcount: count is 0, 1 or 2, and index is the match position in the
        /// searched list or -1.
        /// </summary>
        class LineInfo
        {
            public int count;
            public int index;
            public LineInfo() { }
        };
        /// <summary>
        /// 生成随机数
        /// </summary>
        /// <param name="count"></param>
        /// <param name="rst"></param>
        private void generaterand(int count, List<Point> rst)
        {

            // Clears rst first, so the list ends with exactly count points with x and y in [0, 10)
            // and z 0.
            rst.Clear();
            Random r = new Random();
            for (int i = 0; i < count; i++)
            {
                rst.Add(new Point(r.NextDouble() * 10, r.NextDouble() * 10, 0));
            }
        }

        /// <summary>
        /// 找到距离最近的两个点
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        private Point[] findcloestpt(List<Point> v)
        {
            // Brute-force search over every pair, which needs at least two points; the strict
            // comparison keeps the earliest pair on ties.
            Point[] rs = new Point[2];
            Point _x = v[0];
            Point _y = v[1];
            var distence = _x.cal_distence(_y);
            for (int i = 0; i < v.Count() - 1; i++)
            {
                for (int j = i + 1; j < v.Count(); j++)
                {
                    var d = v[i].cal_distence(v[j]);
                    if (distence > d)
                    {
                        _x = v[i];
                        _y = v[j];
                        distence = d;

                    }
                }
            }
            rs[0] = _x;
            rs[1] = _y;
            // Removes the pair from v by reference, so the caller's list no longer offers them as
            // candidates.
            v.Remove(_x);
            v.Remove(_y);
            return rs;
        }
        /// <summary>
        /// 生成第一条连接线
        /// </summary>
        /// <param name="p1">起点</param>
        /// <param name="p2">终点</param>
        /// <param name="v">点列表</param>
        private void findfirsttin(Point p1, Point p2, List<Point> v)
        {
            // Seeds with the point that sees p1–p2 under the largest angle. Vectors run from p1
            // and p2 to the candidate, so dot over length product is the cosine at the candidate;
            // e.g. p1 (0,0), p2 (2,0), candidate (1,1): (1,1)·(−1,1)=0, a right angle.
            int mincordindex = 0;

            MyVector v1 = new MyVector(p1, v[0]);
            MyVector v2 = new MyVector(p2, v[0]);
            var mincord = v1.cal_number(v2) / (v1.length * v2.length);
            for (int i = 1; i < v.Count(); i++)
            {
                v1 = new MyVector(p1, v[i]);
                v2 = new MyVector(p2, v[i]);
                var cord = v1.cal_number(v2) / (v1.length * v2.length);
                if (cord < mincord)
                {
                    mincord = cord;
                    mincordindex = i;
                }
            }
            // Reads ptlist by an index found in v; the two agree because test passes ptlist itself
            // as v.
            Line l1 = new Line(p1, p2, ptlist[mincordindex], 1);
            Line l2 = new Line(p1, ptlist[mincordindex], p2, 1);
            Line l3 = new Line(p2, ptlist[mincordindex], p1, 1);
            // Replaces both lists with the three seed edges, each tagged with its opposite vertex
            // and flag 1; the two lists share these objects.
            allline = new List<Line> { l1, l2, l3 };
            baseline = new List<Line> { l1, l2, l3 };
        }

        /// <summary>
        /// 计算该线段现在连接了几个三角形,如果是两个则返回flag=2，如果1个则返回索引，0则flag赋-1
        /// </summary>
        /// <param name="line"></param>
        /// <param name="v"></param>
        /// <returns>flag=0,连接数量；flag=1索引 </returns>
        private LineInfo lineusedcount(Line line, List<Line> v)
        {
            // Returns the first match only, so further equal entries in v are never reported.
            LineInfo info = new LineInfo();
            for (int i = 0; i < v.Count(); i++)
            {
                if (line.EqualLine(v[i]))
                {
                    if (v[i].flag == 2)
                    {
                        info.count = 2;
                        info.index = i;
                        return info;
                    }
                    info.count = 1;
                    info.index = i;
                    return info;
                }
            }
            info.count = 0;
            info.index = -1;
            return info;
        }

        /// <summary>
        /// Expands edges in queue order until none remain. Closed edges and edges with no point
        /// beyond them are dropped. Otherwise the widest-angle point beyond the edge forms a
        /// triangle, its two new edges are recorded and queued, and the expanded edge is closed.
        /// </summary>
        private void creatTin(List<Line> va, List<Line> vb, List<Point> vp)
        {
            while (vb.Count() != 0)
            {
                Line p = vb[0];
                // An edge with two triangles cannot take another, so it is dropped without a
                // search.
                if (lineusedcount(p, va).count == 2)
                {
                    vb.RemoveAt(0);
                    continue;
                }
                List<Point> pointlist = new List<Point>();
                // Sign of the cross product of the edge with its known opposite vertex; candidates
                // must give the opposite sign, so only points strictly on the other side qualify,
                // and collinear points, giving 0, are excluded.
                var v = MyVector.cal_vector(new MyVector(p.startpt, p.endpt), new MyVector(p.startpt, p.sametinpt));
                for (int i = 0; i < vp.Count(); i++)
                {
                    var v1 = MyVector.cal_vector(new MyVector(p.startpt, p.endpt), new MyVector(p.startpt, vp[i]));
                    if (v * v1 < 0)
                    {
                        pointlist.Add(vp[i]);
                    }
                }
                // No point lies beyond the edge, so it is on the hull of the set and keeps flag 1.
                if (pointlist.Count() == 0)
                {
                    vb.RemoveAt(0);
                    continue;
                }
                // Applies the same smallest-cosine rule as findfirsttin to the candidates beyond
                // the edge.
                int minindex = 0;
                MyVector v3 = new MyVector(p.startpt, pointlist[0]);
                MyVector v4 = new MyVector(p.endpt, pointlist[0]);
                var cord1 = v3.cal_number(v4) / (v3.length * v4.length);
                for (int i = 1; i < pointlist.Count(); i++)
                {
                    v3 = new MyVector(p.startpt, pointlist[i]);
                    v4 = new MyVector(p.endpt, pointlist[i]);
                    var cord2 = v3.cal_number(v4) / (v3.length * v4.length);
                    if (cord2 < cord1)
                    {
                        cord1 = cord2;
                        minindex = i;
                    }
                }
                // Each new edge carries the other endpoint of p as its opposite vertex, so its own
                // later search looks away from this triangle.
                Line l1 = new Line(p.startpt, pointlist[minindex], p.endpt, 1);
                Line l3 = new Line(p.endpt, pointlist[minindex], p.startpt, 1);

                LineInfo l1info;
                LineInfo l3info;

                l1info = lineusedcount(l1, va);
                // A new edge is stored and queued; for an edge already present, its stored copy is
                // closed, and the queued copy is then dropped at the top of the loop.
                if (l1info.count == 0)
                {
                    va.Add(l1);
                    vb.Add(l1);
                }
                else
                {
                    vb.Add(l1);
                    va[l1info.index].flag = 2;
                }

                l3info = lineusedcount(l3, va);
                if (l3info.count == 0)
                {
                    va.Add(l3);
                    vb.Add(l3);
                }
                else
                {
                    vb.Add(l3);
                    va[l3info.index].flag = 2;
                }
                // Closes p's stored copy; every queued edge has an equal entry in va, so the index
                // found here is a real position.
                va[lineusedcount(p, va).index].flag = 2;
                vb.RemoveAt(0);
            }


        }
        /// <summary>
        /// Runs the first algorithm end to end on fresh random points; each helper reads fields the
        /// previous one set.
        /// </summary>
        public List<Curve2d> test()
        {

            generaterand(1000, ptlist);

            var temp = findcloestpt(ptlist);
            findfirsttin(temp[0], temp[1], ptlist);
            creatTin(allline, baseline, ptlist);


            // Emits only x and y of each edge; the flag and opposite vertex are not part of the
            // output.
            List<Curve2d> plines = new List<Curve2d>();
            foreach (var a in allline)
            {
                plines.Add(new Line2d(new Vector2(a.startpt.x, a.startpt.y), new Vector2(a.endpt.x, a.endpt.y)));
            }

            return plines;
        }
    }
    /// <summary>
    /// Points are matched by uniqueIndex rather than coordinates, edges share point references, and
    /// open edges sit on a stack, so growth is depth-first.
    /// </summary>
    class TriangulationDelaunayTIN2 : TriangulationInterface
    {
           
        /// <summary>
        /// uniqueIndex is the identity used throughout this class; two points with equal
        /// coordinates but different indices are treated as distinct.
        /// </summary>
        private class Point
        {
            public Point(double _x, double _y, double _h, int _index) {
                this.x = _x; this.y = _y; this.h = _h; uniqueIndex = _index;
            }
            public Point(Point p)
            {
                this.x = p.x;
                this.y = p.y;
                this.h = p.h;
                this.uniqueIndex = p.uniqueIndex;
            }
            public double x, y, h;
            public int uniqueIndex;
            public double CalDistans(double x0, double y0) {
                return CalDistans(x, y, x0, y0);
            }

            /// <summary>
            /// 计算两个点的间距
            /// </summary>
            /// <param name="x"></param>
            /// <param name="y"></param>
            /// <param name="x0"></param>
            /// <param name="y0"></param>
            /// <returns></returns>
            public static double CalDistans(double x,double y,double x0,double y0) {
                return Math.Sqrt(Math.Pow(x0 - x, 2) + Math.Pow(y0 - y, 2));
            }


            
        }

        /// <summary>
        /// Directed edge: orientation matters to JudgeRight, but equality ignores it.
        /// </summary>
        private class Line {

            public Line(Point a, Point b)
            {
                BeginPoint = a;
                EndPoint = b;
            }
            public Point BeginPoint, EndPoint;

            /// <summary>
            /// 判断是否重复
            /// </summary>
            /// <param name="other"></param>
            /// <returns></returns>
            public bool EqualLine(Line other)
            {
                //判断两条线是否重复
                if(BeginPoint.uniqueIndex == other.BeginPoint.uniqueIndex && EndPoint.uniqueIndex == other.EndPoint.uniqueIndex ||
                    BeginPoint.uniqueIndex == other.EndPoint.uniqueIndex && EndPoint.uniqueIndex == other.BeginPoint.uniqueIndex)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Stores base edge b→e, edges b→s and s→e, and the corners in the same order; Process
        /// reports p1, p2, p3 as the triangle.
        /// </summary>
        private class Triangle {
            public Triangle(Point b, Point e, Point s) {
                BaseLine = new Line(b, e); Edge1 = new Line(b, s); Edge2 = new Line(s, e);
                p1 = b; p2 = e; p3 = s;
            }
            public Line BaseLine, Edge1, Edge2;
            public Point p1, p2, p3;

            /// <summary>
            /// 判断两个三角形是否一致
            /// </summary>
            /// <param name="other"></param>
            /// <returns></returns>
            public bool EqualTriangle(Triangle other) {
                // Tries all six pairings of the three edges, so triangles on the same three point
                // indices are equal whatever their base or corner order.
                bool equal = false;
                if (BaseLine.EqualLine(other.BaseLine) && Edge1.EqualLine(other.Edge1) && Edge2.EqualLine(other.Edge2))
                {
                    equal = true;
                }
                else if(BaseLine.EqualLine(other.BaseLine) && Edge1.EqualLine(other.Edge2) && Edge2.EqualLine(other.Edge1)){
                    equal = true;
                }
                else if (BaseLine.EqualLine(other.Edge1) && Edge1.EqualLine(other.Edge2) && Edge2.EqualLine(other.BaseLine)) {
                    equal = true;
                }
                else if (BaseLine.EqualLine(other.Edge1) && Edge1.EqualLine(other.BaseLine) && Edge2.EqualLine(other.Edge2))
                {
                    equal = true;
                }
                else if (BaseLine.EqualLine(other.Edge2) && Edge1.EqualLine(other.Edge1) && Edge2.EqualLine(other.BaseLine))
                {
                    equal = true;
                }
                else if (BaseLine.EqualLine(other.Edge2) && Edge1.EqualLine(other.BaseLine) && Edge2.EqualLine(other.Edge1))
                {
                    equal = true;
                }
                else
                {
                    equal = false;
                }
                return equal;
            }
        }

        // 求三角形中一个内角的余弦
        private double SolveTriangleCos(Triangle t) {
            // Law of cosines for the angle at the apex: a is the base length, and b and c are the
            // apex's distances to the base end and start. Example: base (0,0)–(2,0), apex (1,1):
            // a=2, b=c=√2, (2+2−4)/(2·2)=0. An apex at a base end's coordinates gives 0/0, a NaN
            // that never wins in CreateTri.
            double a = t.BaseLine.BeginPoint.CalDistans(t.BaseLine.EndPoint.x, t.BaseLine.EndPoint.y);
            double b = t.Edge1.EndPoint.CalDistans(t.BaseLine.EndPoint.x, t.BaseLine.EndPoint.y);
            double c = t.Edge1.EndPoint.CalDistans(t.BaseLine.BeginPoint.x, t.BaseLine.BeginPoint.y);
            return (c * c + b * b - a * a) / (2 * c * b);
        }

        // 找当前点最邻近的点
        private int NearistPoint(Point p,Point[] pointlist) {
            // Skips p itself by index and keeps the first of equally near points; it returns 0 if
            // no other point exists.
            double minDis = 0;
            double dis = double.MaxValue;
            int rstIndex2 = 0;
            for(int i=0;i< pointlist.Length;i++){
                if (pointlist[i].uniqueIndex != p.uniqueIndex)
                {
                    minDis = p.CalDistans(pointlist[i].x, pointlist[i].y);
                    if (minDis < dis)
                    {
                        dis = minDis;
                        rstIndex2 = i;
                    }
                }
            }
            return rstIndex2;
        }

        // 判断点是否在边的右边
        private bool JudgeRight(Line baseline,Point point) {
            // Normalises the edge direction u and takes the planar cross product of u with the
            // offset from the start point; a negative value means right of begin→end with y up.
            // Example: edge (0,0)→(1,0), point (0.5,−1) gives −1, so right. Points on the line
            // give 0, and a zero-length edge gives NaN; neither counts as right.
            double dis_x = baseline.EndPoint.x - baseline.BeginPoint.x;
            double dis_y = baseline.EndPoint.y - baseline.BeginPoint.y;
            double dis = Math.Sqrt(dis_x * dis_x + dis_y * dis_y);
            double base_xital = dis_x / dis;
            double base_xitap = dis_y / dis;

            double p2b_xita = point.x - baseline.BeginPoint.x;
            double p2b_xitap = point.y - baseline.BeginPoint.y;
            if (-p2b_xita * base_xitap + p2b_xitap * base_xital < 0)
            {
                return true;
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// 判断是否存在重复边,(最后一条边和前面的边)
        /// </summary>
        /// <param name="linelist"></param>
        /// <returns></returns>
        private bool JudgeDup(Line[] linelist) {
            // Only the last element is tested against the earlier ones; an empty array would make
            // Last throw, but callers always append first.
            Line line = linelist.Last();
            for (int c = linelist.Length-1, i = 0; i < c; i++)
            {
                if (linelist[i].EqualLine(line)) {
                    return true;
                }
            }
            return false;
        }
        // 找到最优点，形成三角形
        private int CreateTri(Line line, Point[] Point_list) {
            // Both cosines start at 1.1, above any real cosine, so the first qualifying candidate
            // is always taken; -1 is returned when nothing lies right of the edge, which marks a
            // hull edge.
            double costmp = 1.1;
            double cosrst = 1.1;
            int idx = -1;
            for (int j = 0; j < Point_list.Length; j++)
            {
                if (Point_list[j].uniqueIndex != line.BeginPoint.uniqueIndex &&
                    Point_list[j].uniqueIndex != line.EndPoint.uniqueIndex &&
                    JudgeRight(line, Point_list[j]))
                {
                    // 计算距离余弦值
                    Triangle t = new Triangle(line.BeginPoint, line.EndPoint, Point_list[j]);
                    costmp = SolveTriangleCos(t);
                    if (costmp < cosrst)
                    {   //找距离余弦最小的
                        cosrst = costmp;
                        idx = j;
                    }
                }
            }
            return idx;
        }

        // 添加连线
        private void AddLine(List<Line> linelist,List<Line> basestack, Line line) {
            // Appends the line, then removes it again if it equals an earlier one; such an edge
            // already borders a triangle on its other side, so it is also taken off the stack,
            // where List.Remove matches this same object, not an equal one.
            linelist.Add(line);
            if (JudgeDup(linelist.ToArray())) {
                linelist.RemoveAt(linelist.Count - 1);
                basestack.Remove(line);
            }            
        }

        // 添加基线可以复用
        private void AddBaseStack(List<Line> basestack, Line line) {
            // Keeps at most one copy of an edge on the stack by undoing a push equal to an edge
            // already there.
            basestack.Add(line);
            if (JudgeDup(basestack.ToArray()))
            {
                basestack.RemoveAt(basestack.Count - 1);
            }
        }

        /// <summary>
        /// 添加新确定的三角形
        /// </summary>
        /// <param name="triangle_list"></param>
        /// <param name="triangle"></param>
        private void AddTriangle(List<Triangle> triangle_list, Triangle triangle) {
            // Linear scan, so adding n triangles costs a number of comparisons quadratic in n.
            bool alreadyAdded = false;
            foreach (Triangle item in triangle_list)
            {
                if (item.EqualTriangle(triangle))
                {
                    alreadyAdded=true;
                    break;
                }
            }
            //添加
            if (alreadyAdded == false)
            {
                triangle_list.Add(triangle);
            }
        }

        /// <summary>
        /// Requires at least one point; an empty array throws at the first index. Both output lists
        /// are cleared first, so they hold only this run's edges and triangles.
        /// </summary>
        private void CreateTin(Point[] Point_List,List<Line> line_list,List<Triangle> triangle_List) {
            line_list.Clear();
            triangle_List.Clear();
            List<Line> BaseLineStack = new List<Line>();

            // The seed edge runs from the first input point to its nearest neighbour.
            int idx = NearistPoint(Point_List[0],Point_List);//找到离初始点最近的点

            // 将遍历的初始边输入
            Line BaseLine = new Line(Point_List[0],Point_List[idx]);
            line_list.Add(BaseLine);
            BaseLineStack.Add(BaseLine);
            // 边栈空时，结束循环
            while (BaseLineStack.Count > 0) {
                // Pops from the end, so the most recently added edge is expanded next.
                Line line = BaseLineStack.Last();
                BaseLineStack.RemoveAt(BaseLineStack.Count - 1);

                // Only the right side of each popped edge is searched; the new edges b→s and s→e
                // are oriented so that their right side faces away from the triangle just made.
                int idx_j = CreateTri(line, Point_List);
                // 根据余弦最小原则，找到最优的三角形角点
                if (idx_j >= 0) {
                    Triangle tmptri = new Triangle(line.BeginPoint, line.EndPoint, Point_List[idx_j]);
                    Line tmpline1 = new Line(line.BeginPoint, Point_List[idx_j]);
                    Line tmpline2 = new Line(Point_List[idx_j], line.EndPoint);
                    //将新添加的线添加到基线表
                    AddBaseStack(BaseLineStack, tmpline1);
                    AddBaseStack(BaseLineStack, tmpline2);

                    // AddLine takes the edge back off the stack when it was already in line_list,
                    // so keep these four calls in this order.
                    AddLine(line_list, BaseLineStack,tmpline1);
                    AddLine(line_list, BaseLineStack, tmpline2);
                    AddTriangle(triangle_List, tmptri);
                }
            }
        }
        /// <summary>
        /// Same random points as the first algorithm, plus each point's position as its identity.
        /// </summary>
        private void generaterand(int count, List<Point> rst)
        {

            rst.Clear();
            Random r = new Random();
            for (int i = 0; i < count; i++)
            {
                rst.Add(new Point(r.NextDouble() * 10, r.NextDouble() * 10, 0, i));
            }
        }
        /// <summary>
        /// Draws 1000 random points, runs CreateTin and returns every recorded edge as a 2D
        /// segment.
        /// </summary>
        public List<Curve2d> test()
        {
            List<Point> ptlist3 = new List<Point>();
            List<Line> lineout = new List<Line>();
            List<Triangle> triout = new List<Triangle>();

            generaterand(1000, ptlist3);

            CreateTin(ptlist3.ToArray(), lineout,triout);

            List<Curve2d> plines = new List<Curve2d>();
            foreach (var a in lineout)
            {
                plines.Add(new Line2d(new Vector2(a.BeginPoint.x, a.BeginPoint.y), new Vector2(a.EndPoint.x, a.EndPoint.y)));
            }

            return plines;
        }
        
        /// <summary>
        /// Each point's uniqueIndex is its position in ipoints, and Z goes into h, which no
        /// geometry step reads.
        /// </summary>
        public override List<List<int>> Process(List<Vector3> ipoints)
        {
            List<Point> ptlist3 = new List<Point>();
            for (int i = 0;i < ipoints.Count; ++i) {
                var origpt = ipoints[i];
                ptlist3.Add(new Point(origpt.X, origpt.Y, origpt.Z, i));
            }
            List<Line> lineout = new List<Line>();
            List<Triangle> triout = new List<Triangle>();

            CreateTin(ptlist3.ToArray(), lineout, triout);
            List<List<int>> rsttriangle = new List<List<int>>();
            // For every triangle, p1 and p2 are the base edge ends and p3 is the apex, which lies
            // right of p1→p2 as JudgeRight measures it.
            foreach (var tri in triout)
            {
                List<int> tt = new List<int>();
                tt.Add(tri.p1.uniqueIndex);
                tt.Add(tri.p2.uniqueIndex);
                tt.Add(tri.p3.uniqueIndex);
                rsttriangle.Add(tt);
            }
            return rsttriangle;
        }
    }
}
