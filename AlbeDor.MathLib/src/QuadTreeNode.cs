using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// One square of the quadtree: the items filed here and four child squares, in the order
    /// right-top, left-top, left-bottom, right-bottom (null until created).
    /// </summary>
    public class QuadTreeNode
    {
        public QuadTreeNodeKey Key { get; set; }
        public Box2 Box { get; set; }
        public QuadTreeNode Parent { get; set; }
        public QuadTreeNode[] Children { get; set; } = new QuadTreeNode[4];
        public List<IBoundingBox> Elements { get; } = new List<IBoundingBox>();

        public QuadTreeNode RightTop => Children[0];
        public QuadTreeNode LeftTop => Children[1];
        public QuadTreeNode LeftBottom => Children[2];
        public QuadTreeNode RightBottom => Children[3];

        /// <summary>
        /// Items of this node and the nodes below whose box meets queryBox, appended to result;
        /// items with no usable box are always taken. maxCount 0 means no limit.
        /// </summary>
        public List<IBoundingBox> FindElements(Box2 queryBox, int maxCount, List<IBoundingBox> result)
        {
            result ??= new List<IBoundingBox>();
            if (Box != null && !Box.IntersectsBox(queryBox) && Parent != null) return result;

            foreach (var element in Elements)
            {
                if (maxCount > 0 && result.Count >= maxCount) return result;
                var box = element.BoundingBox;
                if (box == null || box.IsEmpty() || double.IsNaN(box.Width) || double.IsNaN(box.Height) || box.IntersectsBox(queryBox))
                {
                    result.Add(element);
                }
            }

            foreach (var child in Children)
            {
                if (child == null) continue;
                if (maxCount > 0 && result.Count >= maxCount) return result;
                child.FindElements(queryBox, maxCount, result);
            }
            return result;
        }
    }
}
