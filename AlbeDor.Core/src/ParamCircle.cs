/*
 * A circle's parameter set pairs a center vector with a radius expression. Execute evaluates both
 * against an existing Circle2d or PCircle2d and writes any differences back. Clone, Equals and the
 * dictionary pair copy, compare and persist the unevaluated values.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    public class ParamCircle : ParamCurve
    {
        [Category("基本")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DisplayName("圆心")]
        [PropertyOrder(1)]
        public ParamVector Center { get; set; } = new ParamVector();

        /// <summary>
        /// Unlike the arc classes, the radius expression starts as an empty string rather than
        /// null.
        /// </summary>
        [Category("基本")]
        [DisplayName("半径")]
        [PropertyOrder(2)]
        public string Radius { get; set; } = "";

        public ParamCircle() 
        {
            Type = ParamCurveType.Circle;
        }

        /// <summary>
        /// Handles Circle2d and PCircle2d alike. For any other curve, new Vector2() and radius 0
        /// serve as old values and neither field is written, although changed can still become
        /// true.
        /// </summary>
        public override bool Execute(ParamExecutor executor, Curve2d curve2d)
        {
            bool changed = false;
            Vector2 oldCenter = new Vector2();
            double oldRadius = 0;
            Circle2d circle = null;
            PCircle2d pCircle = null;
            if (curve2d is Circle2d)
            {
                circle = (Circle2d)curve2d;
                oldCenter = circle.Center;
                oldRadius = circle.Radius;
            }
            else if (curve2d is PCircle2d)
            {
                pCircle = (PCircle2d)curve2d;
                oldCenter = pCircle.Center;
                oldRadius = pCircle.Radius;
            }
            List<string> msgList = new List<string>();
            // Both expressions are evaluated before the error check, so their messages come out in
            // one exception.
            Vector2 newCenter = executor.ExecuteVector2(oldCenter, Center, "起点", msgList);
            double newRadius = executor.EvaluateDouble(oldRadius, Radius, "半径", msgList);
            // As in the arc and line classes, errors are thrown before anything is written, so a
            // failing expression leaves the circle untouched.
            if (msgList.Count > 0)
            {
                throw new Exception(string.Join("\n", msgList));
            }
            if (newCenter != null && newCenter != oldCenter)
            {
                if (circle != null)
                    circle.Center = newCenter;
                if (pCircle != null)
                    pCircle.Center = newCenter;
                changed = true;
            }
            // This is an exact comparison, not FloatEQ as in the arc classes, so any difference in
            // the evaluated radius, however small, is written and reported as a change.
            if (newRadius != oldRadius)
            {
                if (circle != null)
                    circle.Radius = newRadius;
                if (pCircle != null)
                    pCircle.Radius = newRadius;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// The center is compared with ParamVector.EQ and the radius as exact text.
        /// </summary>
        public override bool Equals(ParamCurve other)
        {
            ParamCircle pc = other as ParamCircle;
            return ParamVector.EQ(Center, pc.Center) && Radius == pc.Radius;
        }

        public override ParamCurve Clone()
        {
            // Center is copied, so each copy has its own ParamVector.
            return new ParamCircle() 
            {
                BasePoint = this.BasePoint.Clone(), 
                Center = Center.Clone(), 
                Radius = Radius
            };
        }

        /// <summary>
        /// The keys Center and Radius must match the names read back in FromDictionary.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Center", Center);
            dict.Add("Radius", Radius);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Center = props.GetObject<ParamVector>("Center");
            Radius = props.GetString("Radius");
        }
    }
}
