/*
 * A base class for parameter sets that drive a 2D curve from expressions, plus a dealer and
 * factories. The dealer pairs one target curve with the parameter set chosen by a mode string, and
 * the factories map a stored type enum to an empty instance. The dealer builds its ParamCurve from
 * the target's type and mode, runs Execute to change the target, then copies the result into a
 * drawing element with SetCurveElement. Equality goes through ParamCurve.Equals(object), which
 * checks runtime type and base point before the subclass compares its own fields. Both classes
 * persist through ToDictionary and FromDictionary.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace AlbeDor.Core
{
    /// <summary>
    /// The base versions do nothing, returning false, null or true, so each subclass overrides what
    /// it supports.
    /// </summary>
    public abstract class ParamCurve : IConvertDictionary
    {
        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DisplayName("基点")]
        [PropertyOrder(0)]
        [Description("参数化曲线的基点")]
        public ParamVector BasePoint { get; set; } = new ParamVector();

        /// <summary>
        /// Subclasses set this in their constructors; ToDictionary writes it as the enum name and
        /// FromDictionary parses it back.
        /// </summary>
        public ParamCurveType Type { get; set; }

        /// <summary>
        /// This overload is empty here; the dealer's Execute calls the Curve2d overload instead.
        /// </summary>
        public virtual void Execute(ParamExecutor executor, LcCurve2d curve2d)
        {
        }

        public virtual bool Execute(ParamExecutor executor, Curve2d curve2d)
        {
            return false;
        }

        public virtual bool Validate()
        {
            return false;
        }

        public virtual ParamCurve Clone()
        {
            return null;
        }

        /// <summary>
        /// Rejects null, non-ParamCurve objects and differing runtime types, then compares
        /// BasePoint. As a result, the typed Equals overrides receive an argument of their own
        /// class.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (!(obj is ParamCurve))
            {
                return false;
            }
            if (!GetType().Equals(obj.GetType()))
            {
                return false;
            }
            var o = obj as ParamCurve;
            if (!ParamVector.EQ(BasePoint, o.BasePoint))
            {
                return false;
            }
            // Because o is typed ParamCurve, this resolves to the virtual Equals(ParamCurve)
            // overload, not back to this method.
            return Equals(o);
        }

        public virtual bool Equals(ParamCurve other)
        {
            return true;
        }


        /// <summary>
        /// Dictionary.Add throws on an existing key, so a dict passed in must not already hold Type
        /// or BasePoint; subclasses call this first and then add their own keys.
        /// </summary>
        public virtual Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add("Type", Type.ToString());
            dict.Add("BasePoint", BasePoint);
            return dict;
        }

        public virtual void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            BasePoint = props.GetObject<ParamVector>("BasePoint");
            Type = FrameworkCompatibility.ParseEnum<ParamCurveType>(props.GetString("Type"));
        }
    }
    /// <summary>
    /// Pairs a target curve with the parameter set and the mode string that chose it.
    /// </summary>
    public class ParamCurve2dDealer : IConvertDictionary
    {
        public Curve2d Target { get; set; }
        public ParamCurve ParamCurve { get; private set; }

        public string ParamMode { get; private set; }

        public ParamCurve2dDealer() 
        {

        }
        /// <summary>
        /// The mode must fit the target's type, and unknown modes throw. A target that is not a
        /// Line2d, Arc2d or Polyline2d leaves ParamCurve null.
        /// </summary>
        public ParamCurve2dDealer(Curve2d target,string mode) 
        {
            Target = target;
            ParamMode = mode;
            InitParamObject();
        }
        private void InitParamObject()
        {
            if (Target is Line2d)
            {
                if(ParamMode == "PAL")
                {
                    ParamCurve = new ParamLinePAL();
                }else if( ParamMode == "PP")
                {
                    ParamCurve = new ParamLinePP();
                }
                else
                {
                    throw new Exception("ParamLine unsupport " + ParamMode);
                }
            }
            else if (Target is Arc2d)
            {
                if (ParamMode == "CRAA")
                {
                    ParamCurve = new ParamArcCRAA();
                }
                else if (ParamMode == "PPRC")
                {
                    ParamCurve = new ParamArcPPRC();
                }else if(ParamMode == "PALRC")
                {
                    ParamCurve = new ParamArcPALRC();
                }
                else
                {
                    throw new Exception("ParamLine unsupport " + ParamMode);
                }
            }
            else if (Target is Polyline2d)
            {
                if (ParamMode == "CArr")
                {
                    ParamCurve = new ParamPolyLineCArr();
                }
                else if(ParamMode == "PArr")
                {
                    ParamCurve = new ParamPolyLinePArr();
                }
                else
                {
                    throw new Exception("ParamLine unsupport " + ParamMode);
                }
            }
        }

        /// <summary>
        /// Target is typed Curve2d, so the bool overload runs, and its result says whether the
        /// target changed.
        /// </summary>
        public bool Execute(ParamExecutor executor)
        {
            return ParamCurve.Execute(executor, Target);
        }

        /// <summary>
        /// Copies the target's geometry into the element of the matching kind. A line is updated
        /// only when an endpoint differs, while the arc fields are assigned on every call.
        /// </summary>
        public void SetCurveElement(LcCurve2d curve)
        {
            if (curve is LcLine)
            {
                var line2d = Target as Line2d;
                var lcline = curve as LcLine;
                var targetLine = lcline.Line;
                if (line2d.Start != targetLine.Start || line2d.End != targetLine.End)
                {
                    lcline.SetProps((10100, line2d));
                }
            }
            else if (curve is LcArc)
            {
                var arc2d = Target as Arc2d;
                var lcArc = curve as LcArc;
                lcArc.Center = arc2d.Center;
                lcArc.Radius = arc2d.Radius;
                lcArc.Startp = arc2d.Startp;
                lcArc.Endp = arc2d.Endp;
                lcArc.StartAngle = arc2d.StartAngle;
                lcArc.EndAngle = arc2d.EndAngle;
                lcArc.Midp = arc2d.Midp;
            }
            else if (curve is LcPolyLine)
            {
                var polyline2d = Target as Polyline2d;
                var lcPolyline = curve as LcPolyLine;
                lcPolyline.SetProps((10100, polyline2d.Curve2ds.ToLcList()));
            }
        }

        /// <summary>
        /// The ParamCurve is cloned but Target is the same reference, so executing either copy
        /// changes the same curve.
        /// </summary>
        public ParamCurve2dDealer Clone()
        {
            return new ParamCurve2dDealer()
            {
                ParamCurve = ParamCurve.Clone(),
                ParamMode = ParamMode,
                Target = Target,
            };
        }

        /// <summary>
        /// A mode change takes the new ParamCurve and returns early.
        /// </summary>
        public bool Set(ParamCurve2dDealer cpp)
        {
            // With the same mode, the incoming ParamCurve is adopted only when it differs, checked
            // through the object overload so type and base point count. In both branches the
            // incoming instance is taken by reference.
            bool changed = false;
            if (ParamMode != cpp.ParamMode)
            {
                ParamMode = cpp.ParamMode;
                ParamCurve = cpp.ParamCurve;
                changed = true;
                return changed;
            }
            if (!ParamCurve.Equals((object)cpp.ParamCurve))
            {
                ParamCurve = cpp.ParamCurve;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Target is not written here or read in FromDictionary, so it has to be assigned
        /// separately before Execute after loading.
        /// </summary>
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add("ParamCurve", ParamCurve);
            dict.Add("ParamMode", ParamMode);
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            ParamCurve = props.GetParamCurve("ParamCurve");
            ParamMode = props.GetString("ParamMode");
        }
    }
    /// <summary>
    /// Factories that map a stored type enum to a new, empty parameter object; any value not listed
    /// yields null.
    /// </summary>
    public static class ParamCurveUtils
    {
        public static ParamCurve CreateParamCurve(ParamCurveType type)
        {
            switch (type)
            {
                case ParamCurveType.ArcCRAA:
                    return new ParamArcCRAA();
                case ParamCurveType.ArcPALRC:
                    return new ParamArcPALRC();
                case ParamCurveType.ArcPPRC:
                    return new ParamArcPPRC();
                case ParamCurveType.Circle:
                    return new ParamCircle();
                case ParamCurveType.LinePAL:
                    return new ParamLinePAL();
                case ParamCurveType.LinePP:
                    return new ParamLinePP();
                case ParamCurveType.PolyLineCArr:
                    return new ParamPolyLineCArr();
                case ParamCurveType.PolyLinePArr:
                    return new ParamPolyLinePArr();
                case ParamCurveType.Rect:
                    return new ParamRect();
            }
            return null;
        }

        public static ParamPLineCurve CreateParamPLineCurve(PLineItemType type)
        {
            switch (type)
            {
                case PLineItemType.Line:
                    return new ParamPLineLine();
                case PLineItemType.Arc:
                    return new ParamPLineArc();
            }
            return null;
        }
    }
}
