/*
 * Keeps an axis-aligned 2D bounding box as a min and a max corner, with the operations a hatch
 * region needs: growing it by points, vectors or other boxes, intersecting, transforming,
 * projecting onto a direction and testing points or boxes against it. An empty box is encoded by
 * invalidate(), which sets the min corner to 1e25 and the max corner to -1e25. With those values
 * isValid fails, and the first extend replaces both corners. Most mutators return this for
 * chaining and clear the recorded swell size, so an extend, set or union after a swell erases that
 * record. Box2 converts to and from it implicitly.
 */
using AlbeDor.MathLib;

namespace AlbeDor.MathLib.Hatch;

internal class RegionExtents
{
    private RegionPoint2D m_MinPoint = new RegionPoint2D();
    private RegionPoint2D m_MaxPoint = new RegionPoint2D();
    /// <summary>
    /// Distance of the last swell, kept so isSwelledExtents and lastSwellSize can report it; zero
    /// means the box is not swelled.
    /// </summary>
    private double m_SwellSize;

    /// <summary>
    /// Starts empty (invalid), not as a zero-sized box at the origin.
    /// </summary>
    public RegionExtents()
    {
        m_SwellSize = 0.0;
        invalidate();
    }

    public RegionExtents(Box2 ext)
    {
        SelfCopyOperator(ext);
    }

    public RegionExtents(RegionExtents source)
    {
        SelfCopyOperator(source);
    }
    public RegionExtents(RegionPoint2D minPoint, RegionPoint2D maxPoint)
    {
        m_SwellSize = 0.0;
        set(minPoint, maxPoint);
    }

    public static implicit operator Box2(RegionExtents obj)
    {
        return new Box2(obj.m_MinPoint.Ops(), obj.m_MaxPoint.Ops());
    }

    public static implicit operator RegionExtents(Box2 obj)
    {
        return new RegionExtents(obj);
    }

    /// <summary>
    /// Grows this box in place to cover both boxes and returns it; uniteWith below returns a new
    /// box and leaves this one alone. If this box is empty and the other is valid, the other is
    /// copied; if the other is empty, the corners stay as they are. The swell record is cleared in
    /// every case.
    /// </summary>
    public RegionExtents unitedWith(RegionExtents extents)
    {
        if (isValid() && extents.isValid())
        {
            for (int i = 0; i < 2; i++)
            {
                if (extents.m_MinPoint[i] < m_MinPoint[i])
                {
                    m_MinPoint[i] = extents.m_MinPoint[i];
                }

                if (extents.m_MaxPoint[i] > m_MaxPoint[i])
                {
                    m_MaxPoint[i] = extents.m_MaxPoint[i];
                }
            }
        }
        else if (extents.isValid())
        {
            SelfCopyOperator(extents);
        }

        m_SwellSize = 0.0;
        return this;
    }

    /// <summary>
    /// When neither box is valid the result is a fresh empty box.
    /// </summary>
    public RegionExtents uniteWith(RegionExtents extents)
    {
        RegionExtents result = new RegionExtents();
        if (isValid() && extents.isValid())
        {
            for (int i = 0; i < 2; i++)
            {
                if (extents.m_MinPoint[i] < m_MinPoint[i])
                {
                    result.m_MinPoint[i] = extents.m_MinPoint[i];
                }
                else
                {
                    result.m_MinPoint[i] = m_MinPoint[i];
                }

                if (extents.m_MaxPoint[i] > m_MaxPoint[i])
                {
                    result.m_MaxPoint[i] = extents.m_MaxPoint[i];
                }
                else
                {
                    result.m_MaxPoint[i] = m_MaxPoint[i];
                }
            }
        }
        else if (extents.isValid())
        {
            result = new RegionExtents(extents);
        }

        return result;
    }

    /// <summary>
    /// Returns a new box, which is empty unless both boxes are valid and not disjoint within tol.
    /// The containment shortcuts return a copy of the inner box. Otherwise each axis takes the
    /// larger min and the smaller max, so (0,0)-(4,4) with (2,1)-(6,3) gives (2,1)-(4,3).
    /// </summary>
    public RegionExtents intersectWith(RegionExtents extents, double tol = 0.0)
    {
        RegionExtents result = new RegionExtents();
        if (isValid() && extents.isValid() && !isDisjoint(extents, tol))
        {
            if (contains(extents, tol))
            {
                result = new RegionExtents(extents);
            }
            else if (extents.contains(this, tol))
            {
                result = new RegionExtents(this);
            }
            else
            {
                for (int i = 0; i < 2; i++)
                {
                    if (m_MinPoint[i] < extents.m_MinPoint[i])
                    {
                        result.m_MinPoint[i] = extents.m_MinPoint[i];
                    }
                    else
                    {
                        result.m_MinPoint[i] = m_MinPoint[i];
                    }

                    if (m_MaxPoint[i] > extents.m_MaxPoint[i])
                    {
                        result.m_MaxPoint[i] = extents.m_MaxPoint[i];
                    }
                    else
                    {
                        result.m_MaxPoint[i] = m_MaxPoint[i];
                    }
                }
            }
        }

        return result;
    }

    public RegionExtents transformBy(RegionMatrix2D transform)
    {
        if (isValid())
        {
            // getVertices writes into elements 1 and 2 in place, so they must already exist.
            // invalidate then empties the box, so extending by each transformed corner yields the
            // axis-aligned box around the transformed rectangle, which after a rotation is larger
            // than the original.
            RegionPoint2D[] vertices =
            [
                new RegionPoint2D(), new RegionPoint2D(), new RegionPoint2D(), new RegionPoint2D()
            ];
            getVertices(ref vertices);
            invalidate();
            for (int i = 0; i < 4; i++)
            {
                vertices[i].transformBy(transform);
                extend(vertices[i]);
            }
        }

        return this;
    }

    /// <summary>
    /// Moves both corners by the same vector, so the size and the swell record are kept.
    /// </summary>
    public RegionExtents translateBy(RegionVector2D vector)
    {
        if (isValid())
        {
            var transform = new RegionMatrix2D();
            transform.setToTranslation(vector);
            m_MinPoint.transformBy(transform);
            m_MaxPoint.transformBy(transform);
        }

        return this;
    }

    /// <summary>
    /// Stores copies, so later changes to the caller's points do not move this box; nothing checks
    /// that min lies below max.
    /// </summary>
    public RegionExtents set(RegionPoint2D minPoint, RegionPoint2D maxPoint)
    {
        m_MinPoint = new RegionPoint2D(minPoint);
        m_MaxPoint = new RegionPoint2D(maxPoint);
        m_SwellSize = 0.0;
        return this;
    }

    public RegionPoint2D minPoint()
    {
        return new RegionPoint2D(m_MinPoint);
    }

    public RegionPoint2D maxPoint()
    {
        return new RegionPoint2D(m_MaxPoint);
    }

    /// <summary>
    /// Unlike minPoint and maxPoint, these return the live corner objects, so writing through them
    /// changes the box directly.
    /// </summary>
    public RegionPoint2D minPointRef()
    {
        return m_MinPoint;
    }

    public RegionPoint2D maxPointRef()
    {
        return m_MaxPoint;
    }

    /// <summary>
    /// The order is min, (max.x, min.y), (min.x, max.y), max. An empty box leaves the array
    /// untouched.
    /// </summary>
    public void getVertices(ref RegionPoint2D[] vertices)
    {
        if (!isValid())
        {
            return;
        }

        vertices[0] = new RegionPoint2D(m_MinPoint);
        vertices[1].x = m_MaxPoint.x;
        vertices[1].y = m_MinPoint.y;
        vertices[2].x = m_MinPoint.x;
        vertices[2].y = m_MaxPoint.y;
        vertices[3] = new RegionPoint2D(m_MaxPoint);
    }

    /// <summary>
    /// Returns the range of the corners projected onto the unit form of vector, that is, their dot
    /// products with it. A direction matching +X or +Y within the global vector tolerance takes the
    /// x or y range directly. Otherwise, for direction (0.6, 0.8) and box (0,0)-(10,5), the corner
    /// projections are 0, 4, 6 and 10, giving [0, 10]. An empty box yields [0, 0].
    /// </summary>
    public RegionInterval minMaxAlong(RegionVector2D vector)
    {
        RegionInterval result = new RegionInterval(0.0, 0.0);
        if (isValid())
        {
            CommonTol cur = CommonTol.GlobalTol();
            RegionVector2D direction = vector.normal();
            RegionVector2D xDiff = RegionVector2D.kXAxis() - direction;
            RegionVector2D yDiff = RegionVector2D.kYAxis() - direction;
            if (xDiff.length() < cur.equalVector())
            {
                result.set(m_MinPoint.x, m_MaxPoint.x);
            }
            else if (yDiff.length() < cur.equalVector())
            {
                result.set(m_MinPoint.y, m_MaxPoint.y);
            }
            else
            {
                double minX = direction.x * m_MinPoint.x;
                double lower;
                double upper;
                
                double minY = direction.y * m_MinPoint.y;
                lower = upper = minX + minY;
                
                double maxY = direction.y * m_MaxPoint.y;
                double projection = minX + maxY;
                // This first comparison can set either end, since lower and upper start equal.
                if (projection < lower)
                {
                    lower = projection;
                }
                else
                {
                    upper = projection;
                }

                double maxX = direction.x * m_MaxPoint.x;
                projection = maxX + minY;
                if (projection < lower)
                {
                    lower = projection;
                }

                if (projection > upper)
                {
                    upper = projection;
                }

                projection = maxX + maxY;
                if (projection < lower)
                {
                    lower = projection;
                }

                if (projection > upper)
                {
                    upper = projection;
                }

                result.set(lower, upper);
            }
        }

        return result;
    }

    /// <summary>
    /// On an empty box both corners become copies of the point, giving a zero-size valid box.
    /// </summary>
    public RegionExtents extend(RegionPoint2D point)
    {
        if (isValid())
        {
            for (int i = 0; i < 2; i++)
            {
                if (m_MinPoint[i] > point[i])
                {
                    m_MinPoint[i] = point[i];
                }

                if (m_MaxPoint[i] < point[i])
                {
                    m_MaxPoint[i] = point[i];
                }
            }
        }
        else
        {
            m_MinPoint = new RegionPoint2D(point);
            m_MaxPoint = new RegionPoint2D(point);
        }

        m_SwellSize = 0.0;
        return this;
    }

    public RegionExtents extend(RegionVector2D vector)
    {
        if (isValid())
        {
            // Copies of the corners, so the second extend reads the original maxPoint even
            // after the first has moved the live corner.
            RegionPoint2D minPoint = new RegionPoint2D(m_MinPoint);
            RegionPoint2D maxPoint = new RegionPoint2D(m_MaxPoint);
            extend(minPoint + vector);
            extend(maxPoint + vector);
            m_SwellSize = 0.0;
        }

        return this;
    }

    /// <summary>
    /// Only a positive distance on a valid box has any effect; the distance is recorded for
    /// lastSwellSize.
    /// </summary>
    public RegionExtents swell(double distance)
    {
        if (isValid() && distance > 0.0)
        {
            m_MinPoint -= distance;
            m_MaxPoint += distance;
            m_SwellSize = distance;
        }

        return this;
    }

    public double lastSwellSize()
    {
        return m_SwellSize;
    }

    /// <summary>
    /// Both contains overloads skip the validity check and widen this box by tol on every side.
    /// </summary>
    public bool contains(RegionPoint2D point, double tol = 0.0)
    {
        return point[0] >= m_MinPoint[0] - tol && point[0] <= m_MaxPoint[0] + tol && point[1] >= m_MinPoint[1] - tol && point[1] <= m_MaxPoint[1] + tol;
    }

    public bool contains(RegionExtents extents, double tol = 0.0)
    {
        return extents.m_MinPoint.x >= m_MinPoint.x - tol && extents.m_MinPoint.y >= m_MinPoint.y - tol && extents.m_MaxPoint.x <= m_MaxPoint.x + tol && extents.m_MaxPoint.y <= m_MaxPoint.y + tol;
    }

    /// <summary>
    /// True when the boxes touch or overlap but the other box is not inside this one; the
    /// containment test here uses no tolerance.
    /// </summary>
    public bool isOverlap(RegionExtents extents, double tol = 0.0)
    {
        if (!isValid() || !extents.isValid())
        {
            return false;
        }

        return !contains(extents) && !isDisjoint(extents, tol);
    }

    /// <summary>
    /// Two boxes are disjoint when one box's min lies beyond the other's max plus tol on either
    /// axis; an empty box is never reported disjoint.
    /// </summary>
    public bool isDisjoint(RegionExtents extents, double tol = 0.0)
    {
        if (!isValid() || !extents.isValid())
        {
            return false;
        }

        return m_MinPoint[0] > extents.m_MaxPoint[0] + tol || m_MinPoint[1] > extents.m_MaxPoint[1] + tol || extents.m_MinPoint[0] > m_MaxPoint[0] + tol || extents.m_MinPoint[1] > m_MaxPoint[1] + tol;
    }

    public RegionPoint2D center()
    {
        return RegionPoint2D.middlePoint(m_MinPoint, m_MaxPoint);
    }

    public RegionVector2D diagonal()
    {
        return m_MaxPoint - m_MinPoint;
    }

    public double diagonalLength()
    {
        return !isValid() ? 0.0 : (m_MaxPoint - m_MinPoint).length();
    }

    public RegionInterval xInterval()
    {
        return new RegionInterval(m_MinPoint.x, m_MaxPoint.x);
    }

    public RegionInterval yInterval()
    {
        return new RegionInterval(m_MinPoint.y, m_MaxPoint.y);
    }

    /// <summary>
    /// True when the point lies within tol of any of the four edges, with each edge limited to the
    /// box's span widened by tol.
    /// </summary>
    public bool isOnExtents(RegionPoint2D point, double tol = 0.0)
    {
        if (!isValid())
        {
            return false;
        }

        if (CommonTol.EqualDouble(m_MinPoint[0], point[0], tol) && point[1] >= m_MinPoint[1] - tol && point[1] <= m_MaxPoint[1] + tol)
        {
            return true;
        }

        if (CommonTol.EqualDouble(m_MaxPoint[0], point[0], tol) && point[1] >= m_MinPoint[1] - tol && point[1] <= m_MaxPoint[1] + tol)
        {
            return true;
        }

        if (CommonTol.EqualDouble(m_MinPoint[1], point[1], tol) && point[0] >= m_MinPoint[0] - tol && point[0] <= m_MaxPoint[0] + tol)
        {
            return true;
        }

        if (CommonTol.EqualDouble(m_MaxPoint[1], point[1], tol) && point[0] >= m_MinPoint[0] - tol && point[0] <= m_MaxPoint[0] + tol)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A strict interior test: the box is shrunk by tol on every side, so points on or near an edge
    /// are excluded.
    /// </summary>
    public bool isInExtents(RegionPoint2D point, double tol = 0.0)
    {
        return isValid() && point.x > m_MinPoint.x + tol && point.x < m_MaxPoint.x - tol && point.y > m_MinPoint.y + tol && point.y < m_MaxPoint.y - tol;
    }

    /// <summary>
    /// A positive tol lets a slightly inverted box count as valid; the invalidate sentinels fail
    /// for any tol under 2e25.
    /// </summary>
    public bool isValid(double tol = 0.0)
    {
        return !(m_MinPoint.x > m_MaxPoint.x + tol) && !(m_MinPoint.y > m_MaxPoint.y + tol);
    }

    /// <summary>
    /// Compares corner by corner within tol; the == operator uses tol 0, so it demands exact
    /// corners.
    /// </summary>
    public bool isEqualTo(RegionExtents extents, double tol = 0.0)
    {
        if (m_MinPoint.x < extents.m_MinPoint.x - tol || m_MinPoint.x > extents.m_MinPoint.x + tol || m_MaxPoint.x < extents.m_MaxPoint.x - tol || m_MaxPoint.x > extents.m_MaxPoint.x + tol || m_MinPoint.y < extents.m_MinPoint.y - tol || m_MinPoint.y > extents.m_MinPoint.y + tol || m_MaxPoint.y < extents.m_MaxPoint.y - tol || m_MaxPoint.y > extents.m_MaxPoint.y + tol)
        {
            return false;
        }

        return true;
    }

    public bool isSwelledExtents()
    {
        // Returns true when the stored swell size is not zero within 1e-10.
        return !CommonTol.isZero(m_SwellSize, 1e-10);
    }

    public static bool operator ==(RegionExtents lhs, RegionExtents rhs)
    {
        if (lhs is null)
        {
            return rhs is null;
        }

        if (rhs is null)
        {
            return lhs is null;
        }

        return lhs.isEqualTo(rhs);
    }

    public static bool operator !=(RegionExtents lhs, RegionExtents rhs)
    {
        return !(lhs == rhs);
    }

    public RegionExtents CopyOperator(Box2 ext)
    {
        m_SwellSize = 0.0;
        m_MinPoint = new RegionPoint2D(ext.Min);
        m_MaxPoint = new RegionPoint2D(ext.Max);
        return this;
    }

    /// <summary>
    /// Loading from a Box2 clears the swell record, while copying another RegionExtents below keeps
    /// its swell size.
    /// </summary>
    public void SelfCopyOperator(Box2 ext)
    {
        m_SwellSize = 0.0;
        m_MinPoint = new RegionPoint2D(ext.Min);
        m_MaxPoint = new RegionPoint2D(ext.Max);
    }

    public void SelfCopyOperator(RegionExtents ext)
    {
        m_SwellSize = ext.m_SwellSize;
        m_MinPoint = new RegionPoint2D(ext.m_MinPoint);
        m_MaxPoint = new RegionPoint2D(ext.m_MaxPoint);
    }

    /// <summary>
    /// The inverted sentinels make isValid false and let the next extend or union replace the
    /// corners.
    /// </summary>
    public void invalidate()
    {
        m_MinPoint[0] = m_MinPoint[1] = 1e+25;
        m_MaxPoint[0] = m_MaxPoint[1] = -1e+25;
        m_SwellSize = 0.0;
    }
}
