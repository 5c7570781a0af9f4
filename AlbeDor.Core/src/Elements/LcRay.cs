/*
 * Wraps a Ray2d curve as a drawing element and exposes its origin and direction as properties that
 * are written through numbered property ids. The setters go through SetProps to SetProp, which
 * lets the base class try each id first. For the ray's own ids, SetProp updates the ray between
 * before and after change events and then resets the bounding box. Scale and Rotate ask the curve
 * for a transformed curve and install it with SetCurve. A ray can be reported as crossing a
 * selection polygon but never as enclosed by one.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    public class LcRay : LcCurve2d
    {
        public Vector2 StartPoint
        {
            get => Ray.Origin;
            set => SetProps((PN_Start, value));
        }
        public Vector2 Direction
        {
            get => Ray.Direction;
            set => SetProps((PN_Direction, value));
        }
        /// <summary>
        /// This is null when Curve is not a Ray2d, and the two properties above then throw
        /// NullReferenceException.
        /// </summary>
        public Ray2d Ray => Curve as Ray2d;
        /// <summary>
        /// These ids are passed to SetProps and GetProp; the base class sees every id first, so
        /// these must not be ids it handles.
        /// </summary>
        public const int PN_Start = 10130;
        public const int PN_Direction = 10131;

        public LcRay() : base()
        {
            Type = BuiltinElementType.Ray;
            // The curve must exist before the two-argument constructor runs, because its setters
            // write into Ray.
            this.Curve = new Ray2d(null, null);
        }

        public LcRay(Vector2 start, Vector2 dir) : this()
        {
            StartPoint = start;
            Direction = dir;
        }

        /// <summary>
        /// Gives degrees from Math.Atan of Y/X, so the result lies between -90 and 90. Opposite
        /// directions share a value: (1,1) and (-1,-1) both give 45, and (-1,1) gives -45. Any
        /// direction with X equal to 0 returns 90.
        /// </summary>
        public double Angle
        {
            get
            {
                if (Direction.X != 0)
                {
                    return Math.Atan(Direction.Y / Direction.X) * 180 / Math.PI;
                }
                else
                {
                    return 90;
                }
            }
        }

        public override LcElement Clone()
        {
            // Needs a non-null Document, because the copy is created and initialised through it.
            var ray = Document.CreateObject<LcRay>();
            ray.Copy(this);
            ray.Initilize(Document);
            return ray;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // Ids that the base class accepts end here, without the bounding-box reset further
            // down.
            if (base.SetProp(propId, propVal))
            {
                return true;
            }
            switch (propId)
            {
                case PN_Start:
                    OnPropertyChangedBefore(nameof(StartPoint), StartPoint, propVal);
                    var StartPoint1 = StartPoint;
                    // A value that is not a Vector2 becomes null through the as cast.
                    Ray.Origin = propVal as Vector2;
                    OnPropertyChangedAfter(nameof(StartPoint), StartPoint1, StartPoint);
                    break;
                case PN_Direction:
                    OnPropertyChangedBefore(nameof(Direction), Direction, propVal);
                    var Direction1 = Direction;
                    Ray.Direction = propVal as Vector2;
                    OnPropertyChangedAfter(nameof(Direction), Direction1, Direction);
                    break;
                default:
                    return false;
            }
            // This is reached only for the two ray ids, after the origin or direction has changed.
            ResetBoundingBox();
            return true;
        }

        protected override object GetProp(int propId)
        {
            // A non-null base value is returned as is; the ray's own ids are looked at only when
            // the base returns null.
            object val = base.GetProp(propId);
            if (val != null)
            {
                return val;
            }
            switch (propId)
            {
                case PN_Start:
                    return StartPoint;
                case PN_Direction:
                    return Direction;
            }
            return null;
        }

        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            // The curve returns a new curve, and the as cast hands SetCurve null if that curve is
            // not a Ray2d.
            var curve = Curve.Scale(basePoint, scaleFactor) as Ray2d;
            SetCurve(curve);
            ResetBoundingBox();
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            var curve = Curve.Scale(scaleFactor, matrix3) as Ray2d;
            SetCurve(curve);
            ResetBoundingBox();
        }

        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            // This overload also passes the current BoundingBox to the curve's Scale.
            var curve = Curve.Scale(basePoint, scaleVector, BoundingBox) as Ray2d;
            SetCurve(curve);
            ResetBoundingBox();
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            var curve = Curve.Rotate(basePoint, rotateAngle) as Ray2d;
            SetCurve(curve);
            ResetBoundingBox();
        }

        public override Box2 GetBoundingBox()
        {
            // The far corner is the direction multiplied by double.MaxValue, used as a point on
            // its own rather than added to StartPoint; a direction of (0.6, 0.8) puts it near
            // (1.08e308, 1.44e308).
            Vector2 axisX = Direction * double.MaxValue;
            return new Box2().SetFromPoints(StartPoint, axisX);
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            return LcGeoUtils.IsPolygonIntersectRay(testPoly.Points, this);
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // A ray has no end, so no polygon can enclose it.
            return false;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add(nameof(StartPoint), StartPoint);
            dict.Add(nameof(Direction), Direction);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // These assignments go through the setters, so loading raises change events and resets
            // the bounding box.
            StartPoint = props.GetVector2(nameof(StartPoint));
            Direction = props.GetVector2(nameof(Direction));
        }
    }
}
