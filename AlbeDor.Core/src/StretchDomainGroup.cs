/*
 * A group element built from a reference line and a polyline among its own child elements, plus
 * per-edge lock flags, a current edge index and a running stretch offset. The line and polyline
 * are remembered only by their ids. The properties look them up in Elements on each read, and
 * serialization stores the ids, not the objects. The three values go through SetProps, with
 * SetProp raising before- and after-change notifications around each store. ToDictionary and
 * FromDictionary carry ids and values under matching keys.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlbeDor.Core
{
    /// <summary>
    /// 拉伸域图元 - 由拉伸线（一条或多条）和拉伸域曲线组成
    /// </summary>
    public class StretchDomainGroup : LcGroup
    {
        public StretchDomainGroup()
        {
            Type = BuiltinElementType.StretchDomainGroup;
            EdgeLockStates = new List<bool>();
            CurrentEdgeIndex = 0;
        }

        /// <summary>
        /// Ids of the child line and polyline; the getters find the children by matching Id in
        /// Elements.
        /// </summary>
        private long referenceEdgeId = 0;
        private long domainCurveId = 0;

        [JsonIgnore]
        public LcLine ReferenceEdge
        {
            get
            {
                // Searches Elements on every read and returns null when no child has the id or the
                // matching child is not an LcLine.
                return this.Elements.FirstOrDefault(e => e.Id == referenceEdgeId) as LcLine;
            }
            set
            {
                // A null value is ignored, so this setter never clears the reference. A new line
                // replaces the id, but the previous line stays in Elements.
                if (value != null)
                {
                    referenceEdgeId = value.Id;
                    // Contains keeps the same child from being added twice when the line is
                    // already in the group.
                    if (!this.Elements.Contains(value))
                        this.Elements.Add(value);
                }
            }
        }

        [JsonIgnore]
        public LcPolyLine DomainCurve
        {
            get
            {
                // Same id lookup as ReferenceEdge, with LcPolyLine as the required type.
                return this.Elements.FirstOrDefault(e => e.Id == domainCurveId) as LcPolyLine;
            }
            set
            {
                // Null is ignored here too, and the previous polyline is not removed from
                // Elements.
                if (value != null)
                {
                    domainCurveId = value.Id;
                    if (!this.Elements.Contains(value))
                        this.Elements.Add(value);
                }
            }
        }

        #region 属性值Id
        /// <summary>
        /// Same values as the matching ids on StretchDomainCurve; 10113 belongs to this class only.
        /// </summary>
        public const int PN_EdgeLockStates = 10111;
        public const int PN_CurrentEdgeIndex = 10112;
        public const int PN_AccumulatedStretchOffset = 10113;  // 累积拉伸偏移
        #endregion

        #region 属性值
        /// <summary>
        /// Held by reference; ToggleEdgeLock flips entries in place without going through SetProps.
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

        // 累积拉伸偏移量（相对于参照边的全局偏移）
        protected double _accumulatedStretchOffset;
        /// <summary>
        /// The setter goes straight to SetProps, while the getter reads the field.
        /// </summary>
        public double AccumulatedStretchOffset
        {
            get { return _accumulatedStretchOffset; }
            set { SetProps(new (int, object)[] { (PN_AccumulatedStretchOffset, value) }); }
        }
        #endregion

        public override void Copy(LcElement src)
        {
            // Only ids are copied, not the line and polyline, so the copy's properties resolve
            // only if its own Elements hold children with those same ids. src must be a
            // StretchDomainGroup, because its fields are read without a null check.
            base.Copy(src);

            // 复制ID
            var stretchDomain = src as StretchDomainGroup;
            this.referenceEdgeId = stretchDomain.referenceEdgeId;
            this.domainCurveId = stretchDomain.domainCurveId;

            // 复制锁定状态
            this.EdgeLockStates = (src as StretchDomainGroup).EdgeLockStates?.ToList();
            this.CurrentEdgeIndex = (src as StretchDomainGroup).CurrentEdgeIndex;
            // The lock list was copied with ToList just before, so the two groups don't share it;
            // a null list stays null.
            this.AccumulatedStretchOffset = stretchDomain.AccumulatedStretchOffset;
        }

        public override LcElement Clone()
        {
            // Created through the document rather than with new, then filled by Copy.
            StretchDomainGroup newSD = Document.CreateObject<StretchDomainGroup>();
            newSD.Copy(this);
            return newSD;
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
            // Out-of-range indexes are ignored; for example, flags [true] with index 0 become
            // [false]. The change is made in place and raises no notification.
            if (edgeIndex >= 0 && edgeIndex < EdgeLockStates.Count)
            {
                bool isLocked = EdgeLockStates[edgeIndex];
                EdgeLockStates[edgeIndex] = !isLocked;
            }
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            // The line and polyline are stored as ids because their properties are JsonIgnore.
            // Dictionary.Add throws if the base class already added any of these keys.
            dict.Add("referenceEdgeId", referenceEdgeId);
            dict.Add("domainCurveId", domainCurveId);

            dict.Add("CurrentEdgeIndex", CurrentEdgeIndex);
            dict.Add("EdgeLockStates", EdgeLockStates);
            dict.Add("AccumulatedStretchOffset", AccumulatedStretchOffset);

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // Ids are read before the values, and a missing key keeps the current value.
            if (props.ContainsKey("domainCurveId"))
            {
                domainCurveId = props.GetLong("domainCurveId");
            }
            if (props.ContainsKey("referenceEdgeId"))
            {
                referenceEdgeId = props.GetLong("referenceEdgeId");
            }

            if (props.ContainsKey("CurrentEdgeIndex"))
            {
                CurrentEdgeIndex = props.GetInt("CurrentEdgeIndex");
            }
            if (props.ContainsKey("EdgeLockStates"))
            {
                EdgeLockStates = props.GetList<bool>("EdgeLockStates");
            }
            if (props.ContainsKey("AccumulatedStretchOffset"))
            {
                // Goes through the property, so the value reaches SetProp boxed as a double, which
                // the unboxing there requires.
                AccumulatedStretchOffset = props.GetDouble("AccumulatedStretchOffset");
            }
        }

        #region 属性读写函数
        /// <summary>
        /// Returns true only when the base class handled the id. This class's ids are handled after
        /// that, each raising a before-notification with the current and incoming values and an
        /// after-notification with the old and stored values.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_EdgeLockStates:
                        {
                            var oldValue = EdgeLockStates;
                            OnPropertyChangedBefore("EdgeLockStates", EdgeLockStates, propVal);
                            // Stored by reference, not copied.
                            _edgeLockStates = propVal as List<bool>;
                            OnPropertyChangedAfter("EdgeLockStates", oldValue, EdgeLockStates);
                        }
                        break;
                    case PN_CurrentEdgeIndex:
                        {
                            var oldValue = CurrentEdgeIndex;
                            OnPropertyChangedBefore("CurrentEdgeIndex", CurrentEdgeIndex, propVal);
                            _currentEdgeIndex = (int)propVal;
                            OnPropertyChangedAfter("CurrentEdgeIndex", oldValue, CurrentEdgeIndex);
                        }
                        break;
                    case PN_AccumulatedStretchOffset:
                        {
                            var oldValue = AccumulatedStretchOffset;
                            OnPropertyChangedBefore("AccumulatedStretchOffset", AccumulatedStretchOffset, propVal);
                            // Unboxing needs a boxed double, so a boxed int or float throws
                            // InvalidCastException.
                            _accumulatedStretchOffset = (double)propVal;
                            OnPropertyChangedAfter("AccumulatedStretchOffset", oldValue, AccumulatedStretchOffset);
                        }
                        break;
                    default:
                        return false;
                }

                return false;
            }

            return true;
        }

        protected override object GetProp(int propId)
        {
            // Base lookup comes first, and only when it gives null are this class's three ids
            // answered, with value types boxed. Unknown ids give null.
            var propVal = base.GetProp(propId);
            if (propVal == null)
            {
                if (propId == PN_EdgeLockStates)
                {
                    propVal = EdgeLockStates;
                }
                else if (propId == PN_CurrentEdgeIndex)
                {
                    propVal = CurrentEdgeIndex;
                }
                else if (propId == PN_AccumulatedStretchOffset)
                {
                    propVal = AccumulatedStretchOffset;
                }
            }
            return propVal;
        }
        #endregion
    }
}
