/*
 * Wraps a Spline2d, held in the inherited Curve, as an editable element. Every geometric property
 * reads and writes the spline through the Spline cast, so each one needs Curve to be a Spline2d.
 * Set edits one control or fit point in place by copying new coordinates into a given existing
 * point, optionally wrapped in property-change events, and can also replace the weights. Cloning
 * and serialization are left to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using static AlbeDor.MathLib.VectorExt;
using static AlbeDor.MathLib.ListExt;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 样条曲线(NURBS)
    /// </summary>
    public class LcSpline : LcCurve2d
    {
        /// <summary>
        /// Null when Curve is not a Spline2d, in which case the forwarding properties below throw
        /// NullReferenceException.
        /// </summary>
        public Spline2d Spline { get { return Curve as Spline2d; } }
        public Vector2 StartPoint
        {
            get { return Spline.StartPoint; }
            set { Spline.StartPoint = value; }
        }
        public Vector2 EndPoint 
        { 
            get { return Spline.EndPoint; }
            set { Spline.EndPoint = value; }
        }
        public List<Vector2> ControlPoints 
        {
            get { return Spline.ControlPoints; }
            set { Spline.ControlPoints = value; }
        }
        public List<Vector2> FitPoints 
        {
            get { return Spline.FitPoints; }
            set { Spline.FitPoints = value; }
        }
        public int NumControlPoints 
        {
            get { return Spline.NumControlPoints; }
        }
        public int NumFitPoints 
        {
            get { return Spline.NumFitPoints; }
        }
        public List<double> Knots 
        {
            get { return Spline.Knots; }
            set { Spline.Knots = value; }
        }
        public List<double> Weights 
        {
            get { return Spline.Weights; }
            set { Spline.Weights = value; }
        }
        public int Degree 
        {
            get { return Spline.Degree; }
            set { Spline.Degree = value; }
        }
        /// <summary>
        /// 是否封闭
        /// </summary>
        public bool IsClosed 
        {
            get { return Spline.IsClosed; }
            set { Spline.IsClosed = value; }
        }
        /// <summary>
        /// 拟合点类型:
        /// DoubleKnotFitPoints or SingleKnotFitPoints表示开放Spline
        /// HalfConstraintAtStart or HalfConstraintAtEnd表示半闭合的封闭Spline
        /// FullConstraint表示完全闭合的封闭Spline
        /// </summary>
        public SplineType SpLineType 
        {
            get { return Spline.SplineType; }
            set { Spline.SplineType = value; }
        }

        /// <summary>
        /// Setting the index raises both change events with a null name and null values, so
        /// listeners learn only that something changed; the backing field starts at 1.
        /// </summary>
        public int CurPointIndex { get => curPointIndex; set
            {
                OnPropertyChangedBefore(null, null, null);
                curPointIndex = value;
                OnPropertyChangedAfter(null, null, null);
            } }
        public int curPointIndex = 1;

        public LcSpline()
		{
		    Type = BuiltinElementType.SpLine;
		}
        /// <summary>
        /// 非均匀有理B样条曲线
        /// </summary>
        /// <param name="degree">次数</param>
        /// <param name="controlPoints">控制点</param>
        public LcSpline(int degree, List<Vector2> controlPoints) : this()
        {
            // Both constructors build an open spline: this one from a degree and control points,
            // the next from fit points with the given parameterization.
            Curve = new Spline2d(degree, controlPoints);
            IsClosed = false;
        }
        public LcSpline(ParameterType parameterType, List<Vector2> fitPoints) : this()
        {
            Curve = new Spline2d(parameterType, fitPoints);
            IsClosed = false;
        }

        public override LcElement Clone()
	    {
	        var spline = Document.CreateObject<LcSpline>();
            // A fresh Spline2d is assigned before Copy, so the clone has its own curve object and
            // Spline is not null.
            spline.Curve = new Spline2d();
	        spline.Copy(this);
	        spline.Initilize(Document);
	        return spline;
	    }
	
	    public override void Copy(LcElement src)
	    {
	        base.Copy(src);
	    }
	
	    /// <summary>
	    /// oldPoint is the point being edited and is changed in place, so it must be non-null
	    /// whenever a control or fit point is given.
	    /// </summary>
	    public void Set(Vector2 controlPoint = null, Vector2 fitPoint = null, Vector2 oldPoint = null, List<double> weights = null, bool fireChangedEvent = true, Spline2d spLine2d = null)
        {
            // Without events, the point arguments are copied into oldPoint and weights are
            // applied, with no notifications.
            if(!fireChangedEvent)
            {
                if (controlPoint != null)
                {                      
                    oldPoint.Copy(controlPoint);
                }
                if(fitPoint != null)
                {
                    // When both points are given, the fit point is copied last and wins.
                    oldPoint.Copy(fitPoint);
                }

                if (weights != null)
                    Weights = weights;
            }
            else
            {
                if(controlPoint != null)
                {
                    // Nothing happens unless oldPoint != controlPoint. Otherwise a clone of the
                    // old coordinates is kept, so the after-event reports the previous value even
                    // though oldPoint itself has been overwritten.
                    if (oldPoint != controlPoint)
                    {
                        OnPropertyChangedBefore("ControlPoints", oldPoint, controlPoint);
                        var tmp = oldPoint.Clone();
                        oldPoint.Copy(controlPoint);
                        OnPropertyChangedAfter("ControlPoints", tmp, controlPoint);
                    }
                }
                if(fitPoint != null)
                {
                    if (oldPoint != fitPoint)
                    {
                        OnPropertyChangedBefore("FitPoints", oldPoint, fitPoint);
                        var tmp = oldPoint.Clone();
                        oldPoint.Copy(fitPoint);
                        OnPropertyChangedAfter("FitPoints", tmp, fitPoint);
                    }
                }
                if (weights != null)
                {
                    OnPropertyChangedBefore("Weights", Weights, weights);
                    // The previous weights are copied before replacement, so the after-event can
                    // report them.
                    var tmp = Weights.Clone();
                    Weights = weights;
                    OnPropertyChangedAfter("Weights", tmp, Weights);
                }
            }
        }

        public override Dictionary<String, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null) 
        {
            // Only base data is written; no spline-specific keys are added here.
            dict = base.ToDictionary(dict);            
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props) 
        {
            base.FromDictionary(props);
        }
        
    }
}
