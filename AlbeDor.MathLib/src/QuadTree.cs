/*
 * Spatial index that stores items with bounding boxes in a quadtree over a square grid of cells,
 * each MinNodeSize wide, centred on the origin. Nodes are created only when needed and kept in
 * AllNodes under their cell-range key. An item goes into the smallest node whose range holds both
 * corners of its box, while items without a usable box stay in the root. When a box or point lies
 * outside the root, the root doubles in place, moving its old children inward, until it fits.
 * Nodes newly registered are reported through NodeAdded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// Inclusive range of grid-cell indices covered by a node, where cell i spans [i*MinNodeSize,
    /// (i+1)*MinNodeSize). It keys AllNodes: GetHashCode combines all four fields and the default
    /// struct Equals compares them field by field.
    /// </summary>
    public struct QuadTreeNodeKey
    {
        #region 属性
        public int MinDivX;
        public int MinDivY;
        public int MaxDivX;
        public int MaxDivY;
        #endregion

        public QuadTreeNodeKey(int minDivX, int minDivY, int maxDivX, int maxDivY)
        {
            MinDivX = minDivX;
            MinDivY = minDivY;
            MaxDivX = maxDivX;
            MaxDivY = maxDivY;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(MinDivX, MinDivY, MaxDivX, MaxDivY);
        }

        public override string ToString()
        {
            return string.Format("{0},{1},{2},{3}", MinDivX, MinDivY, MaxDivX, MaxDivY);
        }
    }

    /// <summary>
    /// The tree object is itself the root node; its Key, Box and Children change when EnlargeScope
    /// doubles the range.
    /// </summary>
    public class QuadTree: QuadTreeNode, IGlobalSpatialIndex
    {
        #region 属性
        public const double DefaultMinNodeSize = 1000;
        public const int DefaultNodeDiv = 2048;
        /// <summary>
        /// Raised with the tree as sender when a node is registered in AllNodes.
        /// </summary>
        public event EventHandler<QuadTreeNode> NodeAdded;
        public readonly double MinNodeSize = DefaultMinNodeSize;    //分割单元最小尺寸
        public readonly int InitNodeDiv = DefaultNodeDiv;          //根四叉树每个边的节点总数量

        /// <summary>
        /// Registry of nodes by key; GetPathNodes uses it to reuse nodes and to find the nearest
        /// existing ancestor when linking a new one.
        /// </summary>
        public Dictionary<QuadTreeNodeKey, QuadTreeNode> AllNodes = new Dictionary<QuadTreeNodeKey, QuadTreeNode>();
        #endregion

        #region 构造函数
        /// <summary>
        /// initNodeDiv is rounded to the nearest power of two: 3000 gives log2 about 11.55, rounded
        /// to 12, so 4096. Non-positive arguments keep the defaults.
        /// </summary>
        public QuadTree(int initNodeDiv = DefaultNodeDiv, double minNodeSize = DefaultMinNodeSize, EventHandler<QuadTreeNode> nodeAdded = null)
        {
            if (initNodeDiv > 0)
            {
                double log2 = Math.Round(AlbeDor.Compatibility.FrameworkCompatibility.Log2(initNodeDiv));
                InitNodeDiv = (int)Math.Pow(2, log2);
            }
            if (minNodeSize > 0)
            {
                MinNodeSize = minNodeSize;
            }

            if(nodeAdded != null)
            {
                this.NodeAdded += nodeAdded;
            }

            // With the default 2048 cells per side the key is (-1024,-1024,1023,1023) and, at 1000
            // per cell, the box runs from -1,024,000 to 1,024,000 on each axis.
            this.Key = new QuadTreeNodeKey(-InitNodeDiv/2, -InitNodeDiv/2, InitNodeDiv/2 - 1, InitNodeDiv/2 - 1);
            this.Box = new Box2()
            {
                Min = new Vector2(-InitNodeDiv / 2 * MinNodeSize, -InitNodeDiv / 2 * MinNodeSize),
                Max = new Vector2(InitNodeDiv / 2 * MinNodeSize, InitNodeDiv / 2 * MinNodeSize)
            };
            // The four quadrants split at the origin and are registered at once, so later lookups
            // find them in AllNodes.
            this.Children = CreateChildren(this);
            AllNodes.Add(this.Key, this);
            NodeAdded?.Invoke(this, this);
            foreach (var item in this.Children)
            {
                AllNodes.Add(item.Key, item);

                NodeAdded?.Invoke(this, item);
            }
        }
        #endregion
        #region  IGlobalSpatialIndex 支持

        private void QuadTree_NodeAdded(object sender, QuadTreeNode e)
        {
            NodeAdded?.Invoke(sender, e);
        }

        /// <summary>
        /// When true, the methods here that check it return early; AddElementInNode and
        /// RemoveElementInNode do not check it.
        /// </summary>
        public bool IsDisabled { get; set; }
        #endregion

        #region 成员函数
        /// <summary>
        /// 添加根象限中和边界不完全相交的图元
        /// </summary>
        /// <param name="item"></param>
        public void Add(IBoundingBox item)
        {
            AddElement(item);
        }

        /// <summary>
        /// 全局添加，始终将图元添加到根对象（根象限）中
        /// </summary>
        /// <param name="item"></param>
        public void AddGlobal(IBoundingBox item)
        {
            AddElementInNode(item);
        }

        public void AddRange(IEnumerable<IBoundingBox> items)
        {
            AddElements(items);
        }

        public bool Remove(IBoundingBox item)
        {
            return RemoveElement(item);
        }

        public bool RemoveGlobal(IBoundingBox item)
        {
            // RemoveElementInNode returns the root itself, so the result is true whenever this
            // runs.
            return RemoveElementInNode(item) != null;
        }

        /// <summary>
        /// Uses oldBox to find the node, for an item whose box has changed since it was added.
        /// </summary>
        public bool Remove(IBoundingBox item, Box2 oldBox)
        {
            return RemoveElement(item, oldBox);
        }

        public void Update(IBoundingBox item, Box2 oldBox)
        {
            RestElement(item, oldBox);
        }

        public int RemoveRange(IEnumerable<IBoundingBox> items)
        {
            return RemoveElements(items);
        }

        public List<IBoundingBox> Search(Box2 queryBox, int maxCount = 0)
        {
            return FindElements(queryBox, maxCount, null);
        }



        /// <summary>
        /// 增大四叉树范围（范围扩大一倍，原子象限成为新子象限中靠近原点的部分）
        /// </summary>
        public void EnlargeScope()
        {
            if (IsDisabled)
            {
                return;
            }

            // The root's key is about to change, so its old entry is removed first and re-added
            // under the new key below.
            AllNodes.Remove(this.Key);
            // Keeps the old quadrants; each becomes the quarter of the matching new quadrant that
            // touches the origin.
            var halfNode = this.Children.Clone<QuadTreeNode>();
            //重新确定根象限
            this.Key = new QuadTreeNodeKey(this.Key.MinDivX * 2, this.Key.MinDivY *2, (this.Key.MaxDivX + 1)*2 - 1, (this.Key.MaxDivX + 1)*2 - 1);
            // Key and box double: with 2048 cells, (-1024,-1024,1023,1023) becomes
            // (-2048,-2048,2047,2047), and the box edges double likewise.
            this.Box = new Box2()
            {
                Min = new Vector2(this.Box.Min.X * 2, this.Box.Min.Y * 2),
                Max = new Vector2(this.Box.Max.X * 2, this.Box.Max.Y * 2)
            };
            // Fresh quadrants for the doubled root; apart from the old quadrant placed in each,
            // they start empty.
            this.Children = CreateChildren(this);
            //原右上角象限放到新右上角象限的左下角
            this.RightTop.Children[2] = halfNode[0];
            halfNode[0].Parent = this.RightTop;
            //原左上角象限放到新左上角象限的右下角
            this.LeftTop.Children[3] = halfNode[1];
            halfNode[1].Parent = this.LeftTop;
            //原左下角象限放到新左下角象限的右上角
            this.LeftBottom.Children[0] = halfNode[2];
            halfNode[2].Parent = this.LeftBottom;
            //原右下角象限放到新右下角象限的左上角
            this.RightBottom.Children[1] = halfNode[3];
            halfNode[3].Parent = this.RightBottom;

            AllNodes.Add(this.Key, this);

            NodeAdded?.Invoke(this, this);
            // Only quadrant keys not yet present are added and announced; the old quadrants keep
            // their AllNodes entries.
            foreach (var item in this.Children)
            {
                if (!AllNodes.ContainsKey(item.Key))
                {
                    AllNodes.Add(item.Key, item);

                    NodeAdded?.Invoke(this, item);
                }
            }
        }

        /// <summary>
        /// 添加多个图元
        /// </summary>
        /// <param name="elements"></param>
        public void AddElements(IEnumerable<IBoundingBox> elements)
        {
            if (elements == null)
            {
                return;
            }

            if (IsDisabled)
            {
                return;
            }

            foreach (var item in elements)
            {
                AddElement(item);
            }
        }

        /// <summary>
        /// 直接添加到根节点里
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public QuadTreeNode AddElementInNode(IBoundingBox element)
        {
            // Bypasses box placement and the IsDisabled check.
            this.Elements.Add(element);

            return this;
        }

        public QuadTreeNode RemoveElementInNode(IBoundingBox element)
        {
            this.Elements.Remove(element);

            return this;
        }

        public QuadTreeNode AddElement(IBoundingBox element)
        {
            if (element == null)
            {
                return null;
            }

            if (IsDisabled)
            {
                return null;
            }

            // Items with no box, an empty box or a NaN size cannot be placed in a cell, so they
            // are kept in the root's own list.
            if (element.BoundingBox == null || element.BoundingBox.IsEmpty())
            {
                this.Elements.Add(element);
                return this;
            }

            if (double.IsNaN(element.BoundingBox.Width) ||
                double.IsNaN(element.BoundingBox.Height))
            {
                this.Elements.Add(element);
                return this;
            }

            try
            {
                // TryBox may enlarge the root several times before answering; null means no single
                // node was found and the item goes to the root.
                var quadTreeNodeKey = TryBox(element.BoundingBox);
                if (quadTreeNodeKey != null)
                {
                    quadTreeNodeKey.Elements.Add(element);
                    return quadTreeNodeKey;
                }
                else
                {
                    this.Elements.Add(element);
                    return this;
                }
            }
            catch (Exception)
            {
                // Any exception during placement leaves the item unadded and returns null.
                return null;
            }
        }

        public bool RemoveElement(IBoundingBox element)
        {
            if (element == null)
            {
                return false;
            }

            if (IsDisabled)
            {
                return false;
            }

            // The NaN tests compare text from ToString; a box that is null or matches them is
            // searched only in the root's list, matching where AddElement keeps such items.
            if (element.BoundingBox == null ||
                element.BoundingBox.Width.ToString() == "NaN" ||
                element.BoundingBox.Height.ToString() == "NaN" ||
                element.BoundingBox.Max.ToString() == "NaN" ||
                element.BoundingBox.Min.ToString() == "NaN")
            {
                if (this.Elements.Contains(element))
                {
                    return this.Elements.Remove(element);
                }
                return false;
            }

            // The node is recomputed from the item's current box, so the item is found only if its
            // box is unchanged since it was added; the overload taking the old box covers moved
            // items.
            var quadTreeNodeKey = TryBox(element.BoundingBox);
            if (quadTreeNodeKey != null)
            {
                return quadTreeNodeKey.Elements.Remove(element);
            }
            else
            {
                return this.Elements.Remove(element);
            }
        }

        public bool RemoveElement(IBoundingBox element, Box2 box2)
        {
            if (element == null)
            {
                return false;
            }

            if (IsDisabled)
            {
                return false;
            }

            if (box2 == null ||
                box2.Width.ToString() == "NaN" ||
                box2.Height.ToString() == "NaN" ||
                box2.Max.ToString() == "NaN" ||
                box2.Min.ToString() == "NaN")
            {
                if (this.Elements.Contains(element))
                {
                    return this.Elements.Remove(element);
                }
                return false;
            }

            // The node comes from the old box, so the item is removed from where it was placed
            // before its box changed.
            var quadTreeNodeKey = TryBox(box2);
            if (quadTreeNodeKey != null)
            {
                if(quadTreeNodeKey.Elements.Contains(element)) 
                {
                    return quadTreeNodeKey.Elements.Remove(element);
                }
                return false;
            }
            else
            {
                return this.Elements.Remove(element);
            }
        }

        public void RestElement(IBoundingBox element, Box2 box)
        {
            // Re-adds with the current box only when removal by the old box succeeded; an item not
            // found there is neither removed nor added.
            if (RemoveElement(element, box)) 
            {
                AddElement(element);
            }
        }

        public int RemoveElements(IEnumerable<IBoundingBox> elements)
        {
            if (elements == null)
            {
                return 0;
            }

            if (IsDisabled)
            {
                return 0;
            }

            // Counts only items that RemoveElement actually removed.
            int count = 0;
            foreach (var item in elements)
            {
                if (RemoveElement(item))
                {
                    count++;
                }
            }

            return count;
        }

        public QuadTreeNode TryBox(Box2 bbox)
        {
            // An infinite diagonal makes the box unplaceable, so null is returned before any
            // enlarging.
            if(Math.Abs(bbox.Max.DistanceTo(bbox.Min)) > double.MaxValue)
            {
                return null;
            }

            if (IsDisabled)
            {
                return null;
            }
            int count = 0;
            while (true)
            {
                if (this.Box.ContainsBox(bbox))
                {
                    //找到对应的小四叉树
                    int minX = (int)Math.Floor(bbox.Min.X / MinNodeSize);
                    int minY = (int)Math.Floor(bbox.Min.Y / MinNodeSize);
                    // Min corner cell: with MinNodeSize 1000, a corner at (1500, -200) gives cell
                    // (1, -1), since Floor rounds negatives down.
                    var firstBoxKey = new QuadTreeNodeKey(minX, minY, minX, minY);
                    var firstNodePath = GetPathNodes(firstBoxKey);

                    // The max corner's cell is capped at the root's top cell, since a box reaching
                    // the root's upper edge, 1,024,000 by default, would give cell 1024 outside
                    // the key range.
                    int maxX = Math.Min((int)Math.Floor(bbox.Max.X / MinNodeSize), this.Key.MaxDivX);
                    int maxY = Math.Min((int)Math.Floor(bbox.Max.Y / MinNodeSize), this.Key.MaxDivY);
                    var secondBoxKey = new QuadTreeNodeKey(maxX, maxY, maxX, maxY);
                    var secondNodePath = GetPathNodes(secondBoxKey);

                    // Both paths run from a single-cell node up the Parent chain; the first
                    // position holding the same node in both lists gives the smallest node
                    // covering both corners, and so the whole box.
                    for (int i = 0; i < firstNodePath.Count; i++)
                    {
                        if (firstNodePath[i] == secondNodePath[i])
                        {
                            return firstNodePath[i];
                        }
                    }
                    return null;
                }
                else
                {
                    //四叉树包含范围过大，继续扩大四叉树包围盒
                    EnlargeScope();
                    count++;
                }
            }
        }

        /// <summary>
        /// Finds the single-cell node holding a point, creating it if needed and enlarging the root
        /// as required.
        /// </summary>
        public QuadTreeNode TryPoint(Vector2 point)
        {
            if (IsDisabled)
            {
                return null;
            }
            //超过16次防止死循环
            int count = 0;
            while (true)
            {
                if (count > 16)
                {
                    throw new Exception("size too large.");
                }
                if (this.Box.ContainsPoint(point))
                {
                    //找到对应的小四叉树
                    int minX = (int)Math.Floor(point.X / MinNodeSize);
                    int minY = (int)Math.Floor(point.Y / MinNodeSize);
                    var boxKey = new QuadTreeNodeKey(minX, minY, minX, minY);
                    var path = GetPathNodes(boxKey);
                    // The path's first node is the single cell holding the point.
                    return path.First();
                }
                else
                {
                    //四叉树包含范围过大，继续扩大四叉树包围盒
                    EnlargeScope();
                    count++;
                }
            }
        }

        #region
        /// <summary>
        /// 创建子象限 (四块子象限的顺序是右上角-左上角-左下角-右下角)
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private QuadTreeNode[] CreateChildren(QuadTreeNode node)
        {
            // Quadrants split at the origin: cell indices 0 and up form the right or top halves,
            // -1 and below the left or bottom halves, which agrees with Floor in TryBox and
            // TryPoint.
            var rightTop = new QuadTreeNode()
            {
                Parent = node,
                Key = new QuadTreeNodeKey(0, 0, node.Key.MaxDivX, node.Key.MaxDivY),
                Box = new Box2()
                {
                    Min = new Vector2(0, 0),
                    Max = new Vector2(node.Box.Max.X, node.Box.Max.Y)
                }
            };
            var leftTop = new QuadTreeNode()
            {
                Parent = node,
                Key = new QuadTreeNodeKey(node.Key.MinDivX, 0, -1, node.Key.MaxDivY),
                Box = new Box2()
                {
                    Min = new Vector2(node.Box.Min.X, 0),
                    Max = new Vector2(0, node.Box.Max.Y)
                }
            };
            var leftBottom = new QuadTreeNode()
            {
                Parent = node,
                Key = new QuadTreeNodeKey(node.Key.MinDivX, node.Key.MinDivY, -1, -1),
                Box = new Box2()
                {
                    Min = new Vector2(node.Box.Min.X, node.Box.Min.Y),
                    Max = new Vector2(0, 0)
                }
            };
            var rightBottom = new QuadTreeNode()
            {
                Parent = node,
                Key = new QuadTreeNodeKey(0, node.Key.MinDivY, node.Key.MaxDivX, -1),
                Box = new Box2()
                {
                    Min = new Vector2(0, node.Box.Min.Y),
                    Max = new Vector2(node.Box.Max.X, 0)
                }
            };

            return new QuadTreeNode[] { rightTop, leftTop, leftBottom, rightBottom };
        }

        /// <summary>
        /// 返回节点在子节点中的Key和在父节点中的象限索引
        /// </summary>
        /// <param name="key"></param>
        /// <param name="level"></param>
        /// <returns></returns>
        private (QuadTreeNodeKey, int) GetParentKey(QuadTreeNodeKey key, int level)
        {
            // At level L, bit 2^L of each index tells which half of the parent block the key lies
            // in; at level 0, cell (3,5,3,5) has all bits set, so it is the right-top child, index
            // 0.
            int totalDiv = (int)Math.Pow(2, level);
            int minX = ((key.MinDivX & totalDiv) > 0) ? 1 : 0;
            int minY = ((key.MinDivY & totalDiv) > 0) ? 1 : 0;
            int maxX = ((key.MaxDivX & totalDiv) > 0) ? 1 : 0;
            int maxY = ((key.MaxDivY & totalDiv) > 0) ? 1 : 0;

            // Min indices drop the bit and max indices gain it when clear, widening the key to the
            // aligned parent block: (3,5,3,5) gives (2,4,3,5); at level 1 that block has the x bit
            // set and the y bit clear, so it is the right-bottom child, index 3, of (0,4,3,7).
            // Negative indices work through two's complement: (-1,-1,-1,-1) lies in (-2,-2,-1,-1).
            int x1 = key.MinDivX - minX * totalDiv;
            int y1 = key.MinDivY - minY * totalDiv;
            int x2 = key.MaxDivX + ((maxX == 0) ? 1 : 0) * totalDiv;
            int y2 = key.MaxDivY + ((maxY == 0) ? 1 : 0) * totalDiv;

            int index = -1;

            if (minX == 0 && minY == 0 && maxX == 0 && maxY == 0)
            {
                index = 2;
            }
            else if (minX == 1 && minY == 0 && maxX == 1 && maxY == 0)
            {
                index = 3;
            }
            else if (minX == 0 && minY == 1 && maxX == 0 && maxY == 1)
            {
                index = 1;
            }
            else if (minX == 1 && minY == 1 && maxX == 1 && maxY == 1)
            {
                index = 0;
            }

            // A key whose min and max fall in different halves has no single quadrant and raises
            // an exception.
            if (index == -1)
            {
                throw new Exception("error");
            }

            return (new QuadTreeNodeKey(x1, y1, x2, y2), index);
        }

        /// <summary>
        /// Box from the inclusive key range: key (2,4,3,5) with MinNodeSize 1000 spans (2000,4000)
        /// to (4000,6000). The caller sets Parent.
        /// </summary>
        private QuadTreeNode CreateNodeByKey(QuadTreeNodeKey key) 
        {
            var node = new QuadTreeNode()
            {
                Key = key,
                Box = new Box2()
                {
                    Min = new Vector2(key.MinDivX * MinNodeSize, key.MinDivY * MinNodeSize),
                    Max = new Vector2((key.MaxDivX + 1) * MinNodeSize, (key.MaxDivY + 1) * MinNodeSize),
                }
            };

            return node;
        }

        /// <summary>
        /// Returns the node for key followed by each ancestor up to the root, creating and linking
        /// missing nodes first.
        /// </summary>
        private List<QuadTreeNode> GetPathNodes(QuadTreeNodeKey key)
        {
            bool isNew = false;

            if (!AllNodes.TryGetValue(key, out var currentNode))
            {
                isNew = true;

                currentNode = CreateNodeByKey(key);
                AllNodes.Add(key, currentNode);

                NodeAdded?.Invoke(this, currentNode);
            }

            // A new node is linked upward level by level: an existing parent block gets it in its
            // quadrant slot and the climb stops; otherwise the parent is created, registered and
            // announced, and the climb continues from it.
            if (isNew)
            {
                var tempNode = currentNode;
                int iLevel = 0;
                while (true)
                {
                    var parentKey = GetParentKey(key, iLevel);
                    if (AllNodes.TryGetValue(parentKey.Item1, out var node1))
                    {
                        node1.Children[parentKey.Item2] = tempNode;
                        tempNode.Parent = node1;
                        break;
                    }
                    else
                    {
                        var node2 = CreateNodeByKey(parentKey.Item1);
                        AllNodes.Add(parentKey.Item1, node2);

                        NodeAdded?.Invoke(this, node2);

                        node2.Children[parentKey.Item2] = tempNode;
                        tempNode.Parent = node2;

                        key = parentKey.Item1;
                        tempNode = node2;
                        iLevel++;
                    }
                }
            }

            var list = new List<QuadTreeNode>() { currentNode };
            var ancestorNode = currentNode;
            // The walk relies on every Parent chain reaching this root object.
            while (ancestorNode != this)
            {
                list.Add(ancestorNode.Parent);
                ancestorNode = ancestorNode.Parent;
            }

            return list;
        }
        #endregion
        #endregion
    }
}
