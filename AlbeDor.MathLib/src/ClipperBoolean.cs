/*
 * Runs a polygon boolean operation through the Clipper2 library on the inherited subject,
 * open-subject and clip paths, in 64-bit integer or double mode as chosen by DataType. Before the
 * run, every input point is shifted so that the rounded center of their common bounding box
 * becomes the origin. The same basePoint is added back when results are converted, so conversions
 * are only consistent after RoundBaseBox has run for the current inputs. GetShapes then walks the
 * resulting polygon tree into ClipperShape outers with their holes attached, or returns the
 * subjects unchanged when no tree exists yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    class ClipperException : Exception
    {
        public ClipperException(string description) : base(description) { }
    }

    public class Clipper2Wrapper : ClipperWrapperBase
    {
        /// <summary>
        /// Selects the integer path (Clipper64 with Scale64) or the double path (ClipperD with
        /// PrecisionD) in both Execute and GetShapes.
        /// </summary>
        public ClipperDataType DataType;

        /// <summary>
        /// Decimal places handed to the ClipperD constructor and to TrimCollinear in the double
        /// path.
        /// </summary>
        public int PrecisionD = 5;
        /// <summary>
        /// Multiplier applied before rounding to long, so 100000 keeps five decimal places:
        /// 1.234567 becomes 123456.7, which rounds to 123457.
        /// </summary>
        public int Scale64 = 100000;

        /// <summary>
        /// Holds a PolyTree64 or a PolyTreeD depending on the mode of the last Execute;
        /// GetShapeLong and GetShapeDouble cast it back with "as".
        /// </summary>
        public Clipper2Lib.PolyPathBase PolyTree;
        /// <summary>
        /// Only the run in the matching mode assigns these, so the other field keeps whatever an
        /// earlier run left there.
        /// </summary>
        public Clipper2Lib.PathsD OpenPathsD;
        public Clipper2Lib.Paths64 OpenPaths64;

        /// <summary>
        /// 将点磨平到整数点在执行布尔运算
        /// </summary>
        private Vector2 basePoint;
        /// <summary>
        /// The base point must be computed first, because every conversion in both modes subtracts
        /// it.
        /// </summary>
        public override void Execute(BoolOpType boolOpType)
        {
            RoundBaseBox();
            if(this.DataType == ClipperDataType.Int64)
            {
                ExcuteLong(boolOpType);
            }
            else
            {
                ExecuteDouble(boolOpType);
            }
        }

        /// <summary>
        /// Open subjects are included in the box so they share the same offset as the closed paths.
        /// Math.Round rounds halves to even: a box from (10,20) to (13,25) has center (11.5,22.5),
        /// giving basePoint (12,22).
        /// </summary>
        private void RoundBaseBox()
        {
            var box = new Box2();
            this.Subjects?.ForEach(ps => ps.ForEach(p => box.ExpandByPoint(new Vector2(p.X, p.Y))));
            this.SubOpenPaths?.ForEach(ps => ps.ForEach(p => box.ExpandByPoint(new Vector2(p.X, p.Y))));
            this.Clips?.ForEach(ps => ps.ForEach(p => box.ExpandByPoint(new Vector2(p.X, p.Y))));
            basePoint = box.GetCenter();
            basePoint.X = Math.Round(basePoint.X);
            basePoint.Y = Math.Round(basePoint.Y);
        }

        private void ExcuteLong(BoolOpType boolOpType)
        {
            var clipper64 = new Clipper2Lib.Clipper64();
            clipper64.AddSubject(Vec2sListToPoint64sList(this.Subjects, this.Scale64));
            if(this.SubOpenPaths?.Count > 0)
            {
                clipper64.AddOpenSubject(Vec2sListToPoint64sList(this.SubOpenPaths, this.Scale64));
            }
            clipper64.AddClip(Vec2sListToPoint64sList(this.Clips, this.Scale64));
            var polyTree = new Clipper2Lib.PolyTree64();
            var openPaths64 = new Clipper2Lib.Paths64();
            // The enum casts map BoolOpType and FillRule onto Clipper2's enums by underlying
            // integer value.
            clipper64.Execute((Clipper2Lib.ClipType)boolOpType, (Clipper2Lib.FillRule)this.FillRule, polyTree, openPaths64);
            PolyTree = polyTree;
            this.OpenPaths64 = openPaths64;
        }

        private void ExecuteDouble(BoolOpType boolOpType)
        {
            var clipperD = new Clipper2Lib.ClipperD(PrecisionD);
            clipperD.AddSubject(Vec2sListToPointDsList(Subjects));
            if (this.SubOpenPaths?.Count > 0)
            {
                clipperD.AddOpenSubject(Vec2sListToPointDsList(SubOpenPaths));
            }
            clipperD.AddClip(Vec2sListToPointDsList(Clips));
            var polyTree = new Clipper2Lib.PolyTreeD();
            var openPathsD = new Clipper2Lib.PathsD();
            clipperD.Execute((Clipper2Lib.ClipType)boolOpType, (Clipper2Lib.FillRule)this.FillRule, polyTree, openPathsD);
            PolyTree = polyTree;
            this.OpenPathsD = openPathsD;
        }

        /// <summary>
        /// With no tree, each subject is wrapped as it stands, with no operation applied.
        /// </summary>
        public override List<ClipperShape> GetShapes(double tolerence)
        {
            if (this.PolyTree == null)
            {
                List<ClipperShape> _shapes = new List<ClipperShape>();
                for (int i = 0; i < Subjects.Count; i++)
                {
                    var shape = new ClipperShape(Subjects[i]);
                    _shapes.Add(shape);
                }
                return _shapes;
            }
            else
            {
                if (this.DataType == ClipperDataType.Int64)
                {
                    return GetShapeLong(tolerence);
                }
                else
                {
                    return GetShapeDouble(tolerence);
                }
            }
        }

        private List<ClipperShape> GetShapeDouble(double tolerence)
        {
            // Recursive pre-order walk; owner carries the nearest enclosing outer shape down the
            // tree, so a hole attaches to it, while an outer nested inside a hole becomes a
            // separate entry in shapes.
            void Fill(Clipper2Lib.PolyPathD poly, List<ClipperShape> shapes, ClipperShape owner)
            {
                var p = poly.Polygon;
                // The tree root itself carries no polygon, so only its children are converted.
                if (p != null)
                {
                    // Points within tolerence of each other are merged, treating the path as
                    // closed.
                    p = Clipper2Lib.Clipper.StripNearDuplicates(p, tolerence, true); // 去除靠的很近的重复点
                    // The false argument marks the path as closed, so the seam between the last
                    // and first points is checked as well.
                    p = Clipper2Lib.Clipper.TrimCollinear(p, PrecisionD, false); // 移除共线点
                    var shape = new ClipperShape(PathDToVec2s(p));
                    shape.IsOpen = false;
                    // In this pre-order walk a hole is added to the shape of its parent outer
                    // polygon.
                    if (!poly.IsHole)
                    {
                        shapes.Add(shape);
                        owner = shape;
                    }
                    else
                        owner.Holes.Add(shape);
                }

                for (int i = 0; i < poly.Count; i++)
                {
                    Fill(poly[i], shapes, owner);
                }
            }

            var _shapes = new List<ClipperShape>();
            var tree = PolyTree as Clipper2Lib.PolyTreeD;
            Fill(tree, _shapes, null);
            return _shapes;
        }


        private List<ClipperShape> GetShapeLong(double tolerence)
        {
            void Fill(Clipper2Lib.PolyPath64 poly, List<ClipperShape> shapes, ClipperShape owner)
            {
                var p = poly.Polygon;
                if (p != null)
                {
                    // Integer points can only match exactly, so the tolerence argument is not used
                    // in this mode.
                    p = Clipper2Lib.Clipper.StripDuplicates(p, true); // 去除重复点
                    p = Clipper2Lib.Clipper.TrimCollinear(p); // 移除共线点
                    var shape = new ClipperShape(Point64sToVec2s(p, Scale64));
                    shape.IsOpen = false;
                    if (!poly.IsHole)
                    {
                        shapes.Add(shape);
                        owner = shape;
                    }
                    else
                        owner.Holes.Add(shape);
                }

                for (int i = 0; i < poly.Count; i++)
                {
                    Fill(poly[i], shapes, owner);
                }
            }

            var _shapes = new List<ClipperShape>();
            var tree = PolyTree as Clipper2Lib.PolyTree64;
            Fill(tree, _shapes, null);
            return _shapes;
        }
        #region 数据转换
        /// <summary>
        /// Each point is moved by -basePoint; PathDToVec2s reverses this on output.
        /// </summary>
        public Clipper2Lib.PathsD Vec2sListToPointDsList(List<List<Vector2>> pointsList)
        {
            var pathsD = new Clipper2Lib.PathsD();
            for (int i = 0; i < pointsList.Count; i++)
            {
                pathsD.Add(new Clipper2Lib.PathD(pointsList[i].Select(p => new Clipper2Lib.PointD(p.X - basePoint.X, p.Y - basePoint.Y))));
            }
            return pathsD;
        }

        public List<Vector2> PathDToVec2s(Clipper2Lib.PathD pathD)
        {
            return pathD.Select(p => new Vector2(p.x + basePoint.X, p.y + basePoint.Y)).ToList();
        }

        public Clipper2Lib.Point64 Vec2ToPoint64(Vector2 bP, int ScaleVal)
        {
            // Worked example with basePoint (12,22) and Scale 100000: (12.000034, 22.5) becomes
            // (3, 50000), since 3.4 rounds to 3. Point64ToVec2 then gives back (12.00003, 22.5).
            return new Clipper2Lib.Point64((long)Math.Round((bP.X - basePoint.X) * ScaleVal), (long)Math.Round((bP.Y - basePoint.Y) * ScaleVal));
        }
        public Clipper2Lib.Path64 Vec2sToPoint64s(List<Vector2> bmdPs, int ScaleVal)
        {
            Clipper2Lib.Path64 ps = new Clipper2Lib.Path64();
            foreach (var p in bmdPs)
            {
                ps.Add(Vec2ToPoint64(p, ScaleVal));
            }

            return ps;
        }

        public Clipper2Lib.Paths64 Vec2sListToPoint64sList(List<List<Vector2>> pointsList, int ScaleVal)
        {
            Clipper2Lib.Paths64 ps = new Clipper2Lib.Paths64();
            for (int i = 0; i < pointsList.Count; i++)
            {
                ps.Add(Vec2sToPoint64s(pointsList[i], ScaleVal));
            }
            return ps;
        }

        /// <summary>
        /// Divides by the same scale and adds back the same basePoint used by Vec2ToPoint64, so the
        /// two only match while both use one ScaleVal and one basePoint.
        /// </summary>
        public Vector2 Point64ToVec2(Clipper2Lib.Point64 intP, int ScaleVal)
        {
            var x = ((double)intP.X) / ScaleVal + basePoint.X;
            var y = ((double)intP.Y) / ScaleVal + basePoint.Y;
            Vector2 vector = new Vector2();
            vector.Set(x, y);
            return vector;
        }

        public List<Vector2> Point64sToVec2s(Clipper2Lib.Path64 Point64s, int ScaleVal)
        {
            return Point64s.Select(ip => Point64ToVec2(ip, ScaleVal)).ToListEx();
        }

        public List<List<Vector2>> Point64sListToVec2sList(Clipper2Lib.Paths64 Point64sList, int ScaleVal)
        {
            return Point64sList.Select(ips => Point64sToVec2s(ips, ScaleVal)).ToListEx();
        }
        #endregion
    }
}
