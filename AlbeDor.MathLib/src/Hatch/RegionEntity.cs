/*
 * Abstract base for the hatch region's 2D geometry objects. Each concrete subclass must supply
 * copying, tolerance-based equality, matrix transformation and validity. The translate, rotate,
 * scale and mirror helpers each build a RegionMatrix2D and send it through the single abstract
 * transformBy, so a subclass only has to implement the matrix case to support all four.
 */
using System;

namespace AlbeDor.MathLib.Hatch;

internal abstract class RegionEntity
{
    /// <summary>
    /// Kind tags reported by type() and tested by isKindOf; the base itself reports and matches
    /// only kEntity.
    /// </summary>
    public enum Type
    {
        kEntity,
        kCurve,
        kBoundBlock,
        kPointEnt,
        kLinearEnt,
        kLine,
        kLineSeg,
        kRay,
        kCircArc,
        kEllipArc,
        kCubicSplineCurve,
        kSplineEnt,
        kNurbCurve,
        kPolyline,
        kCompositeCurve,
        kOffsetCurve,
        kCurveCurveInt,
        kPosition,
        kPointOnCurve,
        kExternalCurve
    }

    protected RegionEntity()
    {
    }

    protected RegionEntity(RegionEntity entity)
    {

    }

    public abstract RegionEntity Copy();

    /// <summary>
    /// Both copy operators are empty in the base: CopyOperator returns this unchanged and
    /// SelfCopyOperator does nothing.
    /// </summary>
    protected RegionEntity CopyOperator(RegionEntity source)
    {
        return this;
    }
    protected void SelfCopyOperator(RegionEntity source)
    {
    }

    public virtual void CopyFrom(RegionEntity pEntity)
    {
    }

    public virtual bool isKindOf(Type entityType)
    {
        return entityType == Type.kEntity;
    }

    public virtual Type type()
    {
        return Type.kEntity;
    }

    /// <summary>
    /// Two nulls compare equal and one null compares unequal; otherwise the result is the left
    /// operand's isEqualTo with its default tolerance, so this is value equality, not reference
    /// identity.
    /// </summary>
    public static bool operator ==(RegionEntity s, RegionEntity entity)
    {
        if (s is null)
        {
            return entity is null;
        }

        if (entity is null)
        {
            return s is null;
        }

        return s.isEqualTo(entity);
    }

    public static bool operator !=(RegionEntity s, RegionEntity entity)
    {
        return !(s == entity);
    }

    public virtual void translateBy(RegionVector2D vector)
    {
        var matrix = new RegionMatrix2D();
        matrix.setToTranslation(vector);
        transformBy(matrix);
    }

    public virtual void rotateBy(double angle, RegionPoint2D pivot = null)
    {
        var matrix = new RegionMatrix2D();
        matrix.setToRotation(angle, pivot);
        transformBy(matrix);
    }

    public virtual void scaleBy(double scaleFactor, RegionPoint2D centerPoint = null)
    {
        var matrix = new RegionMatrix2D();
        matrix.setToScaling(scaleFactor, centerPoint);
        transformBy(matrix);
    }

    public virtual void mirror(RegionLine line)
    {
        var matrix = new RegionMatrix2D();
        matrix.setToMirroring(line);
        transformBy(matrix);
    }

    /// <summary>
    /// The base answer is false for every point; only an override can report a point as lying on
    /// the entity.
    /// </summary>
    public virtual bool isOn(RegionPoint2D point, CommonTol tol)
    {
        return false;
    }

    public virtual bool isComplexEntity()
    {
        return true;
    }

    public virtual void fireChangeNotification()
    {
    }


    public virtual bool isObject()
    {
        return false;
    }

    public abstract bool isEqualTo(RegionEntity entity, CommonTol tol = null);

    public abstract void transformBy(RegionMatrix2D matrix);

    public abstract bool isValid(CommonTol tol = null);
}
