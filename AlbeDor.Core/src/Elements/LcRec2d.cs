/*
 * Wraps a Rect2d curve as a drawing element with Min, Max and Angle properties that are written
 * through numbered property ids. SetProp handles those three ids between before and after change
 * events and then resets the bounding box; every other id, PN_Curve included, goes to the base
 * class. GetProp asks the base class first. The bounding box and the selection tests use the
 * points the curve returns, so an angled rectangle is judged by its actual outline. Serialization
 * adds nothing beyond what the base class does.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    public class LcRec2d : LcCurve2d
    {
        /// <summary>
        /// This is null when Curve is not a Rect2d, and the properties below then throw.
        /// </summary>
        public Rect2d Rect2d => Curve as Rect2d;
        public Vector2 Min { 
            get => Rect2d.Min;
            set => SetProps((PN_Min, value));
        }
        public Vector2 Max
        {
            get => Rect2d.Max;
            set => SetProps((PN_Max, value));
        }
        public double Angle
        {
            get => Rect2d.Angle;
            set => SetProps((PN_Angle, value));
        }

        /// <summary>
        /// These ids select the property in SetProp and GetProp, and any id not listed here is left
        /// to the base class.
        /// </summary>
        public const int PN_Min = 10101;
        public const int PN_Max = 10102;
        public const int PN_Angle = 10103;

        public LcRec2d() 
        {
            Type = BuiltinElementType.Rec2d;
            Curve = new Rect2d();
            // Links the new curve back to this element.
            Curve.ParentElement = this;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // PN_Curve and any id not handled here go to the base class.
            if(propId == PN_Curve)
            {
                return base.SetProp(propId, propVal);
            }
            switch (propId)
            {
                case PN_Min:
                    OnPropertyChangedBefore(nameof(Min), Min, propVal);
                    var Min1 = Min;
                    // A value that is not a Vector2 becomes null through the as cast; the same
                    // holds for Max below.
                    Rect2d.Min = propVal as Vector2;
                    OnPropertyChangedAfter(nameof(Min), Min1, Min);
                    break;
                case PN_Max:
                    OnPropertyChangedBefore(nameof(Max), Max, propVal);
                    var Max1 = Max;
                    Rect2d.Max = propVal as Vector2;
                    OnPropertyChangedAfter(nameof(Max), Max1, Max);
                    break;
                case PN_Angle:
                    OnPropertyChangedBefore(nameof(Angle), Angle, propVal);
                    var Angle1 = Angle;
                    // The unboxing cast needs a boxed double, so a boxed int or float throws
                    // InvalidCastException.
                    Rect2d.Angle = (double)propVal;
                    OnPropertyChangedAfter(nameof(Angle), Angle1, Angle);
                    break;
                default:
                    return base.SetProp(propId, propVal);
            }
            // Only the three own ids reach this reset; ids passed to the base class return
            // earlier.
            ResetBoundingBox();
            return true;
        }

        protected override object GetProp(int propId)
        {
            // A non-null base result is returned as is; the own ids are read only when it is null.
            object value = base.GetProp(propId);
            if (value == null)
            {
                switch (propId)
                {
                    case PN_Min:
                        return Min;
                    case PN_Max:
                        return Max;
                    case PN_Angle:
                        return Angle;
                    default:
                        return value;
                }
            }
            return value;
        }
        public override LcElement Clone()
        {
            // Needs a non-null Document, because the copy is created and initialised through it.
            var rec = Document.CreateObject<LcRec2d>();
            rec.Copy(this);
            rec.Initilize(Document);
            return rec;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // No keys of its own are added, so only what the base class writes is saved.
            dict = base.ToDictionary(dict);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
        }

        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            // Min and Max are moved as points through their setters, and each one raises events
            // and resets the bounding box; Angle is left unchanged.
            Min = matrix.MultiplyPoint(Min);
            Max = matrix.MultiplyPoint(Max);
            return this;
        }

        public override Box2 GetBoundingBox()
        {
            // Uses every point the curve returns, so the box of a rotated rectangle covers its
            // corners and not just Min and Max.
            var v2Array = Curve.GetPoints();
            return new Box2().SetFromPoints(v2Array);
        }

        /// <summary>
        /// All four corners of GetBoundingBox() are transformed, so the result encloses the whole
        /// rectangle under a rotation.
        /// </summary>
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            return GetBoundingBox().ToPolygon(matrix).BoundingBox;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // The cheap box test runs first, so the exact test runs only when the two boxes
            // overlap.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // It is a hit when the test polygon and the rectangle's outline intersect.
            return Intersect2d.IsPolygonWithPolygon(testPoly.Points, Curve.GetPoints());
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // The rectangle counts as enclosed only when its whole outline lies inside the
            // polygon.
            return Polygon2d.ContainPolygon(testPoly.Points, Curve.GetPoints());
        }
    }
}
