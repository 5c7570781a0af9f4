/*
 * A parallelogram region given by a base point and two edge vectors, with corners base, base+d0,
 * base+d0+d1 and base+d1. When both edges are zero or parallel to their own axis, the block is a
 * box and queries use cached axis-aligned extents. Otherwise points are mapped into a local frame
 * from getECS, where the block is the rectangle from the origin to the two edge lengths.
 * m_bExtentsValid guards that cache: the set paths and transformBy rebuild it, and getExtents
 * throws when it is stale.
 */
namespace AlbeDor.MathLib.Hatch
{
    class RegionBoundBlock : RegionEntity
    {
        //
        // Methods
        //
        private bool m_bIsValid;

        /// <summary>
        /// Along with m_bIsValid, which stays false until a set or a copy of a valid block, this
        /// decides what queries may do. getExtents and everything that reads through it throw
        /// InvalidOperationException while this is false.
        /// </summary>
        private bool m_bExtentsValid;

        private RegionExtents getExtents()
        {
            if (!m_bExtentsValid)
                throw new System.InvalidOperationException();
            return new RegionExtents(m_Extents);
        }

        private void calcExtents()
        {
            // Takes the axis-aligned bounds of the four corners, so a rotated block caches its
            // enclosing box.
            RegionPoint2D[] vertices = new RegionPoint2D[4];
            getVertices(ref vertices);
            m_Extents = new RegionExtents();
            for (int i = 0; i < 4; i++)
                m_Extents.extend(vertices[i]);
        }

        private RegionMatrix2D getECS()
        {
            // Unit axes come from the edge vectors. When one edge is zero length, its axis is
            // derived from the other: the standard axis if codirectional, otherwise a
            // perpendicular from perpVector. With both zero, the world axes are used.
            RegionVector2D normai = new RegionVector2D(m_Dir[0]);
            RegionVector2D normaj = new RegionVector2D(m_Dir[1]);
            if (!normai.isZeroLength() && !normaj.isZeroLength())
            {
                normai.normalize();
                normaj.normalize();
            }
            else if (!normai.isZeroLength())
            {
                normai.normalize();
                if (normai.isCodirectionalTo(RegionVector2D.kXAxis()))
                    normaj = RegionVector2D.kYAxis();
                else
                    normaj = normai.perpVector();
            }
            else if (!normaj.isZeroLength())
            {
                normaj.normalize();
                if (normaj.isCodirectionalTo(RegionVector2D.kYAxis()))
                    normai = RegionVector2D.kXAxis();
                else
                    normai = -normaj.perpVector();
            }
            else
            {
                normai = RegionVector2D.kXAxis();
                normaj = RegionVector2D.kYAxis();
            }
            return new RegionMatrix2D(m_BasePoint, normai, normaj);
        }

        private RegionExtents getECSExtents()
        {
            // Local-frame box from the origin, using the length of each edge vector.
            return new RegionExtents(
                new RegionPoint2D(0.0, 0.0),
                new RegionPoint2D(m_Dir[0].length(), m_Dir[1].length()));
        }

        private void destoryExtents()
        {
            m_bExtentsValid = false;
        }

        //
        // Block Region Data
        //
        private RegionPoint2D m_BasePoint = new RegionPoint2D();
        private RegionVector2D[] m_Dir = {new RegionVector2D(),
									   new RegionVector2D() };
        private RegionExtents m_Extents = new RegionExtents();

        private void getVertices(ref RegionPoint2D[] vertices)
        {
            if (!m_bIsValid)
                return;
            // For base (0,0), d0=(2,0), d1=(0,1), the corners are (0,0), (2,0), (2,1), (0,1).
            vertices[0] = new RegionPoint2D(m_BasePoint);
            vertices[1] = vertices[0] + m_Dir[0];
            vertices[2] = vertices[1] + m_Dir[1];
            vertices[3] = vertices[0] + m_Dir[1];
        }

        public void SelfCopyOperator(RegionBoundBlock entity)
        {
            // The cache is copied only when it is valid in the source; otherwise this block keeps
            // its own flag, which the copy constructor clears beforehand.
            if (!ReferenceEquals(this, entity))
            {
                base.CopyOperator(entity);
                m_BasePoint = new RegionPoint2D(entity.m_BasePoint);
                m_Dir[0] = new RegionVector2D(entity.m_Dir[0]);
                m_Dir[1] = new RegionVector2D(entity.m_Dir[1]);
                m_bIsValid = entity.m_bIsValid;
                if (entity.m_bExtentsValid)
                {
                    m_Extents = new RegionExtents(entity.m_Extents);
                    m_bExtentsValid = true;
                }
            }
        }

        public RegionBoundBlock CopyOperator(RegionBoundBlock entity)
        {
            SelfCopyOperator(entity);
            return this;
        }

        public RegionBoundBlock()
        {
            m_bExtentsValid = false;
            m_bIsValid = false;
        }

        public RegionBoundBlock(RegionBoundBlock entity)
        {
            m_bExtentsValid = false;
            SelfCopyOperator(entity);
        }

        public RegionBoundBlock(RegionExtents extents)
        {

            // If set throws, the cache flag is cleared before the exception is rethrown.
            try
            {
                set(extents);
            }
            catch (System.Exception)
            {
                destoryExtents();
                throw;
            }
        }

        public RegionBoundBlock(RegionPoint2D point1, RegionPoint2D point2)
        {

            try
            {
                set(point1, point2);

            }
            catch (System.Exception)
            {
                destoryExtents();
                throw;
            }
        }

        public RegionBoundBlock(RegionPoint2D b, RegionVector2D dir1, RegionVector2D dir2)
        {

            try
            {
                set(b, dir1, dir2);

            }
            catch (System.Exception)
            {
                destoryExtents();
                throw;
            }
        }

        public override bool isKindOf(RegionEntity.Type entityType)
        {
            return entityType == Type.kBoundBlock ||
                base.isKindOf(entityType);
        }

        public override RegionEntity.Type type()
        {
            return Type.kBoundBlock;
        }

        public override RegionEntity Copy()
        {
            return new RegionBoundBlock(this);
        }

        public override void CopyFrom(RegionEntity pEntity)
        {
            SelfCopyOperator(pEntity as RegionBoundBlock);
        }

        public override bool isEqualTo(RegionEntity entity, CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            // Types are compared before the cast, so a different kind of entity gives false.
            if (type() != entity.type())
                return false;

            RegionBoundBlock block = entity as RegionBoundBlock;
            if (block == null)
            {
                throw new System.InvalidCastException();
            }

            if (m_bIsValid != block.m_bIsValid)
                return false;
            if (block == null || (this.isBox() != block.isBox()))
                return false;

            // Compares the stored representation, not the covered area: the same rectangle
            // described from another corner, or with swapped edges, is not equal.
            return block.m_BasePoint.isEqualTo(m_BasePoint, tol) &&
                block.m_Dir[0].isEqualTo(m_Dir[0], tol) &&
                block.m_Dir[1].isEqualTo(m_Dir[1], tol);
        }

        public override void transformBy(RegionMatrix2D matrix)
        {
            if (!m_bIsValid)
                return;

            // The cache is rebuilt because a transform can rotate the block, and its old
            // axis-aligned bounds no longer fit.
            destoryExtents();

            m_BasePoint.transformBy(matrix);
            m_Dir[0].transformBy(matrix);
            m_Dir[1].transformBy(matrix);
            calcExtents();
            m_bExtentsValid = true;
        }

        public override bool isOn(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            if (!m_bIsValid)
                return false;
            // A box tests the point against the boundary of its cached extents. A rotated block
            // moves the point into the local frame first.
            if (isBox())
                return getExtents().isOnExtents(point, tol.equalPoint());
            RegionMatrix2D m2ecs = getECS().inverse();
            RegionPoint2D pointx = new RegionPoint2D(point);
            pointx.transformBy(m2ecs);
            return getECSExtents().isOnExtents(pointx, tol.equalPoint());
        }

        public override bool isValid(CommonTol tol = null) { return m_bIsValid; }

        public override bool isComplexEntity()
        {
            return false;
        }

        public void getMinMaxPoints(ref RegionPoint2D minPoint, ref RegionPoint2D maxPoint)
        {
            RegionExtents extents = getExtents();
            minPoint = extents.minPoint();
            maxPoint = extents.maxPoint();
        }

        public void get(ref RegionPoint2D b, ref RegionVector2D dir1, ref RegionVector2D dir2)
        {
            b = new RegionPoint2D(m_BasePoint);
            dir1 = new RegionVector2D(m_Dir[0]);
            dir2 = new RegionVector2D(m_Dir[1]);
        }

        public void set(RegionExtents extents)
        {
            // Validity follows the extents, but the cache is marked valid either way. Example:
            // extents (1,2)-(4,6) give base (1,2), d0=(3,0), d1=(0,4).
            m_bIsValid = extents.isValid();
            m_Extents = new RegionExtents(extents);
            m_bExtentsValid = true;
            m_BasePoint = m_Extents.minPoint();
            m_Dir[0].set(m_Extents.maxPoint().x - m_BasePoint.x, 0.0);
            m_Dir[1].set(0.0, m_Extents.maxPoint().y - m_BasePoint.y);
            // If adding each edge back to the base does not reproduce the maximum within 1e-9, the
            // extents are clipped to ±1e25 and the base and edges are rebuilt. This can happen
            // when coordinates are too large for the subtraction to stay exact.
            if (!CommonTol.EqualDouble(m_BasePoint.x + m_Dir[0].x, m_Extents.maxPoint().x,
                1.0e-9) || !CommonTol.EqualDouble(
                m_BasePoint.y + m_Dir[1].y, m_Extents.maxPoint().y, 1.0e-9))
            {
                m_Extents = m_Extents.intersectWith(new RegionExtents(
                    new RegionPoint2D(-1.0e25, -1.0e25), new RegionPoint2D(1.0e25, 1.0e25)));
                m_BasePoint = m_Extents.minPoint();
                m_Dir[0].set(m_Extents.maxPoint().x - m_BasePoint.x, 0.0);
                m_Dir[1].set(0.0, m_Extents.maxPoint().y - m_BasePoint.y);
            }
        }

        public void set(RegionPoint2D point1, RegionPoint2D point2)
        {
            set(new RegionExtents(point1, point2));
        }

        public void set(RegionPoint2D b, RegionVector2D dir1, RegionVector2D dir2)
        {
            // Any two edge vectors are accepted, so the block may be rotated or skewed; the cache
            // is rebuilt from its corners.
            destoryExtents();
            m_BasePoint = new RegionPoint2D(b);
            m_Dir[0] = new RegionVector2D(dir1);
            m_Dir[1] = new RegionVector2D(dir2);
            m_bIsValid = true;
            calcExtents();
            m_bExtentsValid = true;
        }

        public RegionPoint2D center()
        {
            // Equals base + (d0+d1)/2, the midpoint of the diagonal: base (0,0), d0=(4,0),
            // d1=(0,2) gives (2,1).
            return (m_BasePoint + m_BasePoint + m_Dir[0] + m_Dir[1]) / 2.0;
        }

        public void extend(RegionPoint2D point)
        {
            // An invalid block becomes a single-point block at point.
            if (!m_bIsValid)
            {
                set(point, point);
                return;
            }
            RegionExtents extents;
            if (isBox())
            {
                // Example: base (0,0), d0=(2,0), d1=(0,1) and point (3,-1) give base (0,-1),
                // d0=(3,0), d1=(0,2).
                extents = new RegionExtents(m_BasePoint, m_BasePoint + m_Dir[0] + m_Dir[1]);
                extents.extend(point);
                set(extents.minPoint(), extents.maxPoint());
            }
            else
            {
                // The point enters the local frame through the inverse of getECS, and the local
                // rectangle grows to include it. set turns the result into a local box, and
                // transformBy with the earlier getECS matrix maps it back and rebuilds the cache.
                RegionMatrix2D m2ecs = getECS();
                RegionMatrix2D m2wcs = m2ecs.inverse();
                RegionPoint2D pointx = new RegionPoint2D(point);
                pointx.transformBy(m2wcs);
                extents = getECSExtents();
                extents.extend(pointx);
                set(extents);
                transformBy(m2ecs);
            }
        }

        public void swell(double distance)
        {
            if (!m_bIsValid)
                return;
            RegionExtents extents;
            if (isBox())
            {
                extents = getExtents();
                extents.swell(distance);
                set(extents.minPoint(), extents.maxPoint());
            }
            else
            {
                // The margin is applied to the local rectangle, so it is measured along the
                // block's own edges before the result is mapped back.
                RegionMatrix2D m2ecs = getECS();
                RegionMatrix2D m2wcs = m2ecs.inverse();
                extents = getECSExtents();
                extents.swell(distance);
                set(extents);
                transformBy(m2ecs);
            }
        }

        public bool contains(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            if (!m_bIsValid)
                return false;
            if (isBox())
                return getExtents().contains(point, tol.equalPoint());
            // Projects point-base onto each edge's normal() and requires each projection to lie
            // within [-equalReal, edge length + equalReal].
            RegionVector2D vec = point - m_BasePoint;
            RegionVector2D normal = m_Dir[0].normal();
            double d = vec.dotProduct(normal);
            if (d < -tol.equalReal() || d > m_Dir[0].length() + tol.equalReal())
                return false;
            normal = m_Dir[1].normal();
            d = vec.dotProduct(normal);
            if (d < -tol.equalReal() || d > m_Dir[1].length() + tol.equalReal())
                return false;
            return true;
        }

        public bool isDisjoint(RegionBoundBlock block, CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            if (!m_bIsValid)
                return false;
            // Only the axis-aligned caches are compared, so rotated blocks are judged by their
            // enclosing boxes, and both caches must be valid.
            RegionExtents extA = getExtents();
            RegionExtents extB = block.getExtents();
            return extA.isDisjoint(extB, tol.equalPoint());
        }

        public bool isSwelled()
        {
            return m_Extents.isSwelledExtents();
        }

        public bool isBox()
        {
            // A zero-length edge passes its axis test, so a block with both edges zero counts as a
            // box.
            if (!m_Dir[0].isZeroLength() && !m_Dir[0].isParallelTo(RegionVector2D.kXAxis()))
                return false;
            if (!m_Dir[1].isZeroLength() && !m_Dir[1].isParallelTo(RegionVector2D.kYAxis()))
                return false;
            return true;
        }

        public void setToBox(bool bSetToBox)
        {
            if (!m_bIsValid)
                return;
            // Passing true replaces the block with its axis-aligned enclosing box and drops any
            // rotation; false changes nothing.
            if (bSetToBox)
            {
                if (!m_bExtentsValid)
                    calcExtents();
                set(m_Extents);
            }
        }

        public RegionExtents asExtents()
        {
            // Reads through getExtents, so it throws when the cache is stale.
            RegionPoint2D minPoint = new RegionPoint2D(), maxPoint = new RegionPoint2D();
            getMinMaxPoints(ref minPoint, ref maxPoint);
            return new RegionExtents(minPoint, maxPoint);
        }
    }
}
