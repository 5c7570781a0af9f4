/*
 * Declares the abstract interface of a quadtree that stores AppData items, each of which reports
 * its own extents and whether it is enclosed by or disjoint from a query box. The tree itself
 * exposes tolerance and depth settings and insert, remove and query members, all left to a
 * subclass. Items carry a reference count that callers adjust. createObject builds a
 * RegionQuadtreeImpl over the given range.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    internal abstract class RegionQuadTree
    {

      public abstract class AppData
      {
        /// <summary>
        /// Starts at zero and changes only through increaseCount and decreaseCount; nothing in this
        /// class acts on its value.
        /// </summary>
        private int m_RefCount;

        /// <summary>
        /// The default returns the same instance, so copies share the data object unless a subclass
        /// overrides this.
        /// </summary>
        public virtual RegionQuadTree.AppData copy()
        {
          return this;
        }

        /// <summary>
        /// True only when the item overlaps the extents without lying entirely inside them, meaning
        /// it crosses the boundary of the box.
        /// </summary>
        public virtual bool isIntersect(RegionExtents extents)
        {
          return !this.isDisjoint(extents) && !this.isEnclosedBy(extents);
        }

        protected AppData()
        {
        }

        private AppData(RegionQuadTree.AppData source)
        {
          this.SelfCopyOperator(source);
        }

        private void SelfCopyOperator(RegionQuadTree.AppData source)
        {
        }

        /// <summary>
        /// Items that do not override this throw InvalidOperationException when asked for a
        /// location.
        /// </summary>
        public virtual RegionPoint2D location()
        {
          throw new InvalidOperationException();
        }

        public virtual void increaseCount()
        {
          ++this.m_RefCount;
        }

        public virtual void decreaseCount()
        {
          --this.m_RefCount;
        }

        public int refCount()
        {
          return this.m_RefCount;
        }

        public abstract bool isEnclosedBy(RegionExtents extents);

        public abstract bool isDisjoint(RegionExtents extents);

        public abstract RegionExtents extents();
      }

      public abstract class Node
      {
        protected Node()
        {
        }

        public abstract void getData(ref CommonArray<RegionQuadTree.AppData> data);

        public abstract bool isEmpty();

        public abstract RegionExtents extents();
      }

      protected RegionQuadTree()
      {
      }

      public abstract RegionQuadTree copy();

      public abstract void setTolerance(CommonTol tol);

      public abstract CommonTol tolerance();

      public abstract void setDepth(int minDepth, int maxDepth);

      public abstract int minDepth();

      public abstract int maxDepth();

      public abstract bool insertData(RegionQuadTree.AppData pData);

      public abstract RegionQuadTree.AppData removeData(RegionPoint2D location);

      public abstract RegionQuadTree.AppData getData(RegionPoint2D location);

      public abstract void getData(RegionExtents extents, ref CommonArray<RegionQuadTree.AppData> appData);

      public abstract void getLeafNodeData(ref CommonArray<RegionQuadTree.Node> leaveNodes);

      public abstract RegionQuadTree.AppData getClosestData(
        RegionPoint2D location,
        ref double? radius);

      public abstract RegionExtents extents();

      /// <summary>
      /// The default depths of 2 and 30 are passed straight through to the implementation.
      /// </summary>
      public static RegionQuadTree createObject(
        RegionExtents range,
        int minDepth = 2,
        int maxDepth = 30)
      {
        return new RegionQuadtreeImpl(range, minDepth, maxDepth);
      }
    }
}
