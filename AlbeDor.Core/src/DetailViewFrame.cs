/*
 * Defines a drawing element made of a polyline boundary and a name string. Public setters pass
 * values to SetProps under numeric ids, and SetProp writes the field between before and after
 * change notifications once the base class has declined the id. Hit tests and the bounding box
 * come from the boundary polyline alone, and ToDictionary and FromDictionary save and restore both
 * fields by property name.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using System.Linq;


namespace AlbeDor.Core
{
    // 符合中国国标的详图框
    public class DetailViewFrame : LcElement
    {
        // PN 代表 PropertyName
        private const int PN_Frame = 10010; // 详图的边界
        private const int PN_FrameName = 10020; // 详图的名称，如  A   1:20
        private Polyline2d frame;
        private string frameName;

        // 保证每次的 get 返回的对象引用相同，以便于属性的更新
        public Polyline2d Frame
        {
            get => frame;
            set
            {
                // The write goes through the id-based property path, not straight to the field, so
                // change notifications fire; SetProps receives a one-element collection of (id,
                // value) pairs.
                SetProps([(PN_Frame, value)]);
            }
        }
        public string FrameName
        {
            get => frameName;
            set
            {
                SetProps([(PN_FrameName, value)]);
            }
        }


        public DetailViewFrame()
        {
            Type = BuiltinElementType.DetailViewFrame;
        }


        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // Both selection tests delegate to the boundary and never fill the children list;
            // frame must be non-null before either test runs.
            return frame.IncludedBox(testPoly);
        }
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            return frame.IntersectBox(testPoly);
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // The base class gets the first claim on every id, so these ids must not overlap ids
            // the base already handles, or the cases below are never reached.
            if(base.SetProp(propId, propVal))return true;

            switch (propId)
            {
                case PN_Frame:
                    OnPropertyChangedBefore(nameof(Frame), Frame, propVal);
                    // The old value is captured before the field changes so the after notification
                    // can report both old and new; a value that is not a Polyline2d becomes null
                    // through the as cast.
                    var oldFrame = Frame;
                    frame = propVal as Polyline2d;
                    OnPropertyChangedAfter(nameof(Frame), oldFrame, propVal);
                    break;
                case PN_FrameName:
                    OnPropertyChangedBefore(nameof(FrameName), FrameName, propVal);
                    string oldFrameName = FrameName;   
                    frameName = propVal as string;
                    OnPropertyChangedAfter(nameof(FrameName),oldFrameName,propVal);
                    return true;
                default: return false;
            }

            return true;
        }

        protected override object GetProp(int propId)
        {
            // Base values win: the local fields are consulted only when the base returns null for
            // the id, and an unknown id yields null.
            object value = base.GetProp(propId);
            if (value== null)
            switch (propId)
            {
                case PN_Frame: value = frame; break;
                case PN_FrameName: value = frameName; break;
            }
            return value;
        }


        public override LcElement Clone()
        {
            var result = new DetailViewFrame();
            result.Copy(this);
            return result;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);

            var src1 = src as DetailViewFrame;

            // The source boundary is cloned rather than shared by reference, while the name goes
            // through the FrameName setter, so it raises change events and gets a fixed suffix
            // appended, unlike the direct write to frame.
            frame = src1.frame.Clone() as Polyline2d;
            FrameName = src1.FrameName + "副本";
        }

        // 可用来存储到数据库，或 Json 化，序列化
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // A null dictionary is swapped for an empty one, so the base still runs and both
            // fields keep their current values; keys that are present are written straight to the
            // fields with no change events.
            if (props == null) props = new Dictionary<string, PropertyObject>();
            base.FromDictionary(props);

            if (props.ContainsKey(nameof(Frame)))
                frame = props.GetCurve2d<Polyline2d>(nameof(Frame));
            if (props.ContainsKey(nameof(FrameName)))
                frameName = props.GetString(nameof(FrameName));
        }
        // 可用来存储到数据库，或 Json 化，序列化
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            // Dictionary.Add throws on a key already present, so neither the caller's dict nor the
            // base entries may already hold these names.
            dict.Add(nameof(Frame), Frame);
            dict.Add(nameof(FrameName), FrameName);

            return dict;
        }

        // 返回元素的二维平面包围盒
        public override Box2 GetBoundingBox()
        {
            return frame.ComputeBoundingBox(null);
        }
    }
}
