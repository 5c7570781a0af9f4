// Stand-in for ClipperLib (Clipper 6 API), which is not served: only the members that
// AlbeDor.MathLib calls, doing the work through the Clipper2 package.
using System.Collections.Generic;
using C2 = Clipper2Lib;

namespace ClipperLib
{
    public enum ClipType { ctIntersection, ctUnion, ctDifference, ctXor }

    public enum PolyType { ptSubject, ptClip }

    public enum PolyFillType { pftEvenOdd, pftNonZero, pftPositive, pftNegative }

    public struct IntPoint
    {
        public long X;
        public long Y;

        public IntPoint(long x, long y)
        {
            X = x;
            Y = y;
        }

        public IntPoint(double x, double y)
        {
            X = (long)x;
            Y = (long)y;
        }
    }

    /// <summary>
    /// A result contour with its nested contours (holes inside outers, outers inside holes).
    /// </summary>
    public class PolyNode
    {
        public List<IntPoint> Contour { get; } = new List<IntPoint>();
        public List<PolyNode> Childs { get; } = new List<PolyNode>();
        public PolyNode Parent { get; internal set; }
        public bool IsOpen { get; internal set; }

        /// <summary>
        /// True on odd depths below the tree root.
        /// </summary>
        public bool IsHole
        {
            get
            {
                bool result = true;
                for (var node = Parent; node != null; node = node.Parent) result = !result;
                return result;
            }
        }

        internal void AddChild(PolyNode child)
        {
            child.Parent = this;
            Childs.Add(child);
        }
    }

    /// <summary>
    /// The root of a result: closed contours nested by containment, then open paths.
    /// </summary>
    public class PolyTree : PolyNode
    {
        public void Clear()
        {
            Childs.Clear();
        }
    }

    public class Clipper
    {
        public const int ioReverseSolution = 1;
        public const int ioPreserveCollinear = 4;

        private readonly C2.Clipper64 _clipper = new C2.Clipper64();

        public Clipper(int InitOptions = 0)
        {
            _clipper.ReverseSolution = (InitOptions & ioReverseSolution) != 0;
            _clipper.PreserveCollinear = (InitOptions & ioPreserveCollinear) != 0;
        }

        public void Clear()
        {
            _clipper.Clear();
        }

        public bool AddPaths(List<List<IntPoint>> ppg, PolyType polyType, bool closed)
        {
            var paths = ToPaths64(ppg);
            if (paths.Count == 0) return false;
            if (polyType == PolyType.ptClip) _clipper.AddClip(paths);
            else if (closed) _clipper.AddSubject(paths);
            else _clipper.AddOpenSubject(paths);
            return true;
        }

        /// <summary>
        /// Clipper2 takes one fill rule; the subject's is used.
        /// </summary>
        public bool Execute(ClipType clipType, PolyTree polytree, PolyFillType subjFillType, PolyFillType clipFillType)
        {
            var tree = new C2.PolyTree64();
            var openPaths = new C2.Paths64();
            bool ok = _clipper.Execute(ToClipType(clipType), ToFillRule(subjFillType), tree, openPaths);
            polytree.Clear();
            AddChildren(polytree, tree);
            foreach (var path in openPaths)
            {
                var node = new PolyNode { IsOpen = true };
                node.Contour.AddRange(ToIntPoints(path));
                polytree.AddChild(node);
            }
            return ok;
        }

        /// <summary>
        /// Every contour of the tree, closed and open, in tree order.
        /// </summary>
        public static List<List<IntPoint>> PolyTreeToPaths(PolyTree polytree)
        {
            var result = new List<List<IntPoint>>();
            AddPaths(polytree, result);
            return result;
        }

        /// <summary>
        /// Drops vertices closer than distance to the line through their neighbours, and
        /// repeated vertices.
        /// </summary>
        public static List<IntPoint> CleanPolygon(List<IntPoint> path, double distance = 1.415)
        {
            var simplified = C2.Clipper.SimplifyPath(ToPath64(path), distance, true);
            return ToIntPoints(simplified);
        }

        private static void AddPaths(PolyNode node, List<List<IntPoint>> result)
        {
            foreach (var child in node.Childs)
            {
                if (child.Contour.Count > 0) result.Add(child.Contour);
                AddPaths(child, result);
            }
        }

        private static void AddChildren(PolyNode node, C2.PolyPath64 path)
        {
            for (int i = 0; i < path.Count; i++)
            {
                var childPath = path.Child(i);
                var child = new PolyNode();
                if (childPath.Polygon != null) child.Contour.AddRange(ToIntPoints(childPath.Polygon));
                node.AddChild(child);
                AddChildren(child, childPath);
            }
        }

        private static C2.ClipType ToClipType(ClipType clipType)
        {
            switch (clipType)
            {
                case ClipType.ctIntersection: return C2.ClipType.Intersection;
                case ClipType.ctUnion: return C2.ClipType.Union;
                case ClipType.ctDifference: return C2.ClipType.Difference;
                default: return C2.ClipType.Xor;
            }
        }

        private static C2.FillRule ToFillRule(PolyFillType fillType)
        {
            switch (fillType)
            {
                case PolyFillType.pftEvenOdd: return C2.FillRule.EvenOdd;
                case PolyFillType.pftNonZero: return C2.FillRule.NonZero;
                case PolyFillType.pftPositive: return C2.FillRule.Positive;
                default: return C2.FillRule.Negative;
            }
        }

        private static C2.Paths64 ToPaths64(List<List<IntPoint>> paths)
        {
            var result = new C2.Paths64(paths.Count);
            foreach (var path in paths) result.Add(ToPath64(path));
            return result;
        }

        private static C2.Path64 ToPath64(List<IntPoint> path)
        {
            var result = new C2.Path64(path.Count);
            foreach (var p in path) result.Add(new C2.Point64(p.X, p.Y));
            return result;
        }

        private static List<IntPoint> ToIntPoints(C2.Path64 path)
        {
            var result = new List<IntPoint>(path.Count);
            foreach (var p in path) result.Add(new IntPoint(p.X, p.Y));
            return result;
        }
    }
}
