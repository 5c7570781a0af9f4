/*
 * Models an edge as one 2D curve that is changed only by replacing it. Each transform clones
 * Curve, changes the clone and passes it to SetCurve. SetCurve goes through SetProps, so SetProp
 * raises before and after events and resets the cached bounding box. Transforms that would change
 * nothing (zero offset, zero angle, unit scale, null or identity matrix) return early. Bounds, box
 * selection and serialization all read the same curve.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

using System.Collections.Generic;
using System.Linq;
using System;


namespace AlbeDor.Core
{
    public class StrechReferenceEdge : LcElement
    {

        protected Curve2d _curve;
        public Curve2d Curve { get => _curve; set => SetCurve(value); }

        /// <summary>
        /// Property id for Curve in SetProps, SetProp and GetProp.
        /// </summary>
        public const int PN_Curve = 10110;

        public StrechReferenceEdge() : base()
        {
            Type = BuiltinElementType.StrechReferenceEdge;
            // Starts with a default Line2d, so Curve is non-null for the methods that dereference
            // it.
            Curve = new Line2d() { };
        }

        public override LcElement Clone()
        {
            var clone = new StrechReferenceEdge();
            clone.Copy(this);
            return clone;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            // The curve is cloned, so later edits to one edge's curve don't reach the other edge.
            Curve = (src as StrechReferenceEdge).Curve.Clone();
        }

        public override Curve2d GetCurve()
        {
            return Curve;
        }

        public void SetCurve(Curve2d newCurve)
        {
            SetProps((PN_Curve, newCurve));
        }


        public override void Translate(Vector2 vec)
        {
            // A null vector skips the zero check and is passed on to the curve's Translate.
            if (vec != null)
            {
                var (dx, dy) = vec;
                if (dx == 0 && dy == 0)
                    return;
            }
            var curve = Curve.Clone();
            curve.Translate(vec);
            SetCurve(curve);
        }

        public override void Translate(double dx, double dy)
        {
            if (dx == 0 && dy == 0)
                return;
            var curve = Curve.Clone();
            curve.Translate(dx, dy);
            SetCurve(curve);
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // The curve's Mirror takes a point and a direction, so the two axis points become
            // axisStart plus the normalized vector from axisStart to axisEnd.
            var axisDir = new Vector2().SubVectors(axisEnd, axisStart).Normalize();
            var curve = Curve.Clone();
            curve.Mirror(axisStart, axisDir);
            SetCurve(curve);
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            if (rotateAngle == 0)
                return;
            var curve = Curve.Clone();
            curve.RotateAround(basePoint, rotateAngle);
            SetCurve(curve);
        }



        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            // Only an exact factor of 1 is skipped; 1.0000001 still replaces the curve and raises
            // change events.
            if (scaleFactor == 1)
                return;
            var curve = Curve.Clone();
            curve.Scale(basePoint, scaleFactor);
            SetCurve(curve);
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            if (scaleFactor == 1)
                return;
            var curve = Curve.Clone();
            curve.Scale(scaleFactor, matrix3);
            SetCurve(curve);
        }

        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            // Skipped only when both components are exactly 1, e.g. (1, 2) still scales along y.
            if (scaleVector != null)
            {
                var (sx, sy) = scaleVector;
                if (sx == 1 && sy == 1)
                    return;
            }
            var curve = Curve.Clone();
            curve.Scale(basePoint, scaleVector);
            SetCurve(curve);
        }

        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            // Returns this in every case; a null or identity matrix leaves the curve untouched and
            // raises no events.
            if (matrix == null || matrix.IsIdentity())
                return this;

            var curve = Curve.Clone();
            curve.ApplyMatrix(matrix);
            SetCurve(curve);

            return this;
        }

        public override Box2 GetBoundingBox()
        {
            return Curve.ComputeBoundingBox();
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // The bounding-box test rejects cheaply. The edge counts as inside only if every point
            // from GetPoints also lies in the polygon. For example, a line whose box fits in an
            // L-shaped polygon but which crosses the notch fails the second test.
            return testPoly.BoundingBox.ContainsBox(this.BoundingBox) && Curve.GetPoints().All(p => Polygon2d.ContainPoint(testPoly.Points, p));
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            return Curve.IntersectBox(testPoly);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Writes the backing field, the same object that Curve returns.
            dict.Add("Curve", _curve);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // When the key is absent, the curve stays as it is, the default Line2d for a new
            // element.
            if (props.ContainsKey("Curve"))
                Curve = props.GetCurve2d("Curve");
        }

        /// <summary>
        /// Assigns _curve only when the base class didn't handle the id. The old curve is captured
        /// first so the after event gets old and new values. ResetBoundingBox runs before that
        /// event.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                if (propId == PN_Curve)
                {
                    var preVal = Curve;
                    OnPropertyChangedBefore(nameof(Curve), Curve, propVal);
                    // A value that isn't a Curve2d becomes null through the as cast.
                    this._curve = propVal as Curve2d;
                    ResetBoundingBox();
                    OnPropertyChangedAfter(nameof(Curve), preVal, Curve);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
            return false;
        }

        protected override object GetProp(int propId)
        {
            var v = base.GetProp(propId);
            // Falls back to the curve only when the base returns null for this id.
            if (v == null && propId == PN_Curve)
                v = Curve;
            return v;
        }
    }
}
