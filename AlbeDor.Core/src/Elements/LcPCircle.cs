/*
 * Represents a circle element whose geometry lives in the inherited Curve as a PCircle2d, reached
 * through PCircle. Center, Radius and Curve2ds are written through SetProps into SetProp, which
 * raises before and after change events and resets the bounding box. Moves, scales, rotations and
 * mirrors build a fresh PCircle2d with CreateCR from a transformed center and radius, then install
 * it with SetCurve. Selection tests reject by bounding box first, then test the polygon against
 * the circle itself.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    public class LcPCircle : LcPolyLine
    {
        /// <summary>
        /// Property ids that SetProps routes to SetProp; GetProp answers Center and Radius by id.
        /// </summary>
        public const int PN_Curve2ds = 10103;
        public const int PN_Center = 10104;
        public const int PN_Radius = 10105;
        //圆心
        public Vector2 Center
        {
            get
            {
                // PCircle is Curve cast with as, so if Curve holds another curve type these
                // getters throw NullReferenceException.
                return PCircle.Center;
            }
            set
            {
                SetProps((PN_Center, value));
            }
        }

        //半径
        public double Radius
        {
            get
            {
                return PCircle.Radius;
            }
            set
            {
                SetProps((PN_Radius, value));
            }
        }

        //具体多段线
        public PCircle2d PCircle => Curve as PCircle2d;

        //周长
        public double Length => PCircle.Length;
        /// <summary>
        /// Each read converts PCircle.Curve2ds into a new LcListCurve; writes go through SetProp.
        /// </summary>
        public override LcListCurve Curve2ds 
        {
            get 
            {
                return PCircle.Curve2ds.ToLcListCurve();
            }
            set 
            {
                SetProps((PN_Curve2ds, value));
            }
        }

        public LcPCircle()
        {
            Type = BuiltinElementType.Circle;
            Curve = new PCircle2d(); ;
        }

        public LcPCircle(Vector2 center, double radius) : this()
        {
            // Both values go through the setters, so change events fire and the box is reset.
            Center = center;
            Radius = radius;
        }

        public LcPCircle(double centerX, double centerY, double radius) : this()
        {
            // Sets X and Y on the vector the Center getter returns without going through SetProps,
            // so no change event fires for the center. Radius then goes through its setter.
            Center.X = centerX;
            Center.Y = centerY;
            Radius = radius;
        }

        /// <summary>
        /// Creates an LcPCircle of the same type as this element. Copy then
        /// casts src to LcPCircle.
        /// </summary>
        public override LcElement Clone()
        {
            var newLcCircle = Document.CreateObject<LcPCircle>();
            newLcCircle.Copy(this);
            newLcCircle.Initilize(Document);
            return newLcCircle;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var srcLcCircle = (LcPCircle)src;
        }

        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            // The point one radius to the left of the center is taken before Center changes. The
            // new radius is its transformed distance from the new center. Example: scaling by 2
            // about the origin, center (1, 0) and radius 1 give refPoint (0, 0), a new center (2,
            // 0) and radius 2. The size is measured along that one direction only.
            var refPoint = Center - new Vector2(Radius, 0);
            Center = matrix.MultiplyPoint(Center);
            Radius = (matrix.MultiplyPoint(refPoint) - Center).Length();
            return this;
        }

        public override Box2 GetBoundingBox()
        {
            // A square of side 2 × Radius centred on Center; radius 2 at (5, 5) gives (3, 3) to
            // (7, 7).
            return new Box2(new Vector2(Center.X - Radius, Center.Y - Radius), new Vector2(Center.X + Radius, Center.Y + Radius));
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            Vector2 centerNew = matrix.MultiplyPoint(this.Center);
            // The radius after the transform is measured from the point one radius above the
            // center.
            Vector2 refPoint = matrix.MultiplyPoint(Center + new Vector2(0, Radius));
            double radiusNew = Vector2.Distance(centerNew, refPoint);
            return new Box2(new Vector2(centerNew.X - radiusNew, centerNew.Y - radiusNew), new Vector2(centerNew.X + radiusNew, centerNew.Y + radiusNew));
        }
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // Box overlap is a quick reject before the exact polygon–circle test.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            return Intersect2d.IsPolygonWithCircle(testPoly.Points, Center, Radius);
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // ContainCircle decides inclusion after the same box reject.
            return Polygon2d.ContainCircle(testPoly.Points, Center, Radius);
        }

        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
                return true;

            switch (propId)
            {
                case PN_Curve2ds:
                    // Each case raises the before event with the current and requested value,
                    // records the old value, writes through PCircle and then raises the after
                    // event.
                    OnPropertyChangedBefore("Curve2ds", Curve2ds, propVal);
                    var valueBefore = Curve2ds;
                    // The cast throws InvalidCastException unless the value is an LcListCurve. Set
                    // then ties the list to this element under the name Curve2ds before its curves
                    // replace PCircle's.
                    var newCurve = (LcListCurve)propVal;
                    newCurve.Set(GetDocument, "Curve2ds", this);
                    PCircle.Curve2ds = newCurve
                        .ToList<Curve2d>();
                    OnPropertyChangedAfter("Curve2ds", valueBefore, Curve2ds);
                    break;
                case PN_Center:
                    OnPropertyChangedBefore("Center", Center, propVal);
                    var valueBefore2 = Center;
                    // as stores null if the value is not a Vector2.
                    PCircle.Center = propVal as Vector2;
                    OnPropertyChangedAfter("Center", valueBefore2, Center);
                    break;
                case PN_Radius:
                    // Unboxing needs a boxed double; a boxed int throws InvalidCastException.
                    var curVal = (double)propVal;
                    OnPropertyChangedBefore("Radius", Radius, curVal);
                    var valueBefore3 = Radius;
                    PCircle.Radius = curVal;
                    OnPropertyChangedAfter("Radius", valueBefore3, Radius);
                    break;
                default:
                    // Unknown ids return false before the box reset, so only handled ids reset it.
                    return false;
            }
            ResetBoundingBox();

            return true;
        }

        protected override object GetProp(int propId)
        {
            var propVal = base.GetProp(propId);
            if (propVal == null)
            {
                // Only Center and Radius are answered here; other ids pass the base value on.
                switch (propId)
                {
                    case PN_Center:
                        return Center;
                    case PN_Radius:
                        return Radius;
                    default:
                        return propVal;
                }
            }
            else
                return propVal;
        }

        public override void Translate(double dx, double dy)
        {
            // Builds a new circle at the shifted center with the same radius and replaces the
            // curve with it.
            PCircle2d newPCircle = PCircle2d.CreateCR(new Vector2(this.Center.X + dx, this.Center.Y + dy), this.Radius);
            this.SetCurve(newPCircle);

            this.ResetBoundingBox();
        }

        public override void Move(Vector2 startPoint, Vector2 endPoint)
        {
            // The shift is endPoint minus startPoint: moving from (1, 1) to (4, 5) shifts the
            // center by (3, 4).
            double diffX = endPoint.X - startPoint.X;
            double diffY = endPoint.Y - startPoint.Y;

            PCircle2d newPCircle = PCircle2d.CreateCR(new Vector2(this.Center.X + diffX, this.Center.Y + diffY), this.Radius);
            this.SetCurve(newPCircle);

            this.ResetBoundingBox();
        }

        public override void Scale(Vector2 basePoint, double scaleRatio)
        {
            // The center scales about basePoint and the radius by the ratio. Example: base (0, 0),
            // ratio 2, center (1, 1) and radius 3 give center (2, 2) and radius 6.
            PCircle2d newPCircle = PCircle2d.CreateCR(Matrix3.GetScale(scaleRatio, basePoint).MultiplyPoint(this.Center.Clone()), Radius * scaleRatio);
            this.SetCurve(newPCircle);

            this.ResetBoundingBox();
        }
        /// <summary>
        /// 实体按一定的缩放系数针对一个基点进行缩放的方法(参考点为相对值（由当前选择值计算而来的）)
        /// </summary>
        /// <param name="scaleRatio">缩放系数</param>
        /// <param name="matrix3">变换矩阵</param>
        public override void Scale(double scaleRatio, Matrix3 matrix3)
        {
            PCircle2d newPCircle = PCircle2d.CreateCR(matrix3.MultiplyPoint(this.Center.Clone()), Radius * scaleRatio);
            this.SetCurve(newPCircle);
            this.ResetBoundingBox();
        }

        /// <summary>
        /// 实体按一定方向进行缩放的方法
        /// </summary>
        /// <param name="basePoint">基点</param>
        /// <param name="scaleVector">缩放方向向量</param>
        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            var matrix3 = Matrix3.GetScale(basePoint, scaleVector, this.BoundingBox);
            Vector2 newCenter = matrix3.MultiplyPoint(this.Center.Clone());
            // BoundingBox.Width / 2 is the current radius, so the ratio is the distance from
            // basePoint to scaleVector divided by the radius. Example: radius 2, base (0, 0) and
            // scaleVector (3, 4) give 5 / 2 = 2.5 and a new radius of 5.
            var ratio = Vector2.Distance(basePoint, scaleVector) / (this.BoundingBox.Width / 2);
            PCircle2d newPCircle = PCircle2d.CreateCR(newCenter, Radius * ratio);
            this.SetCurve(newPCircle);

            this.ResetBoundingBox();
        }
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // Only the center moves; rotation leaves the radius unchanged.
            PCircle2d newPCircle = PCircle2d.CreateCR(Matrix3.RotateInRadian(rotateAngle, basePoint).MultiplyPoint(this.Center.Clone()), Radius);
            this.SetCurve(newPCircle);

            this.ResetBoundingBox();
        }
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // The center is mirrored and the radius stays the same.
            PCircle2d newPCircle = PCircle2d.CreateCR(Matrix3.GetMirror(axisEnd, axisStart).MultiplyPoint(this.Center.Clone()), Radius);
            this.SetCurve(newPCircle);

            this.ResetBoundingBox();
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Adds no keys of its own; the stored circle is whatever the base writes and
            // FromDictionary reads back.
            dict = base.ToDictionary(dict);

            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
        }
    }
}
