/*
 * A drawing element that owns one polyline, a per-edge list of lock flags and the index of the
 * edge being worked on. Each assignment to these three values goes through SetProps, and SetProp
 * below raises before-change and after-change notifications around the store. Geometric edits
 * never alter the held polyline in place. Each one clones it, transforms the clone and assigns the
 * clone back, so notifications see the old and new curves as different objects. Bounds and hit
 * tests are delegated to the polyline, and ToDictionary and FromDictionary carry the three values
 * under matching string keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// 拉伸域曲线 - 表示一条可拉伸的图元，由多条线段组成
    /// </summary>
    public class StretchDomainCurve : LcElement
    {
        /// <summary>
        /// Starts with an empty polyline, no lock flags and edge index 0. Each value is assigned
        /// through its property, and so through SetProps, not straight into the backing field.
        /// </summary>
        public StretchDomainCurve()
        {
            Type = BuiltinElementType.StretchDomain;
            Curve = new Polyline2d();
            EdgeLockStates = new List<bool>();
            CurrentEdgeIndex = 0;
        }

        #region 属性值Id
        /// <summary>
        /// Property ids used by SetProps, SetProp and GetProp. StretchDomainGroup reuses 10111 and
        /// 10112 for its own lock states and edge index.
        /// </summary>
        public const int PN_Curve = 10110;
        public const int PN_EdgeLockStates = 10111;
        public const int PN_CurrentEdgeIndex = 10112;
        #endregion

        #region 属性值
        /// <summary>
        /// Reading returns the stored polyline itself. The setter accepts any value, but SetProp
        /// keeps it only as a Polyline2d.
        /// </summary>
        protected Polyline2d _curve;
        public Polyline2d Curve
        {
            get { return _curve; }
            set { SetCurve(value); }
        }

        /// <summary>
        /// The list is held by reference, so ToggleEdgeLock and outside callers change it in place
        /// without passing through SetProps.
        /// </summary>
        protected List<bool> _edgeLockStates;
        public List<bool> EdgeLockStates
        {
            get { return _edgeLockStates; }
            set { SetEdgeLockStates(value); }
        }

        protected int _currentEdgeIndex;
        public int CurrentEdgeIndex
        {
            get { return _currentEdgeIndex; }
            set { SetCurrentEdgeIndex(value); }
        }
        #endregion

        /// <summary>
        /// Creates the instance with new and fills it through Copy, so the clone gets its own
        /// polyline and lock list.
        /// </summary>
        public override LcElement Clone()
        {
            StretchDomainCurve newSDC = new StretchDomainCurve();
            newSDC.Copy(this);
            return newSDC;
        }

        public override void Copy(LcElement src)
        {
            // Base state comes first, then this class's values. src must be a StretchDomainCurve,
            // since each following line casts it with as and dereferences the result.
            base.Copy(src);

            // The curve is cloned and the lock list copied with ToList, so later edits to one
            // element don't show up in the other; a null lock list stays null.
            this.Curve = (src as StretchDomainCurve).Curve.Clone() as Polyline2d;
            this.EdgeLockStates = (src as StretchDomainCurve).EdgeLockStates?.ToList();
            this.CurrentEdgeIndex = (src as StretchDomainCurve).CurrentEdgeIndex;
        }

        /// <summary>
        /// Exposes the polyline itself, not a copy.
        /// </summary>
        public override Curve2d GetCurve()
        {
            return Curve;
        }

        /// <summary>
        /// 更新曲线
        /// </summary>
        public void SetCurve(Curve2d newCurve)
        {
            // Takes a Curve2d so the transform methods can pass their cloned Curve2d straight
            // back.
            SetProps(new (int, object)[] { (PN_Curve, newCurve) });
        }

        /// <summary>
        /// 更新边锁定状态
        /// </summary>
        public void SetEdgeLockStates(List<bool> states)
        {
            SetProps(new (int, object)[] { (PN_EdgeLockStates, states) });
        }

        /// <summary>
        /// 更新当前交互边索引
        /// </summary>
        public void SetCurrentEdgeIndex(int index)
        {
            SetProps(new (int, object)[] { (PN_CurrentEdgeIndex, index) });
        }

        /// <summary>
        /// 切换指定边的锁定状态
        /// </summary>
        public void ToggleEdgeLock(int edgeIndex)
        {
            // Out-of-range indexes are ignored. The flag is flipped in place in the shared list,
            // so no change notification is raised; for example, states [false, true] with index 1
            // become [false, false].
            if (edgeIndex >= 0 && edgeIndex < EdgeLockStates.Count)
            {
                bool isLocked = EdgeLockStates[edgeIndex];
                EdgeLockStates[edgeIndex] = !isLocked;
            }
        }

        /// <summary>
        /// A zero vector skips the clone and the notification; any other vector, or null, is passed
        /// on to the cloned curve.
        /// </summary>
        public override void Translate(Vector2 vec)
        {
            if (vec == null || vec.x != 0 || vec.y != 0)
            {
                // Cloning leaves the current curve untouched, so the old value that SetProp
                // reports is the real previous geometry.
                Curve2d curve = this.Curve.Clone();
                curve.Translate(vec);
                this.SetCurve(curve);
            }
        }

        public override void Translate(double dx, double dy)
        {
            // Same pattern as the vector overload: no work and no notification when both offsets
            // are zero.
            if (dx != 0 || dy != 0)
            {
                Curve2d curve = this.Curve.Clone();
                curve.Translate(dx, dy);
                this.SetCurve(curve);
            }
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // The curve's mirror takes a point on the axis and a unit direction, so the end point
            // is turned into a normalized direction first. Unlike the other transforms, there is
            // no no-op check here.
            Vector2 axisVector = new Vector2().SubVectors(axisEnd, axisStart).Normalize();
            Curve2d curve = this.Curve.Clone();
            curve.Mirror(axisStart, axisVector);
            this.SetCurve(curve);
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // A zero angle is skipped and raises no notification.
            if (rotateAngle != 0)
            {
                Curve2d curve = this.Curve.Clone();
                curve.RotateAround(basePoint, rotateAngle);
                this.SetCurve(curve);
            }
        }

        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            // Only a factor of exactly 1 is skipped; any other factor, including 0 or a negative
            // one, reaches the curve.
            if (scaleFactor != 1)
            {
                Curve2d curve = this.Curve.Clone();
                curve.Scale(basePoint, scaleFactor);
                this.SetCurve(curve);
            }
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // Again only a factor of exactly 1 is skipped, and the matrix is passed along with the
            // factor whatever it holds.
            if (scaleFactor != 1)
            {
                Curve2d curve = this.Curve.Clone();
                curve.Scale(scaleFactor, matrix3);
                this.SetCurve(curve);
            }
        }

        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            // Skipped only when both components are exactly 1; a null vector goes through to the
            // curve.
            if (scaleVector == null || scaleVector.x != 1 || scaleVector.y != 1)
            {
                Curve2d curve = this.Curve.Clone();
                curve.Scale(basePoint, scaleVector);
                this.SetCurve(curve);
            }
        }

        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            // A null matrix makes the left side null, and ?? false then skips the work, as does an
            // identity matrix. The element is returned either way so calls can be chained.
            if (!matrix?.IsIdentity() ?? false)
            {
                Curve2d curve = this.Curve.Clone();
                curve.ApplyMatrix(matrix);
                this.SetCurve(curve);
            }
            return this;
        }

        public override Box2 GetBoundingBox()
        {
            // Computed from the current polyline; SetProp calls ResetBoundingBox whenever the
            // curve is replaced.
            return Curve.ComputeBoundingBox();
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // The child list is not filled, because the test covers the single polyline only.
            return Curve.IncludedBox(testPoly);
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            return Curve.IntersectBox(testPoly);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Dictionary.Add throws on a key that is already present, so these names must not
            // clash with keys the base class adds. They must also match the names FromDictionary
            // reads.
            dict = base.ToDictionary(dict);

            dict.Add("Curve", Curve);
            dict.Add("EdgeLockStates", EdgeLockStates);
            dict.Add("CurrentEdgeIndex", CurrentEdgeIndex);

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // A missing key leaves the current value in place, which for a fresh element is the
            // constructor's default. Each assignment goes through its property and so through
            // SetProps.
            base.FromDictionary(props);

            if (props.ContainsKey("Curve"))
            {
                // A stored curve that isn't a Polyline2d becomes null here.
                Curve = props.GetCurve2d("Curve") as Polyline2d;
            }
            if (props.ContainsKey("EdgeLockStates"))
            {
                EdgeLockStates = props.GetList<bool>("EdgeLockStates");
            }
            if (props.ContainsKey("CurrentEdgeIndex"))
            {
                CurrentEdgeIndex = props.GetInt("CurrentEdgeIndex");
            }
        }

        #region 属性读写函数
        /// <summary>
        /// The base class gets first pick, and when it returns true the id was its own and this
        /// method returns true. Otherwise this class's ids are handled. Each case raises the
        /// before-notification with the current and incoming values, stores the value, then raises
        /// the after-notification with the previous and stored values.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_Curve:
                        {
                            var oldValue = Curve;
                            OnPropertyChangedBefore("Curve", Curve, propVal);
                            // The as cast keeps only Polyline2d values; anything else is stored as
                            // null.
                            _curve = propVal as Polyline2d;
                            // Bounds depend on the curve, so they are reset before listeners see
                            // the new value.
                            ResetBoundingBox();
                            OnPropertyChangedAfter("Curve", oldValue, Curve);
                        }
                        break;
                    case PN_EdgeLockStates:
                        {
                            var oldValue = EdgeLockStates;
                            OnPropertyChangedBefore("EdgeLockStates", EdgeLockStates, propVal);
                            // The list is stored by reference, not copied.
                            _edgeLockStates = propVal as List<bool>;
                            OnPropertyChangedAfter("EdgeLockStates", oldValue, EdgeLockStates);
                        }
                        break;
                    case PN_CurrentEdgeIndex:
                        {
                            var oldValue = CurrentEdgeIndex;
                            OnPropertyChangedBefore("CurrentEdgeIndex", CurrentEdgeIndex, propVal);
                            // Unboxing needs a boxed int; any other boxed type throws
                            // InvalidCastException.
                            _currentEdgeIndex = (int)propVal;
                            OnPropertyChangedAfter("CurrentEdgeIndex", oldValue, CurrentEdgeIndex);
                        }
                        break;
                    default:
                        return false;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Base lookup comes first, and only when it yields null are this class's three ids
        /// answered. Unknown ids return null, and CurrentEdgeIndex comes back boxed, so it is never
        /// null.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var propVal = base.GetProp(propId);
            if (propVal == null)
            {
                if (propId == PN_Curve)
                {
                    propVal = Curve;
                }
                else if (propId == PN_EdgeLockStates)
                {
                    propVal = EdgeLockStates;
                }
                else if (propId == PN_CurrentEdgeIndex)
                {
                    propVal = CurrentEdgeIndex;
                }
            }
            return propVal;
        }
        #endregion
    }
}
