/*
 * Links a dimension or another owner object to one element by id, and resolves that element lazily
 * through the Ele property. Ele also keeps the element's bound-dimension list in step with the
 * cached element. Serialization stores the id, the reference type, the points, the stable
 * representation and, when positive, LinkEleId; the resolved element itself is not stored.
 * CompareDriverpriority orders two references by the kind of element they point to, then by
 * element id, reference type and the index in the stable representation.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    //  尺寸标注自带关联信息，而普通的关联引用需要寄生于其他类型对象
    //  改成对象，可以不用自己判断，或双跳转，类似尺寸标注，寄生在LcDimension3里，通过id引用
    public class LcReference : LcObject
    {
        #region 属性
        /// <summary>
        /// Cached element; Ele resolves it again whenever it is null or its Id no longer equals
        /// EleId.
        /// </summary>
        LcElement _ele;

        public LcDimension3 Dimension3 { get; set; }
        public LcObject ReferenceOwner { get; set; }
        public ElementReferenceType EleRefType { get; set; }
        /// <summary>
        /// 引用的Element(点，边)的id
        /// </summary>
        public long EleId { get; set; }

        /// <summary>
        /// 引用所在的提示Element，比如标注在墙上的尺寸，标注的Line可以设置LinkId为墙体id，方便的取得Link内的子Element的Canonicalize
        /// </summary>
        public long LinkEleId { get; set; }
        public LcElement Ele
        {
            get
            {
                if (_ele == null || _ele.Id != EleId)
                {
                    LcElement ele = null;
                    // ReferenceOwner takes precedence over Dimension3 as the place to search. The
                    // owner's parent element set is tried first, and the model space only when no
                    // such set is found.
                    var container = ReferenceOwner == null ? Dimension3 : ReferenceOwner;
                    var eleSet = container?.Parent as IElementSet;
                    var eles = eleSet?.Elements;
                    if (eles != null)
                    {
                        ele = eles[EleId];
                    }
                    else if (container?.Document?.ModelSpace != null)
                    {
                        ele = container.Document.ModelSpace.GetElementById(EleId, true);
                    }
                    // When resolution yields a different element, the old one is unbound from
                    // Dimension3 before it is replaced, so it does not keep a binding for a
                    // dimension that no longer points to it.
                    if (_ele != ele)
                    {
                        if (_ele != null && Dimension3 != null)
                        { _ele.RemoveBindDimension3(Dimension3); }//_ele已孤立，移除Dimension3对_ele的引用
                        _ele = ele;
                    }
                }
                // Runs on every read that finds an element, not only when the cached element
                // changes.
                if (_ele != null && Dimension3 != null)
                { _ele.AddBindDimension3(Dimension3); }//像引用计数，标注要引用_ele，增加引用计数
                return _ele;
            }
            set
            {
                if (_ele != value)
                {
                    if (_ele != null && Dimension3 != null)
                    { _ele.RemoveBindDimension3(Dimension3); }//从旧对象解绑
                    _ele = value;
                }
                // A null value clears EleId to 0.
                EleId = value == null ? 0 : value.Id;
                if (_ele != null && Dimension3 != null)
                { _ele.AddBindDimension3(Dimension3); }//为新对象增加绑定
            }
        }

        public Vector3 GlobalPoint { get; set; }
        public Vector2 UVPoint { get; set; }
        /// <summary>
        /// 引用标识符
        /// </summary>
        public string StableRepresentation { get; set; }
        #endregion
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            EleRefType = (ElementReferenceType)props.GetInt(nameof(EleRefType));
            EleId = props.GetLong(nameof(EleId));
            GlobalPoint = props.GetVector3(nameof(GlobalPoint));
            UVPoint = props.GetVector2(nameof(UVPoint));
            StableRepresentation = props.GetString(nameof(StableRepresentation));
            if (props.ContainsKey(nameof(LinkEleId)))
            {
                LinkEleId = props.GetLong(nameof(LinkEleId));
            }
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            PropertyObjectExt.Add(dict, nameof(EleRefType), (int)EleRefType);
            PropertyObjectExt.Add(dict, nameof(EleId), EleId);
            PropertyObjectExt.Add(dict, nameof(GlobalPoint), GlobalPoint);
            PropertyObjectExt.Add(dict, nameof(UVPoint), UVPoint);
            PropertyObjectExt.Add(dict, nameof(StableRepresentation), StableRepresentation);
            // LinkEleId is written only when positive, and FromDictionary reads it only if
            // present, so a zero or negative value leaves whatever the loading object already
            // holds.
            if (LinkEleId > 0)
            {
                PropertyObjectExt.Add(dict, nameof(LinkEleId), LinkEleId);
            }
            return dict;
        }

        public override LcObject Copy(LcObject src)
        {
            base.Copy(src);
            LcReference source = src as LcReference;
            if (source != null)
            {
                Dimension3 = source.Dimension3;
                ReferenceOwner = source.ReferenceOwner;
                EleRefType = source.EleRefType;
                EleId = source.EleId;
                LinkEleId = source.LinkEleId;
                GlobalPoint = source.GlobalPoint?.Clone();
                UVPoint = source.UVPoint?.Clone();
                StableRepresentation = source.StableRepresentation;
                // The copy shares Dimension3, ReferenceOwner and the cached element with the
                // source, while the points are cloned.
                _ele = source._ele;
            }
            return this;
        }
        public static int CompareDriverpriority(LcReference r1, LcReference r2)
        {
            // Smaller strength values rank higher, in this order: plain work planes, reference
            // work planes, plain curves, reference curves, then all other elements.
            const int DP_Top = 1;
            const int DP_TopRef = 2;
            const int DP_Line = 3;
            const int DP_LineRef = 4;
            const int DP_Down = 5;
            int Strength(LcElement h)
            {
                if (h is LcWorkPlane3d p)
                {
                    if (!p.IsRefWorkPlane) { return DP_Top; }
                    else { return DP_TopRef; }
                }
                else if (h is LcCurve3d l)
                {
                    if (!l.IsRefLine) { return DP_Line; }
                    else { return DP_LineRef; }
                }
                else { return DP_Down; }
            }
            //  因为Reference在校验前，以及设置前被判空，不可能为null
            var ele = r1.Ele;
            var r2Ele = r2.Ele;
            var r1Strength = Strength(ele);
            var r2Strength = Strength(r2Ele);
            // Returns 1 when r1 ranks higher. Example: r1 points to a plain work plane (1) and r2
            // to a curve (3), so the result is Math.Sign(3 - 1) = 1. With equal strength, the
            // smaller element id ranks higher.
            if (r1Strength != r2Strength) { return Math.Sign(r2Strength - r1Strength); }
            if (r2Ele.Id != ele.Id) { return Math.Sign(r2Ele.Id - ele.Id); }
            //  比较stableRepresentation，根据关联点在模型中所处层级和创建时间，为valuesource的选择提供优先级
            if (r1.EleRefType != r2.EleRefType) { return Math.Sign((int)r1.EleRefType - (int)r2.EleRefType); }
            // Parses the integer after the first colon of each stable representation, and a
            // smaller index gives 1. For example, 3 against 5 gives Math.Sign(5 - 3) = 1.
            var index1 = int.Parse(r1.StableRepresentation.split(":")[1]);
            var index2 = int.Parse(r2.StableRepresentation.split(":")[1]);
            return Math.Sign(index2 - index1);
        }
        public LcReference() : base()
        {
        }
    }
}
