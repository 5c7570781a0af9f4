/*
 * Converts a ClipperLib PolyTree result into ExPolygon trees by walking the top-level nodes and
 * recursing through each node's Childs. Tree mode keeps the nesting exactly, so every node's
 * children become its Children. EvenOdd mode keeps only two levels: an outer contour holds its
 * holes, and any contour nested inside a hole is appended as a separate top-level ExPolygon to the
 * list being built. Closed contours are cleaned with the given tolerance in integer units, while
 * open contours keep their points.
 */
using System.Collections.Generic;
using ClipperLib;

namespace AlbeDor.MathLib
{
    public static class ClipperLibExt
    {
        /// <summary>
        /// Any ExPolygonType other than Tree or EvenOdd adds nothing, so the result is empty.
        /// </summary>
        public static List<ExPolygon> PolyTreeToExPolygons(this PolyTree Polytree, ExPolygonType exPolygonType, int tolerence)
        {
            List<ExPolygon> expolygons = new List<ExPolygon>();
            var children = Polytree.Childs;
            //奇数层为外边界
            //偶数层为洞
            for (var i = 0; i < children.Count; i++)
            {
                var child = children[i];
                if (exPolygonType == ExPolygonType.Tree)
                {
                    expolygons.Add(child.PolyNodeToExPolygonsTree(tolerence));
                }
                else if (exPolygonType == ExPolygonType.EvenOdd)
                {
                    // The output list itself is passed down, so islands found inside holes are
                    // appended during recursion, ahead of the outer polygon that contains them.
                    expolygons.Add(child.PolyNodeToExPolygonsEvenOdd(expolygons, tolerence));
                }
            }

            return expolygons;
        }

        public static ExPolygon PolyNodeToExPolygonsTree(this PolyNode polynode, int tolerence)
        {
            ExPolygon expolygon = new ExPolygon();
            // Only closed contours are cleaned, as in EvenOdd mode.
            expolygon.Outer = polynode.IsOpen ? polynode.Contour : Clipper.CleanPolygon(polynode.Contour, tolerence);
            expolygon.IsOpen = polynode.IsOpen;
            List<PolyNode> children = polynode.Childs;
            int childCount = children.Count;
            expolygon.Children = new List<ExPolygon>(childCount);
            for (int i = 0; i < childCount; ++i)
            {
                ExPolygon expolygonChild = children[i].PolyNodeToExPolygonsTree(tolerence);
                expolygon.Children.Add(expolygonChild);
            }
            return expolygon;
        }

        /// <summary>
        /// A hole's Children always stay empty here, because its children go to Polys instead;
        /// Polys is the caller's output list and grows as a side effect.
        /// </summary>
        public static ExPolygon PolyNodeToExPolygonsEvenOdd(this PolyNode polynode, List<ExPolygon> Polys, int tolerence)
        {
            ExPolygon expolygon = new ExPolygon();
            if (!polynode.IsOpen)
            {
                expolygon.Outer = Clipper.CleanPolygon(polynode.Contour, tolerence);
            }
            else
            {
                expolygon.Outer = polynode.Contour;
            }
            expolygon.IsOpen = polynode.IsOpen;
            List<PolyNode> children = polynode.Childs;
            int childCount = children.Count;
            expolygon.Children = new List<ExPolygon>();
            for (int i = 0; i < childCount; ++i)
            {
                ExPolygon expolygonChild = children[i].PolyNodeToExPolygonsEvenOdd(Polys, tolerence);

                if (!polynode.IsHole)
                {
                    expolygon.Children.Add(expolygonChild);
                }
                else//表示父节点是洞，子节点则作为独立的外边界添加
                {
                    Polys.Add(expolygonChild);
                }
            }
            return expolygon;
        }

    }

    /// <summary>
    /// Integer-coordinate contour with its nested contours, as built by the conversions above.
    /// </summary>
    public class ExPolygon
    {
        //外边界
        public List<IntPoint> Outer { get; set; }

        //下一层作为Children添加
        public List<ExPolygon> Children { get; set; }
        public bool IsOpen { get; set; }

    }
}
