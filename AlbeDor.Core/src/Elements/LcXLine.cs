/*
 * Defines an infinite line element built on an XLine2d held in Curve. Its origin and direction are
 * exposed as properties whose setters go through SetProps with the ids PN_Start and PN_Direction.
 * SetProp raises before and after change notifications and resets the bounding box. The
 * constructor, Copy and FromDictionary all assign through those setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    //无限长线Element
    public class LcXLine : LcCurve2d
    {
        public const int PN_Start = 10140;
        public const int PN_Direction = 10141;

        public Vector2 StartPoint 
        {             
            get { return XLine.Origin; } 
            set { SetProps((PN_Start, value)); }
        }
        public Vector2 Direction 
        {
            get { return XLine.Direction; }
            set { SetProps((PN_Direction, value)); }
        }

        public XLine2d XLine { get { return this.Curve as XLine2d; } }
        public LcXLine() : base()
        {
            Type = BuiltinElementType.XLine;           
            Curve = new XLine2d(null, null);
        }
        public LcXLine(Vector2 start, Vector2 dir) : this()
        {
            // Assigning through the properties sends both values through SetProp, so change
            // notifications fire even during construction.
            this.StartPoint = start;
            this.Direction = dir;
        }
        public double Angle()
        {
            // A zero X component is a vertical line and is answered directly without touching the
            // direction vector.
            if(Direction.X==0)
            {
                return Direction.Y < 0 ? 270 : 90;
            }
            // Atan of the ratio gives -90 to 90 degrees, and negatives are raised by 360: (1,1)
            // gives 45, and (1,-1) gives -45, then 315. (-1,-1) also gives 45, since only the
            // ratio is used.
            double angle = (Math.Atan(Direction.Y / Direction.X) * 180 / Math.PI);
            if(angle < 0)
            {
                angle = angle + 360;
            }
            return angle;
        }
        public override LcElement Clone()
        {            
            LcXLine ele = Document.CreateObject<LcXLine>();
            ele.Copy(this);
            // The clone is created through the Document and initialized with it after Copy has set
            // its vectors.
            ele.Initilize(Document);
            return ele;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            LcXLine line = (LcXLine)src;
            // Both vectors are assigned through the properties, so the copy raises its own change
            // notifications and resets its bounding box.
            this.StartPoint = line.StartPoint.Clone();
            this.Direction = line.Direction.Clone();
        }
        protected override bool SetProp(int propId, object propVal)
        {
            // Ids the base class handles return early, so PN_Start and PN_Direction are looked at
            // only when the base rejects them.
            if (base.SetProp(propId, propVal))
                return true;

            switch (propId)
            {
                case PN_Start:
                    {
                        OnPropertyChangedBefore(nameof(StartPoint), StartPoint, propVal);
                        Vector2 oldValue = StartPoint;
                        // propVal is read with as, so a value that is not a Vector2 sets the
                        // origin to null; Direction below behaves the same way.
                        XLine.Origin = propVal as Vector2;
                        OnPropertyChangedAfter(nameof(StartPoint), oldValue, StartPoint);
                    }
                    break;
                case PN_Direction:
                    {
                        OnPropertyChangedBefore(nameof(Direction), Direction, propVal);
                        Vector2 oldValue = Direction;
                        XLine.Direction = propVal as Vector2;
                        OnPropertyChangedAfter(nameof(Direction), oldValue, Direction);
                    }
                    break;
                default:
                    return false;
            }
            // Reached only for the two known ids; unknown ids return false above without resetting
            // the box.
            ResetBoundingBox();
            return true;
        }
        protected override object GetProp(int propId)
        {
            object ret = base.GetProp(propId);
            if (ret != null)
                return ret;

            switch (propId)
            {
                case PN_Start:
                    return StartPoint;
                case PN_Direction:
                    return Direction;
                default:
                    return null;
            }
        }
        //返回外包框
        public override Box2 GetBoundingBox()
        {
            Vector2 v1 = new Vector2();
            Vector2 v2 = new Vector2();
            // A horizontal line keeps Y at the start point and stretches X to plus and minus
            // Direction.X times double.MaxValue. For example, start (3,5) with direction (1,0)
            // gives corners (-Max,5) and (Max,5). A vertical line does the same with the axes
            // swapped.
            if (Direction.Y == 0)
            {
                v1.X = -Direction.X * double.MaxValue;
                v1.Y = StartPoint.Y;
                v2.X = Direction.X * double.MaxValue;
                v2.Y = StartPoint.Y;
            }
            else if (Direction.X == 0)
            {
                v1.X = StartPoint.X;
                v1.Y = -Direction.Y * double.MaxValue;
                v2.X = StartPoint.X;
                v2.Y = Direction.Y * double.MaxValue;
            }
            else
            {
                v1 = -Direction * double.MaxValue;
                v2 = Direction * double.MaxValue;
            }
            return new Box2(null, null).SetFromPoints(new Vector2[] { v1, v2 });
        }
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {           
            return LcGeoUtils.IsPolygonIntersectXLine(testPoly.Points, this);            
        }
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
           // An infinite line cannot lie inside a finite polygon, so selection by inclusion always
           // fails.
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
            // Values are read under the same property names ToDictionary writes, and they pass
            // through the setters, so loading fires change notifications.
            StartPoint = props.GetVector2(nameof(StartPoint));
            Direction = props.GetVector2(nameof(Direction));
        }
    }
}
