/*
 * Holds a hatch as an ordered list of boundary loops, each with a type value, edge curves and
 * associated object ids, plus seed points and an associative flag. appendLoop goes through
 * insertLoopAt, which moves the caller's edges into a list the loop owns. Copy, transformBy,
 * isEqualTo and isValid carry out the RegionEntity operations over the loops and seed points.
 */
namespace AlbeDor.MathLib.Hatch
{
    internal class DbHatch : RegionEntity
    {
        /// <summary>
        /// One boundary loop: its type flags, its edge curves and the ids of the objects it
        /// follows.
        /// </summary>
        private class HatchLoopData
        {
            public int LoopType;
            public CommonArray<Curve2d> Edges = new CommonArray<Curve2d>();
            public CommonArray<ObjectID> AssocObjIds = new CommonArray<ObjectID>();
        }

        /// <summary>
        /// List position is the loop index used by every accessor, so inserting or removing a loop
        /// shifts the indexes of all later loops.
        /// </summary>
        private readonly System.Collections.Generic.List<HatchLoopData> m_Loops = new System.Collections.Generic.List<HatchLoopData>();
        private readonly System.Collections.Generic.List<Point2d> m_SeedPoints = new System.Collections.Generic.List<Point2d>();
        private bool m_Associative;

        public bool associative() { return m_Associative; }

        public void setAssociative(bool isAssociative) { m_Associative = isAssociative; }

        public int numLoops() { return m_Loops.Count; }

        public int loopTypeAt(int loopIndex) { return m_Loops[loopIndex].LoopType; }

        /// <summary>
        /// Returns the loop's own edge list rather than a copy, so changes made through it alter
        /// the hatch.
        /// </summary>
        public CommonArray<Curve2d> getLoopAt(int loopIndex) { return m_Loops[loopIndex].Edges; }

        /// <summary>
        /// Passing m_Loops.Count as the index makes the insert an append.
        /// </summary>
        public void appendLoop(int loopType, ref CommonArray<Curve2d> edges)
        {
            insertLoopAt(m_Loops.Count, loopType, ref edges);
        }

        /// <summary>
        /// loopIndex may run from 0 to numLoops(); List.Insert throws ArgumentOutOfRangeException
        /// outside that range. The edges go into a new list, so later additions to or removals from
        /// the caller's list do not reach the loop.
        /// </summary>
        public void insertLoopAt(int loopIndex, int loopType, ref CommonArray<Curve2d> edges)
        {
            var loop = new HatchLoopData { LoopType = loopType };
            loop.Edges.append(edges);
            m_Loops.Insert(loopIndex, loop);
        }

        /// <summary>
        /// Removing a loop drops its associated object ids with it.
        /// </summary>
        public void removeLoopAt(int loopIndex) { m_Loops.RemoveAt(loopIndex); }

        /// <summary>
        /// Appends to ids without clearing it first, so any elements already in ids stay at the
        /// front.
        /// </summary>
        public void getAssocObjIdsAt(int loopIndex, ref CommonArray<ObjectID> ids)
        {
            ids.append(m_Loops[loopIndex].AssocObjIds);
        }

        /// <summary>
        /// The loop gets a fresh list holding the elements of ids, so the caller's list is not kept
        /// as the loop's list.
        /// </summary>
        public void setAssocObjIdsAt(int loopIndex, CommonArray<ObjectID> ids)
        {
            m_Loops[loopIndex].AssocObjIds = new CommonArray<ObjectID>();
            m_Loops[loopIndex].AssocObjIds.append(ids);
        }

        public int numSeedPoints() { return m_SeedPoints.Count; }

        public Point2d getSeedPointAt(int index) { return m_SeedPoints[index]; }

        public void appendSeedPoint(Point2d point) { m_SeedPoints.Add(point); }

        /// <summary>
        /// Edges and seed points are cloned one by one before being stored. The associated ids go
        /// through setAssocObjIdsAt, which fills a new list with the same elements.
        /// </summary>
        public override RegionEntity Copy()
        {
            var copy = new DbHatch { m_Associative = m_Associative };
            foreach (var loop in m_Loops)
            {
                var edges = new CommonArray<Curve2d>();
                foreach (var edge in loop.Edges) edges.append(edge.Clone());
                copy.insertLoopAt(copy.numLoops(), loop.LoopType, ref edges);
                // The loop just inserted sits at the end, so its index is numLoops() - 1.
                copy.setAssocObjIdsAt(copy.numLoops() - 1, loop.AssocObjIds);
            }
            foreach (var seed in m_SeedPoints) copy.m_SeedPoints.Add((Point2d)seed.Clone());
            return copy;
        }

        /// <summary>
        /// Same loops (type and edge count) and seed points.
        /// </summary>
        public override bool isEqualTo(RegionEntity entity, CommonTol tol = null)
        {
            // Only loop types, edge counts and seed points are compared. The associative flag, the
            // associated ids and the edge geometry do not affect the result.
            var other = entity as DbHatch;
            if (other == null || other.m_Loops.Count != m_Loops.Count || other.m_SeedPoints.Count != m_SeedPoints.Count) return false;
            for (int i = 0; i < m_Loops.Count; i++)
            {
                if (m_Loops[i].LoopType != other.m_Loops[i].LoopType || m_Loops[i].Edges.Count != other.m_Loops[i].Edges.Count) return false;
            }
            for (int i = 0; i < m_SeedPoints.Count; i++)
            {
                // Seed points must match pairwise in stored order, and tol is passed on as given,
                // even when null.
                if (!RegionUtil.point2dIsEqualTo(m_SeedPoints[i], other.m_SeedPoints[i], tol)) return false;
            }
            return true;
        }

        public override void transformBy(RegionMatrix2D matrix)
        {
            // The matrix is converted once and then applied in place to every edge and seed point.
            var m = matrix.AsMatrix3();
            foreach (var loop in m_Loops)
            {
                foreach (var edge in loop.Edges) edge.TransformBy(m);
            }
            foreach (var seed in m_SeedPoints) seed.TransformBy(m);
        }

        /// <summary>
        /// Valid when every loop has at least one edge.
        /// </summary>
        public override bool isValid(CommonTol tol = null)
        {
            // A hatch with no loops passes this check.
            foreach (var loop in m_Loops)
            {
                if (loop.Edges.Count == 0) return false;
            }
            return true;
        }

        public enum GradientPatternType
        {
            kPreDefinedGradient = 0,
            kUserDefinedGradient = 1
        }


        public enum HatchEdgeType
        {
            kNone = 0,		//!< None.
            kLine = 1,
            kCirArc = 2,
            kEllArc = 3,
            kSpline = 4
        }


        /// <summary>
        /// Flag values are powers of two so a loop type can combine several of them with bitwise
        /// OR.
        /// </summary>
        public enum HatchLoopType
        {
            kDefault = 0,

            kExternal = 1,
            kPolyline = 2,
            kDerived = 4,
            kTextbox = 8,		//!< 8
            kOutermost = 16,		//!< 16
            kNotClosed = 32,		//!< 32
            kSelfIntersecting = 64,		//!< 64
            kTextIsland = 128,		//!< 128
            kDuplicate = 256,		//!< 256
            kIsAnnotative = 512,
            kDoesNotSupportScale = 1024,
            kForceAnnoAllVisible = 2048,
            kOrientToPaper = 4096,
            kIsAnnotativeBlock = 8192
        };


        public enum HatchObjectType
        {
            kHatchObject = 0,
            kGradientObject = 1
        };


        public enum HatchPatternType
        {
            kUserDefined = 0,
            kPreDefined = 1,
            kCustomDefined = 2
        }


        public enum HatchStyle
        {
            kNormal = 0,
            kOuter = 1,
            kIgnore = 2
        }
    }
}
