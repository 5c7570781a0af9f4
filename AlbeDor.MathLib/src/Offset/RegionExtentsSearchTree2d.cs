/*
 * Bounding-box hierarchy over a list of 2D extents, used to find which stored extents overlap a
 * box, contain a point, satisfy a predicate, or overlap the entries of a second tree. Nodes and
 * leaves live in two lists and refer to each other by index: a node whose Leaf is -1 is internal
 * with two children, otherwise Leaf indexes a leaf holding up to three indices into the extents
 * list. Build splits the indices recursively at the median along the longer axis of each node's
 * box. Every query descends from root node 0 and skips any subtree whose box fails the test, and
 * results are indices into the extents list given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib.Hatch;

namespace AlbeDor.MathLib.Offset
{
    /// <summary>
    /// 区间搜索树
    /// 用于快速查找与查询区间相交的所有区间
    /// </summary>
    internal class RegionExtentsSearchTree2d
    {
        /// <summary>
        /// A node with at most this many extents becomes a leaf; leaf arrays get one extra slot,
        /// which stays -1 and ends the element list.
        /// </summary>
        private const int TREE_MAX_LEAF_ELEMS = 3;
        /// <summary>
        /// -1 marks an internal node (no leaf), an empty leaf slot and a missing child or parent.
        /// </summary>
        private const int TREE_BAD_NODE = -1;
        private const int TREE_ROOT_NODE = 0;
        
        private int _adds;
        private int _max;
        private List<Leaf> _leaves = new List<Leaf>();
        private List<Node> _nodes = new List<Node>();
        private List<RegionExtents> _extents = new List<RegionExtents>();
        
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public RegionExtentsSearchTree2d()
        {
            // An empty tree is a root node pointing at leaf 0, which holds no elements, with empty
            // extents, so every query finds nothing.
            _leaves.Add(new Leaf());
            _nodes.Add(new Node());
            _nodes[0].Reset(0);
        }
        
        /// <summary>
        /// 构造函数 - 包含一个区间
        /// </summary>
        public RegionExtentsSearchTree2d(RegionExtents extents)
        {
            // With _leaves still empty, Build makes the root a leaf at index 0 holding extents 0.
            _extents.Add(extents);
            _nodes.Add(new Node());
            List<int> ids = new List<int> { 0 };
            Build(ids, 0);
            _adds = 0;
            _max = _extents.Count;
        }
        
        /// <summary>
        /// 构造函数 - 包含多个区间
        /// </summary>
        public RegionExtentsSearchTree2d(List<RegionExtents> extentsList)
        {
            // Builds on a new list, so later changes to the caller's list don't alter the tree.
            _extents = new List<RegionExtents>(extentsList);
            _nodes.Add(new Node());
            
            List<int> ids = new List<int>();
            for (int i = 0; i < _extents.Count; ++i)
            {
                ids.Add(i);
            }
            Build(ids, 0);
            // Build returns at once for no ids and leaves the root without a leaf, so the empty
            // layout of the default constructor is set up here.
            if (_extents.Count == 0)
            {
                _leaves.Add(new Leaf());
                _nodes[0].Reset(0);
            }
            _adds = 0;
            _max = _extents.Count;
        }
        
        /// <summary>
        /// 清空搜索树
        /// </summary>
        public RegionExtentsSearchTree2d Clear()
        {
            // Returns the tree to the same empty layout as the default constructor and returns
            // this for chaining.
            _max = 0;
            _adds = 0;
            _extents.Clear();
            _nodes.Clear();
            _nodes.Add(new Node());
            _nodes[0].Reset(0);
            _leaves.Clear();
            _leaves.Add(new Leaf());
            return this;
        }
        
        /// <summary>
        /// 查找与指定区间相交的所有索引
        /// </summary>
        public bool Find(RegionExtents extents, List<int> indices, double tolerance = 0.0)
        {
            // The caller's list is cleared first, so it holds only this query's matches; the
            // result is true when at least one index was found.
            indices.Clear();
            FindRecursive(TREE_ROOT_NODE, extents, indices, tolerance);
            return indices.Count > 0;
        }
        
        /// <summary>
        /// 查找包含指定点的所有索引
        /// </summary>
        public bool Find(RegionPoint2D point, List<int> indices, double tolerance = 0.0)
        {
            indices.Clear();
            FindRecursive(TREE_ROOT_NODE, point, indices, tolerance);
            return indices.Count > 0;
        }
        
        /// <summary>
        /// 查找满足条件的所有索引
        /// </summary>
        public bool Find(Func<RegionExtents, bool> condition, List<int> indices)
        {
            // The predicate also prunes nodes by their union box, so it must hold for a node
            // whenever it holds for any extents below it; otherwise matches in that subtree are
            // missed.
            indices.Clear();
            FindRecursive(TREE_ROOT_NODE, condition, indices);
            return indices.Count > 0;
        }
        
        /// <summary>
        /// 判断指定区间与树中所有区间是否不相交
        /// </summary>
        public bool IsDisjoint(RegionExtents extents, double tolerance = 0.0)
        {
            // Stops at the first stored extents that meets the query, so it can answer without
            // visiting the whole tree.
            return IsDisjointRecursive(TREE_ROOT_NODE, extents, tolerance);
        }
        
        /// <summary>
        /// 查找与另一棵树中所有区间相交的所有索引
        /// </summary>
        public bool Find(RegionExtentsSearchTree2d otherTree, List<Tuple<int, int>> indexPairs, double tolerance = 0.0)
        {
            // Each pair is (index in this tree, index in otherTree), with one pair for each
            // overlapping combination.
            indexPairs.Clear();
            FindRecursive(TREE_ROOT_NODE, otherTree, TREE_ROOT_NODE, indexPairs, tolerance);
            return indexPairs.Count > 0;
        }
        
        /// <summary>
        /// 获取区间在指定坐标轴上的中心
        /// </summary>
        private double GetCenterCoord(RegionExtents extents, int coord)
        {
            // Midpoint on one axis; e.g. with min 2 and max 6 on that axis, the center is 4.
            return (extents.minPoint()[coord] + extents.maxPoint()[coord]) * 0.5;
        }
        
        /// <summary>
        /// 构建搜索树
        /// </summary>
        private void Build(List<int> ids, int nodeIdx)
        {
            if (ids.Count == 0)
                return;
            
            // The node's box is the union of all extents below it, which is what lets queries skip
            // the subtree.
            _nodes[nodeIdx].CalculateExtents(_extents, ids);
            
            if (ids.Count <= TREE_MAX_LEAF_ELEMS)
            {
                _nodes[nodeIdx].Leaf = _leaves.Count;
                _leaves.Add(new Leaf(ids));
                return;
            }
            
            // Splits along the axis where the node's box is longest: for a box from (0,0) to
            // (10,2) the diagonal is (10,2), the largest element is at index 0, and ids are sorted
            // by their x centers.
            int coordIdx = _nodes[nodeIdx].Extents.diagonal().LargestElement();
            ids.Sort((a, b) => GetCenterCoord(_extents[a], coordIdx).CompareTo(GetCenterCoord(_extents[b], coordIdx)));
            
            // The left half takes the floor of half: 7 ids split into 3 and 4, and the 4 split
            // again into 2 and 2, so no leaf holds more than 3 ids.
            int newRangeSize = ids.Count / 2;
            
            var rangeForLeft = ids.GetRange(0, newRangeSize);
            var rangeForRight = ids.GetRange(newRangeSize, ids.Count - newRangeSize);
            
            _nodes[nodeIdx].Leaf = TREE_BAD_NODE;
            // Children go at the end of the node list, so their indices are the current count and
            // the one after; the left subtree is built in full before the right, and its nodes
            // take the indices that follow.
            int leftIdx = _nodes.Count;
            int rightIdx = leftIdx + 1;
            _nodes[nodeIdx].Children[0] = leftIdx;
            _nodes[nodeIdx].Children[1] = rightIdx;
            _nodes.Add(new Node());
            _nodes.Add(new Node());
            _nodes[leftIdx].Parent = nodeIdx;
            _nodes[rightIdx].Parent = nodeIdx;
            
            Build(rangeForLeft, leftIdx);
            Build(rangeForRight, rightIdx);
        }
        
        /// <summary>
        /// 递归查找与指定区间相交的区间
        /// </summary>
        private void FindRecursive(int nodeIdx, RegionExtents queryExtents, List<int> indices, double tolerance)
        {
            var node = _nodes[nodeIdx];
            // If the query misses this node's union box, it misses every extents below it.
            if (queryExtents.isDisjoint(node.Extents, tolerance))
                return;
            
            if (node.Leaf == TREE_BAD_NODE)
            {
                FindRecursive(node.Children[0], queryExtents, indices, tolerance);
                FindRecursive(node.Children[1], queryExtents, indices, tolerance);
                return;
            }
            
            var leaf = _leaves[node.Leaf];
            // Slots holding -1 are empty and skipped.
            for (int i = 0; i <= TREE_MAX_LEAF_ELEMS; ++i)
            {
                int index = leaf.Elements[i];
                if (index != -1 && !queryExtents.isDisjoint(_extents[index], tolerance))
                {
                    indices.Add(index);
                }
            }
        }
        
        /// <summary>
        /// 递归查找包含指定点的区间
        /// </summary>
        private void FindRecursive(int nodeIdx, RegionPoint2D point, List<int> indices, double tolerance)
        {
            var node = _nodes[nodeIdx];
            // A point outside a node's box can't lie inside any extents below it.
            if (!node.Extents.contains(point, tolerance))
                return;
            
            if (node.Leaf == TREE_BAD_NODE)
            {
                FindRecursive(node.Children[0], point, indices, tolerance);
                FindRecursive(node.Children[1], point, indices, tolerance);
                return;
            }
            
            var leaf = _leaves[node.Leaf];
            for (int i = 0; i <= TREE_MAX_LEAF_ELEMS; ++i)
            {
                int index = leaf.Elements[i];
                if (index != -1 && _extents[index].contains(point, tolerance))
                {
                    indices.Add(index);
                }
            }
        }
        
        /// <summary>
        /// 递归查找满足条件的区间
        /// </summary>
        private void FindRecursive(int nodeIdx, Func<RegionExtents, bool> condition, List<int> indices)
        {
            var node = _nodes[nodeIdx];
            if (!condition(node.Extents))
                return;
            
            if (node.Leaf == TREE_BAD_NODE)
            {
                FindRecursive(node.Children[0], condition, indices);
                FindRecursive(node.Children[1], condition, indices);
                return;
            }
            
            var leaf = _leaves[node.Leaf];
            for (int i = 0; i <= TREE_MAX_LEAF_ELEMS; ++i)
            {
                int index = leaf.Elements[i];
                if (index != -1 && condition(_extents[index]))
                {
                    indices.Add(index);
                }
            }
        }
        
        /// <summary>
        /// 递归判断区间是否不相交
        /// </summary>
        private bool IsDisjointRecursive(int nodeIdx, RegionExtents queryExtents, double tolerance)
        {
            var node = _nodes[nodeIdx];
            if (queryExtents.isDisjoint(node.Extents, tolerance))
                return true;
            
            if (node.Leaf == TREE_BAD_NODE)
            {
                // 递归检查左右子节点：任一相交则返回 false
                if (!IsDisjointRecursive(node.Children[0], queryExtents, tolerance))
                    return false;
                return IsDisjointRecursive(node.Children[1], queryExtents, tolerance);
            }
            else
            {
                // 叶子节点：检查是否有相交的区间
                var leaf = _leaves[node.Leaf];
                for (int i = 0; i <= TREE_MAX_LEAF_ELEMS; ++i)
                {
                    int index = leaf.Elements[i];
                    if (index != -1)
                    {
                        if (!queryExtents.isDisjoint(_extents[index], tolerance))
                            return false;
                    }
                }
                // 叶子节点与查询区间不相交
                return true;
            }
        }
        
        /// <summary>
        /// 递归查找与另一棵树中所有区间相交的区间
        /// </summary>
        private void FindRecursive(int nodeIdx, RegionExtentsSearchTree2d otherTree, int otherNodeIdx, 
            List<Tuple<int, int>> indexPairs, double tolerance)
        {
            var node = _nodes[nodeIdx];
            var otherNode = otherTree._nodes[otherNodeIdx];
            // Descends both trees together and prunes whenever the two current boxes don't meet.
            if (node.Extents.isDisjoint(otherNode.Extents, tolerance))
                return;
            // When both nodes are internal, all four child pairings are tried; when only one is,
            // only that side descends while the other stays at its node.
            if (node.Leaf == TREE_BAD_NODE && otherNode.Leaf == TREE_BAD_NODE)
            {
                FindRecursive(node.Children[0], otherTree, otherNode.Children[0], indexPairs, tolerance);
                FindRecursive(node.Children[0], otherTree, otherNode.Children[1], indexPairs, tolerance);
                FindRecursive(node.Children[1], otherTree, otherNode.Children[0], indexPairs, tolerance);
                FindRecursive(node.Children[1], otherTree, otherNode.Children[1], indexPairs, tolerance);
                return;
            }
            if (node.Leaf == TREE_BAD_NODE)
            {
                FindRecursive(node.Children[0], otherTree, otherNodeIdx, indexPairs, tolerance);
                FindRecursive(node.Children[1], otherTree, otherNodeIdx, indexPairs, tolerance);
                return;
            }
            if (otherNode.Leaf == TREE_BAD_NODE)
            {
                FindRecursive(nodeIdx, otherTree, otherNode.Children[0], indexPairs, tolerance);
                FindRecursive(nodeIdx, otherTree, otherNode.Children[1], indexPairs, tolerance);
                return;
            }
            
            var leaf = _leaves[node.Leaf];
            var otherLeaf = otherTree._leaves[otherNode.Leaf];
            // Leaf elements are filled from the front, so the first -1 ends each list and the
            // loops can break there.
            for (int i = 0; i <= TREE_MAX_LEAF_ELEMS; ++i)
            {
                int index1 = leaf.Elements[i];
                if (index1 == -1)
                    break;
                for (int j = 0; j <= TREE_MAX_LEAF_ELEMS; ++j)
                {
                    int index2 = otherLeaf.Elements[j];
                    if (index2 == -1)
                        break;
                    if (!_extents[index1].isDisjoint(otherTree._extents[index2], tolerance))
                    {
                        indexPairs.Add(new Tuple<int, int>(index1, index2));
                    }
                }
            }
        }
        
        /// <summary>
        /// 叶子节点
        /// </summary>
        private class Leaf
        {
            public int[] Elements { get; private set; }
            
            public Leaf()
            {
                Reset();
            }
            
            public Leaf(List<int> ids)
            {
                Reset();
                // At most three ids are stored, and Build creates a leaf only for three ids or
                // fewer.
                for (int i = 0; i < Math.Min(ids.Count, TREE_MAX_LEAF_ELEMS); ++i)
                {
                    Elements[i] = ids[i];
                }
            }
            
            /// <summary>
            /// 重置为空白叶子节点
            /// </summary>
            public void Reset()
            {
                // Four slots for three elements, so even a full leaf ends with -1.
                Elements = new int[TREE_MAX_LEAF_ELEMS + 1];
                for (int i = 0; i <= TREE_MAX_LEAF_ELEMS; ++i)
                {
                    Elements[i] = TREE_BAD_NODE;
                }
            }
            
            /// <summary>
            /// 返回叶子节点中的元素数量
            /// </summary>
            public int Size()
            {
                // Counts slots up to the first -1; a leaf from Build holds at most three.
                for (int i = 0; i <= TREE_MAX_LEAF_ELEMS; ++i)
                {
                    if (Elements[i] == TREE_BAD_NODE)
                    {
                        return i;
                    }
                }
                return TREE_MAX_LEAF_ELEMS + 1;
            }
        }
        
        /// <summary>
        /// 树节点
        /// </summary>
        private class Node
        {
            public RegionExtents Extents { get; set; }
            public int Parent { get; set; }
            public int Leaf { get; set; }
            public int[] Children { get; private set; }
            
            public Node()
            {
                Reset();
            }
            
            public void Reset(int leaf = TREE_BAD_NODE)
            {
                // Only a node reset as a leaf gets empty extents here; an internal node's box is
                // set by CalculateExtents during Build.
                Parent = TREE_BAD_NODE;
                Children = new int[2] { TREE_BAD_NODE, TREE_BAD_NODE };
                Leaf = leaf;
                if (Leaf != TREE_BAD_NODE)
                {
                    Extents = new RegionExtents();
                }
            }
            
            /// <summary>
            /// 计算包含该节点下所有区间的总区间
            /// </summary>
            public void CalculateExtents(List<RegionExtents> extents, List<int> idsForExtents)
            {
                // Starts from empty extents and unites every listed extents into it.
                Extents = new RegionExtents();
                foreach (int id in idsForExtents)
                {
                    Extents.uniteWith(extents[id]);
                }
            }
        }
    }
}
