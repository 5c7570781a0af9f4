/*
 * Represents a point element whose position is the XY of a Point2d held as the inherited Curve.
 * Writing Point goes through SetProps into SetProp, which raises before and after change events
 * and resets the bounding box. Reading takes XY straight from the curve. The bounding box has no
 * extent, and the position is saved and loaded under the key "Point".
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    public class LcPoint : LcCurve2d
    {
        public const int PN_Point = 10130;
        public Vector2 Point 
        {
            get 
            {
                // Throws NullReferenceException if Curve is not a Point2d.
                return (Curve as Point2d).XY;
            }
            set 
            {
                SetProps((PN_Point, value));
            }
        }
        public LcPoint()
        {
            Type = BuiltinElementType.Point;
            Curve = new Point2d(); ;
        }

        public LcPoint(Vector2 point) : this()
        {
            Point = point;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // The point case runs only for ids the base does not handle; unknown ids return false
            // without a box reset.
            if (!base.SetProp(propId, propVal))
            {
                if (propId == PN_Point)
                {
                    OnPropertyChangedBefore("Point", Point, propVal);
                    var preValue = Point;
                    var newValue = propVal as Vector2;
                    (Curve as Point2d).XY = newValue;
                    OnPropertyChangedAfter("Point", preValue, Point);
                }
                else
                {
                    return false;
                }
            }
            // Reached both after the base handled the id and after the point case.
            ResetBoundingBox();
            return false;
        }

        protected override object GetProp(int propId)
        {
            var val = base.GetProp(propId);
            if (val == null)
            {
                if (propId == PN_Point)
                    val = Point;
            }
            return val;
        }

        public override LcElement Clone()
        {
            // Creates the new point through Document, so Document must be set. Copy takes the base
            // state, and Initilize is then called with the same Document.
            var newLcPoint = Document.CreateObject<LcPoint>();
            newLcPoint.Copy(this);
            newLcPoint.Initilize(Document);
            return newLcPoint;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
        }

        public override Box2 GetBoundingBox()
        {
            return new Box2(null, null).SetFromPoints(Point);
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            return new Box2(null, null).SetFromPoints(matrix.MultiplyPoint(Point));
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Point", Point);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Goes through the setter, so loading a point raises change events.
            Point = props.GetVector2("Point");
        }
    }
}
