/*
 * Runs boolean operations through ClipperLib on double-precision paths held in the base class's
 * Subjects, SubOpenPaths and Clips. Execute shifts every point by a rounded base point at the
 * centre of all inputs, multiplies by ScaleVal and rounds to integers. It then runs the clip into
 * a PolyTree and keeps that base point for converting results back. GetShapes turns the PolyTree
 * into shapes with holes, and UseResult copies the flat result paths into Subjects so another
 * operation can follow. Both read Polytree and basePoint, so they only reflect a result after
 * Execute, and the conversion helpers depend on the last base point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;

namespace AlbeDor.MathLib
{
    //clipper 求交集、并集、差集的工具类
    public class ClipperWrapper : ClipperWrapperBase
    {

        //scale 越大精度越高
        public ClipperWrapper():base()
        {
            Polytree = null;
        }

        /// <summary>
        /// A scale of zero or below is ignored and the default of 100000 is kept.
        /// </summary>
        public ClipperWrapper(int scale):this()
        {
            if (scale > 0)
            {
                ScaleVal = scale;
            }
        }

        //需要先执行 Execute
        public void UseResult()
        {
            // Without a Polytree, meaning Execute has not run, Subjects is left unchanged.
            // PolyTreeToPaths flattens outer and hole paths into one list, so the nesting is lost
            // in the new subjects.
            if (Polytree != null)
            {
                List<List<IntPoint>> intPointsList = Clipper.PolyTreeToPaths(Polytree);
                //清空Set集合
                Subjects.Clear();
                //转换为BMD形状数据
                List<List<Vector2>> shapes = IntPointsListToVec2sList(intPointsList, ScaleVal);
                Subjects.AddRange(shapes);
            }
        }

        public override void Execute(BoolOpType boolOpType)
        {
            // Any BoolOpType not listed falls through and does nothing, leaving the Polytree from
            // the previous run.
            switch (boolOpType)
            {
                //交集
                case BoolOpType.Intersection:
                    Execute(ClipperLib.ClipType.ctIntersection);
                    break;
                //合集
                case BoolOpType.Union:
                    Execute(ClipperLib.ClipType.ctUnion);
                    break;
                //差集
                case BoolOpType.Difference:
                    Execute(ClipperLib.ClipType.ctDifference);
                    break;
                //异或
                case BoolOpType.Xor:
                    Execute(ClipperLib.ClipType.ctXor);
                    break;
            }
        }


        //bool结果出到Polytree中
        public void Execute(ClipperLib.ClipType cmd)
        {
            // The Clipper instance is reused between runs; Clear drops the paths added by the
            // previous Execute.
            if (clipper == null)
            {
                clipper = new Clipper(0);
            }
            else
            {
                clipper.Clear();
            }

            //计算基点
            Box2 box = new Box2(null, null);
            // The box spans subjects, open paths and clips together, so one base point serves all
            // of them and their results.
            Subjects.ForEach(ps =>
            {
                ps.ForEach(p =>
                {
                    box.ExpandByPoint(new Vector2(p.X, p.Y));
                });
            });
            SubOpenPaths.ForEach(ps =>
            {
                ps.ForEach(p =>
                {
                    box.ExpandByPoint(new Vector2(p.X, p.Y));
                });
            });

            Clips.ForEach(ps =>
            {
                ps.ForEach(p =>
                {
                    box.ExpandByPoint(new Vector2(p.X, p.Y));
                });
            });
            // Worked example: inputs spanning (1000,2000) to (1010,2004) give base point
            // (1005,2002). With scale 100000, the point (1000.5,2000) becomes (-450000,-200000),
            // and dividing back and adding the base restores (1000.5,2000). Centring keeps the
            // scaled integers small even for far-away coordinates.
            basePoint = box.GetCenter(null);
            basePoint.X = Math.Round(basePoint.X);
            basePoint.Y = Math.Round(basePoint.Y);

            //转换为整数坐标
            List<List<IntPoint>> intPointsListSubj = Vec2sListToIntPointsList(Subjects, ScaleVal);
            clipper.AddPaths(intPointsListSubj, ClipperLib.PolyType.ptSubject, true);


            //转换为整数坐标
            List<List<IntPoint>> intOpenPaths = Vec2sListToIntPointsList(SubOpenPaths, ScaleVal);
            // Open paths are added as subjects with closed set to false. ClipperLib returns open
            // paths only into a PolyTree, which is why the result goes there.
            clipper.AddPaths(intOpenPaths, ClipperLib.PolyType.ptSubject, false);


            List<List<IntPoint>> intPointsListClip = Vec2sListToIntPointsList(Clips, ScaleVal);
            clipper.AddPaths(intPointsListClip, ClipperLib.PolyType.ptClip, true);


            // A new PolyTree is created on each run, so earlier results are dropped.
            Polytree = new PolyTree();
            // SubjFillType and ClipFillType, both nonzero by default, decide which regions of each
            // path set count as filled.
            clipper.Execute(cmd, Polytree, (ClipperLib.PolyFillType)SubjFillType, (ClipperLib.PolyFillType)ClipFillType);

        }

        //扩大
        public IntPoint Vec2ToIntPoint(Vector2 bP, int ScaleVal)
        {
            // Rounding to the nearest integer loses detail finer than 1/ScaleVal, which is 0.00001
            // at the default scale.
            return new IntPoint(Math.Round((bP.X - basePoint.X) * ScaleVal), Math.Round((bP.Y - basePoint.Y) * ScaleVal));
        }

        public List<IntPoint> Vec2sToIntPoints(List<Vector2> bmdPs, int ScaleVal)
        {
            List<IntPoint> ips = new List<IntPoint>();
            foreach (var item in bmdPs)
            {
                ips.Add(Vec2ToIntPoint(item, ScaleVal));
            }
            return ips;
        }

        public List<List<IntPoint>> Vec2sListToIntPointsList(List<List<Vector2>> pointsList, int ScaleVal)
        {
            List<List<IntPoint>> ips = new List<List<IntPoint>>();
            for (int i = 0; i < pointsList.Count; i++)
            {
                ips.Add(Vec2sToIntPoints(pointsList[i], ScaleVal));
            }

            return ips;
        }


        //缩小
        public Vector2 IntPointToVec2(IntPoint intP, int ScaleVal)
        {
            // Inverse of Vec2ToIntPoint: divides by the scale, then adds the base point back.
            double x = (double)intP.X / ScaleVal + basePoint.X;
            double y = (double)intP.Y / ScaleVal + basePoint.Y;
            Vector2 v = new Vector2();
            v.Set(x, y);
            return v;
        }

        public List<Vector2> IntPointsToVec2s(List<IntPoint> intPoints, int ScaleVal)
        {
            return intPoints.Select(ip =>
            {
                return IntPointToVec2(ip, ScaleVal);
            }).ToListEx();
        }

        public List<List<Vector2>> IntPointsListToVec2sList(List<List<IntPoint>> intPointsList, int ScaleVal)
        {
            return intPointsList.Select(ips =>
            {
                return IntPointsToVec2s(ips, ScaleVal);
            }).ToListEx();
        }


        public override List<ClipperShape> GetShapes(double tolerence)
        {
            // Before any Execute, each subject path, including hole paths, comes back as its own
            // shape without holes.
            if (Polytree == null)
            {
                List<ClipperShape> list = new List<ClipperShape>();
                for (int i = 0; i < Subjects.Count; i++)
                {
                    ClipperShape shape = new ClipperShape(Subjects[i]);
                    list.Add(shape);
                }
                return list;
            }
            // The tolerance is given in source units and scaled to integer units; 0.1 at the
            // default scale becomes 10000, and the cast truncates any fraction.
            List<ExPolygon> expolygons = Polytree.PolyTreeToExPolygons(ExPolygonType.EvenOdd, (int)(tolerence * ScaleVal));
            return ExPolygonsToClipperShapes(expolygons, ScaleVal);
        }

        public List<ClipperShape> ExPolygonsToClipperShapes(List<ExPolygon> expolygons, int ScaleVal)
        {
            List<ClipperShape> shapes = new List<ClipperShape>();
            for (int i = 0; i < expolygons.Count; i++)
            {
                ExPolygon expolygon = expolygons[i];

                ClipperShape shape = ExPolygonToBmdShape(expolygon, ScaleVal);
                shapes.Add(shape);

            }
            return shapes;
        }

        /// <summary>
        /// Maps Children to Holes recursively; with EvenOdd input a hole has no children, so shapes
        /// stay two levels deep.
        /// </summary>
        public ClipperShape ExPolygonToBmdShape(ExPolygon exPolygon, int ScaleVal)
        {
            ClipperShape shape = new ClipperShape(IntPointsToBmdPoints(exPolygon.Outer, ScaleVal));
            shape.IsOpen = exPolygon.IsOpen;

            for (int i = 0; i < exPolygon.Children.Count; i++)
            {
                var child = exPolygon.Children[i];
                ClipperShape childShape = ExPolygonToBmdShape(child, ScaleVal);

                shape.Holes.Add(childShape);
            }
            return shape;
        }

        public Vector2 IntPointToBmdPoint(IntPoint intP, int ScaleVal)
        {
            Vector2 v = new Vector2();
            // Uses the same formula as IntPointToVec2.
            v.Set((double)intP.X / ScaleVal + basePoint.X, (double)intP.Y / ScaleVal + basePoint.Y);
            return v;
        }
        public List<Vector2> IntPointsToBmdPoints(List<IntPoint> intPoints, int ScaleVal)
        {
            return intPoints.Select(ip =>
            {
                return IntPointToBmdPoint(ip, ScaleVal);
            }).ToList();
        }


        private Clipper clipper;
        /// <summary>
        /// Set by Execute and read by every conversion, so results must be converted with the base
        /// point of the run that produced them.
        /// </summary>
        private Vector2 basePoint;
        public PolyTree Polytree { get; set; }
        public PolyFillType SubjFillType { get; set; } = PolyFillType.pftNonZero;
        public PolyFillType ClipFillType { get; set; } = PolyFillType.pftNonZero;
        /// <summary>
        /// Multiplier from source units to integer units; only the constructor can change it.
        /// </summary>
        public int ScaleVal { get; private set; } = 100000;
    }
}
