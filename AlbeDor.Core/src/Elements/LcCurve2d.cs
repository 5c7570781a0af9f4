/*
 * Wraps a single Curve2d as a drawing element. Every edit follows the same path: clone the current
 * curve, change the clone, and assign it through SetCurve, which calls SetProps with PN_Curve.
 * This class's SetProp then stores the new curve, resets the bounding box, and raises before/after
 * events with the old and new curve objects. Box hit tests compare bounding boxes first and then
 * sample points along the curve, and the curve is serialized under the key "Curve".
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    public class LcCurve2d : LcElement
    {
        #region 属性=
        protected Curve2d _curve;

        /// <summary>
        /// This id marks a whole-curve replacement in SetProp and GetProp.
        /// </summary>
        public const int PN_Curve = 10100;

        public Curve2d Curve
        {
            get { return _curve; }
            set { SetCurve(value); }
        }
        #endregion

        public override LcElement Clone()
        {
            // The clone is built with a plain constructor rather than through a document, and Copy
            // then assigns a clone of the curve.
            LcCurve2d clone = new LcCurve2d();
            clone.Copy(this);
            return clone;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var vsrc = src as LcCurve2d;
            this.Curve = vsrc.Curve.Clone();
        }

        public override bool SetIntEger(int integer)
        {
            // The current curve is reassigned as a clone through SetCurve, and no coordinate is
            // rounded at this level; LcCircle overrides this with rounding.
            var oldCurve = this.Curve.Clone();

            SetCurve(oldCurve);
            return true;
        }

        public override Curve2d GetCurve()
        {
            return this.Curve;
        }

        public override Curve2d[] GetCurves()
        {
            return new Curve2d[] { this.Curve };
        }

        public void SetCurve(Curve2d newCurve)
        {
            SetProps((PN_Curve, newCurve));
        }

        public override void Translate(Vector2 vec)
        {
            // A zero vector leaves the curve object in place and raises no events.
            // Translate(double, double) below does the same for dx = dy = 0.
            if (vec is null || vec.X != 0 || vec.Y != 0)
            {
                Curve2d newCurve = this.Curve.Clone();
                newCurve.Translate(vec);
                SetCurve(newCurve);
            }
        }

        public override void Translate(double dx, double dy)
        {
            if (dx != 0 || dy != 0)
            {
                Curve2d newCurve = this.Curve.Clone();
                newCurve.Translate(dx, dy);
                SetCurve(newCurve);
            }
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // The axis is reduced to a unit direction before mirroring. A start of (0, 0) and an
            // end of (0, 5) give (0, 1), which is passed along with the start point.
            Vector2 axis = new Vector2().SubVectors(axisEnd, axisStart).Normalize();
            Curve2d newCurve = this.Curve.Clone();
            newCurve.Mirror(axisStart, axis);
            SetCurve(newCurve);
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // Rotation by 0, and in the Scale overloads below a factor of 1 or a vector of (1, 1),
            // is skipped, so the curve object stays the same.
            if (rotateAngle != 0)
            {
                Curve2d newCurve = this.Curve.Clone();
                newCurve.RotateAround(basePoint, rotateAngle);
                SetCurve(newCurve);
            }
        }

        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            if (scaleFactor != 1)
            {
                Curve2d newCurve = this.Curve.Clone();
                newCurve.Scale(basePoint, scaleFactor);
                SetCurve(newCurve);
            }
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            if (scaleFactor != 1)
            {
                Curve2d newCurve = this.Curve.Clone();
                newCurve.Scale(scaleFactor, matrix3);
                SetCurve(newCurve);
            }
        }

        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            if (scaleVector is null || scaleVector.X != 1 || scaleVector.Y != 1)
            {
                Curve2d newCurve = this.Curve.Clone();
                newCurve.Scale(basePoint, scaleVector);
                SetCurve(newCurve);
            }
        }

        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            // A null or identity matrix returns this element without replacing the curve.
            if (matrix == null || matrix.IsIdentity()) return this;

            Curve2d newCurve = this.Curve.Clone();
            newCurve.ApplyMatrix(matrix);
            SetCurve(newCurve);
            return this;
        }

        public override Box2 GetBoundingBox()
        {
            return this.Curve.ComputeBoundingBox();
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            // The box is built from sampled curve points, each passed through the matrix, rather
            // than from a transformed box.
            return new Box2().SetFromPoints(
                this.Curve.GetPoints(-1, 1).Select(p => p.ApplyMatrix3(matrix)).ToArray());
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // The curve's bounding box must sit inside the polygon's box, and then every sampled
            // point must lie inside the polygon itself.
            return testPoly.BoundingBox.ContainsBox(BoundingBox) && this.Curve.GetPoints().All(p => Polygon2d.ContainPoint(testPoly.Points, p));
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            if (testPoly.BoundingBox.IntersectsBox(this.BoundingBox))
            {
                // If the polygon's box encloses the curve's box, the curve counts as hit without
                // any segment test.
                if (testPoly.BoundingBox.ContainsBox(BoundingBox))

                {
                    return true;
                }

                // The sampling parameter scales with the selection size, as the larger box side
                // divided by 500. A 1000 by 400 box gives 2.
                var boxMaxLenth = System.Math.Max(testPoly.BoundingBox.Width, testPoly.BoundingBox.Height) / 500;
                var points = this.Curve.GetPoints(-1, boxMaxLenth);
                for (int i = 0; i < points.Length; i++)
                {
                    int j = i + 1;
                    // The last point pairs with point 0, so the segment from the end back to the
                    // start is also tested.
                    if (j == points.Length) j = 0;

                    // For ELLIPSE the segment starting at index 0 and the wrap-around segment from
                    // the last point are skipped.
                    if (Type.Name == "ELLIPSE" && (i == 0 || i == points.Length - 1))
                    {
                        continue;
                    }

                    if (Intersect2d.PolygonWithLine(testPoly.Points, points[i], points[j]) != null)
                    {
                        return true;
                    }
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Curve", this.Curve);

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // A missing "Curve" key keeps the curve set up by the constructor, such as LcCircle's
            // default Circle2d.
            if (props.ContainsKey("Curve")) this.Curve = props.GetCurve2d("Curve");
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // The base class handles the id first and returns true if it does. Only PN_Curve is
            // handled here.
            if (!base.SetProp(propId, propVal))
            {
                if (propId == PN_Curve)
                {
                    var oldCurve = Curve;
                    OnPropertyChangedBefore(nameof(Curve), Curve, propVal);
                    // The old curve is kept for the after-event. A value that is not a Curve2d is
                    // stored as null.
                    _curve = propVal as Curve2d;
                    ResetBoundingBox();
                    OnPropertyChangedAfter(nameof(Curve), oldCurve, Curve);
                }
                else
                    return false;
            }else
                return true;
            return false;
        }

        protected override object GetProp(int propId)
        {
            // The base value is returned when it is non-null. Otherwise only PN_Curve maps to the
            // curve, and other ids yield null.
            var propVal = base.GetProp(propId);
            if (propVal == null)
            {
                if (propId == PN_Curve)
                {
                    return Curve;
                }
            }
            return propVal;
        }
    }
}
