/*
 * Wraps an optional 2D point as a position entity, reporting kPosition as both its type and its
 * kind. A null point means the position is unset: isValid and isOn return false, transformBy does
 * nothing, and getPoint hands out a fresh default point. The set overloads and copying write into
 * the existing point object when there is one and create it otherwise.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    internal class RegionPosition : RegionPointEnt
    {
      /// <summary>
      /// The point stays null until a constructor or set supplies one.
      /// </summary>
      private RegionPoint2D m_pPoint;

      public RegionPosition()
      {
      }

      public RegionPosition(RegionPosition source)
      {
        this.SelfCopyOperator(source);
      }

      public RegionPosition(RegionPoint2D point)
      {
        this.m_pPoint = new RegionPoint2D(point);
      }

      public RegionPosition(double x, double y)
      {
        this.m_pPoint = new RegionPoint2D(x, y);
      }

      public void SelfCopyOperator(RegionPosition source)
      {
        if ((object) source == (object) this)
          return;
        base.SelfCopyOperator((RegionPointEnt) source);
        // When the source has no point this one's point is cleared too; otherwise set copies the
        // coordinates.
        if (!(source.m_pPoint != null))
        {
          if (!(this.m_pPoint != null))
            return;
          this.m_pPoint = null;
        }
        else
          this.set(source.m_pPoint);
      }

      public RegionPosition CopyOperator(RegionPosition source)
      {
        this.SelfCopyOperator(source);
        return this;
      }

      public override bool isKindOf(RegionEntity.Type entityType)
      {
        return entityType == RegionEntity.Type.kPosition || base.isKindOf(entityType);
      }

      public override RegionEntity.Type type()
      {
        return RegionEntity.Type.kPosition;
      }

      public override RegionEntity Copy()
      {
        return new RegionPosition(this);
      }

      /// <summary>
      /// Only RegionPosition sources are accepted; any other entity type throws
      /// InvalidCastException rather than being converted.
      /// </summary>
      public override void CopyFrom(RegionEntity pEntity)
      {
        RegionPosition regionPosition = pEntity as RegionPosition;
        if (regionPosition == null)
          throw new InvalidCastException();
        this.SelfCopyOperator(regionPosition);
      }

      /// <summary>
      /// Accepts only entities of kind kPosition that are also RegionPosition instances, then
      /// compares the points within the given tolerance or the global one.
      /// </summary>
      public override bool isEqualTo(RegionEntity entity, CommonTol tol = null)
      {
        if (tol == null)
          tol = CommonTol.GlobalTol();
        if (!entity.isKindOf(RegionEntity.Type.kPosition))
          return false;
        RegionPosition regionPosition = entity as RegionPosition;
        if (!(regionPosition != null))
          return false;
        if (this.m_pPoint != null)
          return this.m_pPoint.isEqualTo(regionPosition.point2d(), tol);
        return this.m_pPoint != null && regionPosition.m_pPoint != null;
      }

      public override void transformBy(RegionMatrix2D matrix)
      {
        if (!(this.m_pPoint != null))
          return;
        this.m_pPoint.transformBy(matrix);
      }

      public override bool isOn(RegionPoint2D point, CommonTol tol = null)
      {
        if (tol == null)
          tol = CommonTol.GlobalTol();
        return this.m_pPoint != null && this.m_pPoint.isEqualTo(point, tol);
      }

      public override bool isComplexEntity()
      {
        return false;
      }

      public override bool isValid(CommonTol tol = null)
      {
        return this.m_pPoint != null;
      }

      public void set(RegionPoint2D point)
      {
        if (this.m_pPoint != null)
          this.m_pPoint.SelfCopyOperator(point);
        else
          this.m_pPoint = new RegionPoint2D(point);
      }

      public void set(double x, double y)
      {
        if (this.m_pPoint != null)
          this.m_pPoint.set(x, y);
        else
          this.m_pPoint = new RegionPoint2D(x, y);
      }

      /// <summary>
      /// Returns the stored instance itself when present, so callers share it; a missing point
      /// gives a new default point on each call.
      /// </summary>
      protected override RegionPoint2D getPoint()
      {
        if (!(this.m_pPoint != null))
          return new RegionPoint2D();
        return this.m_pPoint;
      }
    }
}
