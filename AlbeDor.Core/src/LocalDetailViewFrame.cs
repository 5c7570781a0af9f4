/*
 * Defines a detail frame element that adds top, cut and bottom elevations to a polyline boundary
 * and a name. Public setters pass values to SetProps by numeric id, and SetProp handles them after
 * the base class declines, wrapping each field write in before and after change notifications. Hit
 * tests and the bounding box come from the boundary alone, while Copy, ToDictionary and
 * FromDictionary carry all five values.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using System.Linq;


namespace AlbeDor.Core
{
    // 符合中国国标的局部详图框，包含顶线，切线，底线
    public class LocalDetailViewFrame : LcElement
    {
        // PN 代表 PropertyName
        private const int PN_Frame = 10010; // 详图的边界
        private const int PN_FrameName = 10020; // 详图的名称，如  A   1:20
        private const int PN_BotElevation = 10030; // 缺省值 1200
        private const int PN_CutElevation = 10040; // 缺省值 1600
        private const int PN_TopElevation = 10050; // 缺省值 1900
        private Polyline2d frame;
        private string frameName;
        /// <summary>
        /// The three elevations are independent: no setter here keeps bottom below cut below top as
        /// the defaults do (1200 &lt; 1600 &lt; 1900).
        /// </summary>
        private double topElevation = 1900;
        private double cutElevation = 1600;
        private double botElevation = 1200;

        // 保证每次的 get 返回的对象引用相同，以便于属性的更新
        public Polyline2d Frame
        {
            get => frame;
            set
            {
                // Writes go through the id-based path so that change notifications fire; the
                // getter hands back the stored reference.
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
        public double TopElevation
        {
            get => topElevation;
            set
            {
                SetProps([(PN_TopElevation, value)]);
            }
        }
        public double CutElevation
        {
            get => cutElevation;
            set
            {
                SetProps([(PN_CutElevation, value)]);
            }
        }
        public double BotElevation
        {
            get => botElevation;
            set
            {
                SetProps([(PN_BotElevation, value)]);
            }
        }


        public LocalDetailViewFrame()
        {
            Type = BuiltinElementType.LocalDetailViewFrame;
        }


        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // Both selection tests delegate to the boundary and leave the children list untouched;
            // frame must be non-null before either runs.
            return frame.IncludedBox(testPoly);
        }
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            return frame.IntersectBox(testPoly);
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // The base class gets first claim on every id, so these ids must not overlap the
            // base's own or their cases are never reached.
            if (base.SetProp(propId, propVal)) return true;

            switch (propId)
            {
                case PN_Frame:
                    OnPropertyChangedBefore(nameof(Frame), Frame, propVal);
                    // The old value is captured before the write so the after notification carries
                    // both old and new; a non-Polyline2d value becomes null through the as cast.
                    var oldFrame = Frame;
                    frame = propVal as Polyline2d;
                    OnPropertyChangedAfter(nameof(Frame), oldFrame, propVal);
                    break;
                case PN_FrameName:
                    OnPropertyChangedBefore(nameof(FrameName), FrameName, propVal);
                    string oldFrameName = FrameName;
                    frameName = propVal as string;
                    OnPropertyChangedAfter(nameof(FrameName), oldFrameName, propVal);
                    return true;
                case PN_TopElevation:
                    OnPropertyChangedBefore(nameof(TopElevation), TopElevation, propVal);
                    var oldTopEle = TopElevation;
                    // The unboxing cast needs a boxed double: a boxed int such as 1500, or null,
                    // throws InvalidCastException after the before notification has fired.
                    topElevation = (double)propVal;
                    OnPropertyChangedAfter(nameof(TopElevation), oldTopEle, propVal);
                    break;
                case PN_BotElevation:
                    OnPropertyChangedBefore(nameof(BotElevation), BotElevation, propVal);
                    var oldBotEle = BotElevation;
                    botElevation = (double)propVal;
                    OnPropertyChangedAfter(nameof(BotElevation), oldBotEle, propVal);
                    break;
                case PN_CutElevation:
                    OnPropertyChangedBefore(nameof(CutElevation), CutElevation, propVal);
                    var oldCutEle = CutElevation;
                    cutElevation = (double)propVal;
                    OnPropertyChangedAfter(nameof(CutElevation), oldCutEle, propVal);
                    break;
                default: return false;
            }

            return true;
        }

        protected override object GetProp(int propId)
        {
            // Base results win; only a null from the base lets the local fields through.
            object value = base.GetProp(propId);
            if (value == null)
                switch (propId)
                {
                    case PN_Frame: value = frame; break;
                    case PN_FrameName: value = frameName; break;
                    // Elevation ids return directly from the switch, while frame and name fall
                    // through to the shared return.
                    case PN_TopElevation: return topElevation;
                    case PN_BotElevation: return botElevation;
                    case PN_CutElevation: return cutElevation;
                }
            return value;
        }


        public override LcElement Clone()
        {
            var result = new LocalDetailViewFrame();
            result.Copy(this);
            return result;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);

            var src1 = src as LocalDetailViewFrame;

            // The source boundary is cloned rather than shared, and the name goes through its
            // setter, so it raises change events and gets a fixed suffix appended.
            frame = src1.frame.Clone() as Polyline2d;
            FrameName = src1.FrameName + "副本";
            // Elevations are copied straight into the fields, so unlike the name they raise no
            // change events.
            topElevation = src1.topElevation;
            cutElevation = src1.cutElevation;
            botElevation = src1.botElevation;
        }

        // 可用来存储到数据库，或 Json 化，序列化
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // A null dictionary is swapped for an empty one so the base still runs and every value
            // keeps its current state.
            if (props == null) props = new Dictionary<string, PropertyObject>();
            base.FromDictionary(props);

            if (props.ContainsKey(nameof(Frame)))
                frame = props.GetCurve2d<Polyline2d>(nameof(Frame));
            if (props.ContainsKey(nameof(FrameName)))
                frameName = props.GetString(nameof(FrameName));
            if (props.ContainsKey(nameof(TopElevation)))
                TopElevation = props.GetDouble(nameof(TopElevation));
            if (props.ContainsKey(nameof(BotElevation)))
                BotElevation = props.GetDouble(nameof(BotElevation));
            if (props.ContainsKey(nameof(CutElevation)))
                CutElevation = props.GetDouble(nameof(CutElevation));
        }
        // 可用来存储到数据库，或 Json 化，序列化
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            // Dictionary.Add throws on a key already present, so neither the caller's dict nor the
            // base entries may already hold any of these five names.
            dict.Add(nameof(Frame), Frame);
            dict.Add(nameof(FrameName), FrameName);
            dict.Add(nameof(TopElevation), TopElevation);
            dict.Add(nameof(BotElevation), BotElevation);
            dict.Add(nameof(CutElevation), CutElevation);

            return dict;
        }

        // 返回元素的二维平面包围盒
        public override Box2 GetBoundingBox()
        {
            // The box covers only the boundary polyline; the elevations play no part in it.
            return frame.ComputeBoundingBox(null);
        }
    }
}
