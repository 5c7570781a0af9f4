/*
 * Holds the input paths for a boolean operation and defines the operation interface that concrete
 * wrappers fill in. Subjects and Clips are loaded by the Set and SetClips overloads, which flatten
 * each shape's outline and holes into separate paths; open subject paths are kept apart in
 * SubOpenPaths. Union, Substract, Intersect and Xor optionally replace the clips and then call
 * Execute, and GetShapes reads the result. In this class both are empty, so the real work is done
 * by the wrapper returned from the static factory methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    //clipper 求交集、并集、差集的工具类
    public class ClipperWrapperBase
    {
        public ClipperWrapperBase()
        {
            Subjects = new List<List<Vector2>>();
            SubOpenPaths = new List<List<Vector2>>();
            Clips = new List<List<Vector2>>();
        }

        public FillRule FillRule { get; set; }

        public List<List<Vector2>> Subjects { get; set; }
        public List<List<Vector2>> SubOpenPaths { get; set; }
        public List<List<Vector2>> Clips { get; set; }

        /// <summary>
        /// Replaces the subjects; the given inner lists are stored as they are, not copied.
        /// </summary>
        public void Set(List<List<Vector2>> shapes)
        {
            Subjects.Clear();
            Subjects.AddRange(shapes);
        }

        /// <summary>
        /// Each outline and each hole becomes a separate subject path, so nesting is not passed on;
        /// whether a hole path removes area then depends on the fill type and its winding
        /// direction.
        /// </summary>
        public void Set(IList<ClipperShape> shapes)
        {
            Subjects.Clear();
            for (int i = 0; i < shapes.Count; i++)
            {
                ClipperShape shape = shapes[i];
                Subjects.Add(shape.Points.Cast<Vector2>().ToList());
                //子洞顶点也要添加
                if (shape.Holes?.Count > 0)
                {
                    for (int j = 0; j < shape.Holes.Count; j++)
                    {
                        var holeShape = shape.Holes[j];
                        // The hole's Points list itself is added, unlike the outline, which ToList
                        // copies, so later changes to that list also change this subject.
                        Subjects.Add(holeShape.Points);
                    }
                }

            }
        }


        public void Set(IList<ShapeObject> shapes)
        {
            Subjects.Clear();
            for (int i = 0; i < shapes.Count; i++)
            {
                ShapeObject shape = shapes[i];
                // Does the same as the ClipperShape overload but copies every path with ToList.
                Subjects.Add(shape.Points.Cast<Vector2>().ToList());

                //子洞顶点也要添加
                if (shape.Holes?.Count > 0)
                {
                    for (int j = 0; j < shape.Holes.Count; j++)
                    {
                        var holes = shape.Holes[j];
                        Subjects.Add(holes.Cast<Vector2>().ToList());
                    }
                }

            }
        }

        public void AddSubJectOpenPaths(List<List<Vector2>> openPaths)
        {
            for (int i = 0; i < openPaths.Count; i++)
            {
                AddSubJectOpenPath(openPaths[i]);
            }
        }

        public void AddSubJectOpenPath(List<Vector2> openPath)
        {
            SubOpenPaths.Add(openPath.ToListEx());
        }



        /// <summary>
        /// Like Set, replaces the clips with the given lists without copying them.
        /// </summary>
        public void SetClips(List<List<Vector2>> shapes)
        {
            Clips.Clear();
            Clips.AddRange(shapes);
        }



        //形状
        public void SetClips(IList<ShapeObject> shapes)
        {
            Clips.Clear();
            for (int i = 0; i < shapes.Count; i++)
            {
                ShapeObject shape = shapes[i];
                Clips.Add(shape.Points.Cast<Vector2>().ToList());

                //子洞顶点也要添加
                if (shape.Holes?.Count > 0)
                {
                    for (int j = 0; j < shape.Holes.Count; j++)
                    {
                        var holeSp = shape.Holes[j];
                        Clips.Add(holeSp.Cast<Vector2>().ToList());
                    }
                }

            }
        }

        /// <summary>
        /// A null argument keeps the clips already set, so one clip set can be reused across
        /// several operations.
        /// </summary>
        public virtual void Union(IList<ShapeObject> shapes = null)
        {
            if (shapes != null) { SetClips(shapes); }

            Execute(BoolOpType.Union);
        }

        public virtual void Substract(IList<ShapeObject> shapes = null)
        {
            if (shapes != null) { SetClips(shapes); }
            Execute(BoolOpType.Difference);
        }

        public virtual void Intersect(IList<ShapeObject> shapes = null)
        {
            if (shapes != null) { SetClips(shapes); }
            Execute(BoolOpType.Intersection);
        }



        public void Xor(IList<ShapeObject> shapes = null)
        {
            if (shapes != null) { SetClips(shapes); }
            Execute(BoolOpType.Xor);
        }

        /// <summary>
        /// Does nothing here; ClipperWrapper overrides it.
        /// </summary>
        public virtual void Execute(BoolOpType boolOpType)
        {

        }

        //精度
        public List<ClipperShape> GetShapes()
        {
            // Default tolerance of 0.1 in source units.
            return GetShapes(0.1);
        }

        public virtual List<ClipperShape> GetShapes(double tolerence)
        {
            return new List<ClipperShape>();
        }


        /// <summary>
        /// Returns the integer ClipperLib wrapper; a non-positive scale keeps the default of
        /// 100000.
        /// </summary>
        public static ClipperWrapperBase GetClipperWrapperInt(int scale)
        {
            return new ClipperWrapper(scale);
        }

        public static ClipperWrapperBase GetClipperWrapperInt()
        {
            return new ClipperWrapper();
        }

        /// <summary>
        /// Returns a Clipper2Wrapper set to 64-bit integers with the given fill rule and scale.
        /// </summary>
        public static ClipperWrapperBase GetClipperWrapper64(FillRule fillRule = FillRule.NonZero, int scale = 100000)
        {
            return new Clipper2Wrapper() { DataType = ClipperDataType.Int64, FillRule = fillRule, Scale64 = scale };
        }

        /// <summary>
        /// Returns a Clipper2Wrapper set to doubles, with precisionD passed as PrecisionD.
        /// </summary>
        public static ClipperWrapperBase GetClipperWrapperD(FillRule fillRule = FillRule.NonZero, int precisionD = 5)
        {
            return new Clipper2Wrapper() { DataType = ClipperDataType.Double, FillRule = fillRule, PrecisionD = precisionD };
        }

    }
}
