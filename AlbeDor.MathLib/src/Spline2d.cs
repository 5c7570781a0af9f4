/*
 * Stores a 2D spline as control points or fit points, together with knots, weights and degree, and
 * turns it into sample points for drawing, point queries and hit tests. SetControlPoints builds a
 * clamped knot vector and unit weights. SetFitPoints passes the fit points to the helper spline
 * object, builds a knot vector from the spacing of the fit points, and reads the control points
 * back from that helper. PointAt, GetPoints and IsPointOn all end in GetPoint, a rational de Boor
 * evaluation over ControlPoints, Knots and Weights, so Knots must be empty or hold control points
 * + degree + 1 values, and Weights must be empty or hold one value per control point. The
 * transforms change the point lists and return the same instance. GetControlPoints,
 * GetControlPoints1 and GetControlPoints2 each rebuild ControlPoints from FitPoints; the last one
 * uses the piecewise quadratic model that getStrokePoints draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib.Spline;
using System.Text.Json.Serialization;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra;
using System.Runtime.CompilerServices;

namespace AlbeDor.MathLib
{
    //å¦‚æœæ²¡æœ‰FitPointï¼Œç¬¬ä¸€ä¸ªControlPointä¸ºèµ·ç‚¹ï¼Œæœ€åä¸€ä¸ªControlPointä¸ºç»ˆç‚¹
    //å¦‚æœæœ‰FitPointï¼Œç¬¬ä¸€ä¸ªFitPointä¸ºèµ·ç‚¹ï¼Œæœ€åä¸€ä¸ªFitPointä¸ºç»ˆç‚¹
    public class Spline2d : Curve2d
    {
        /// <summary>
        /// æ›²çº¿æ˜¯å¦é—­åˆ
        /// </summary>
        [JsonIgnore]
        public override bool IsClosed => false;

        /// <summary>
        /// èµ·ç‚¹ 
        /// </summary>
        public Vector2 StartPoint {  get; set; }

        /// <summary>
        /// æ ·æ¡çº¿ä¸¤ç«¯çš„åˆ‡çº¿å‘é‡ã€‚å¦‚æœä¸¤ä¸ªä¸ºé›¶ï¼Œè¡¨ç¤ºä»¥â€œFit Pointâ€ä½œä¸ºæ§åˆ¶ç‚¹ã€‚
        /// </summary>
        public Vector2 StartTangents { get; set; } 

        //å¦ä¸€ä¸ªç«¯ç‚¹
        public Vector2 EndPoint { get; set; }
        //å¦ä¸€ä¸ªç«¯ç‚¹çš„åˆ‡çº¿å‘é‡
        public Vector2 EndTangents { get; set; }

        /// <summary>
        /// å‚æ•°æ•°ç»„ä¸­çš„ç¬¬ä¸€ä¸ªå…ƒç´ 
        /// </summary>
        public double StartParameter { get; set; } 

        /// <summary>
        /// ç¬¬äºŒä¸ªå‚æ•°
        /// </summary>
        public double EndParameter { get; set; } 

        /// <summary>
        /// æ‹Ÿåˆç‚¹çš„â€œç»“â€å€¼çš„è®¡ç®—å…¬å¼
        /// </summary>
        public ParameterType ParameterType { set; get; } 

        /// <summary>
        /// æ ·æ¡çº¿çš„æ ·æ¡ç±»å‹ æˆ–åˆ›å»ºæ–¹æ³•
        /// </summary>
        public SplineType SplineType { set; get; } = SplineType.ControlPoints;

        /// <summary>
        /// æ ·æ¡çº¿çš„æ¬¡æ•°
        /// </summary>
        public int Degree { set; get; } = 3; 

        /// <summary>
        /// Fit Pointçš„ç²¾åº¦
        /// </summary>
        public double FitTolerance { set; get; } = 0.00001;

        /// <summary>
        /// æ§åˆ¶ç‚¹çš„æ•°é‡
        /// </summary>
        public int NumControlPoints => ControlPoints.Count; 

        /// <summary>
        /// æ‹Ÿåˆç‚¹çš„æ•°é‡
        /// </summary>
        public int NumFitPoints => FitPoints.Count; 

        /// <summary>
        /// ç»“ç‚¹æ•°é‡
        /// </summary>
        public int NumKnots => Knots.Count; 
        
        /// <summary>
        /// æƒé‡çš„æ•°é‡
        /// </summary>
        public int NumWeights => Weights.Count; 

        /// <summary>
        /// æ§åˆ¶ç‚¹æ•°ç»„ã€‚
        /// </summary>
        public List<Vector2> ControlPoints { set; get; } = new List<Vector2>();
        
        /// <summary>
        /// æ‹Ÿåˆç‚¹æ•°ç»„ã€‚
        /// </summary>
        public List<Vector2> FitPoints { set; get; } = new List<Vector2>(); 

        /// <summary>
        /// ç»“ç‚¹å€¼æ•°ç»„ã€‚
        /// </summary>
        public List<double> Knots { set; get; } = new List<double>(); 

        /// <summary>
        /// æƒé‡å€¼æ•°ç»„ã€‚
        /// </summary>
        public List<double> Weights { set; get; } = new List<double>(); 

        /// <summary>
        /// æŽ§åˆ¶ç‚¹çš„å…¬å·®ã€‚
        /// </summary>
        public double ControlTolerance { set; get; } = 0.00001; 

        /// <summary>
        /// Helper spline that SetFitPoints configures and fills with the fit points;
        /// GetControlPoints3 reads its control points back and GetPointsByFitdata samples it. Each
        /// instance owns its own helper, and Copy does not transfer its state to the target.
        /// </summary>
        private AlbeDor.MathLib.Spline.NurbCurve3DImpl spline3dImpl = new AlbeDor.MathLib.Spline.NurbCurve3DImpl(2);
        public Spline2d()
        {
            Type = Curve2dType.Spline2d;
        }

        /// <summary>
        /// æ ¹æ®æŽ§åˆ¶ç‚¹åˆ›å»ºæ ·æ¡çº¿
        /// </summary>
        /// <param name="controlPoints">æŽ§åˆ¶ç‚¹åˆ—è¡¨</param>
        public Spline2d(int degree, List<Vector2> controlPoints) : this()
        {
            // SetControlPoints may lower the degree: two points give degree 1 and three give
            // degree 2, whatever degree is passed, and fewer than two points leave the spline
            // empty.
            SetControlPoints(controlPoints,degree);
        }

        /// <summary>
        /// æ ¹æ®æ‹Ÿåˆç‚¹åˆ›å»ºæ ·æ¡çº¿
        /// </summary>
        /// <param name="parameterType">å‚æ•°ç±»åž‹</param>
        /// <param name="fitPoints">æ‹Ÿåˆç‚¹åˆ—è¡¨</param>
        public Spline2d(ParameterType parameterType, List<Vector2> fitPoints) : this()
        {
            // Degree still holds its default of 3 here, and SetFitPoints hands that value to the
            // helper spline.
            SetFitPoints(fitPoints, parameterType);
        }

        /// <summary>
        /// Copies member by member from another Spline2d; a source of any other type makes the cast
        /// yield null, and the first member access then throws. Knots goes into a new list and each
        /// point is cloned, but the points are appended to this instance's lists, so a target that
        /// already has points keeps them in front of the copied ones.
        /// </summary>
        public override void Copy(Curve2d src)
        {
            Spline2d ent = src as Spline2d;
            this.Name = ent.Name;
            this.SplineType = ent.SplineType;
            this.StartParameter = ent.StartParameter;
            this.EndParameter = ent.EndParameter;
            this.StartPoint = ent.StartPoint.Clone();
            this.EndPoint = ent.EndPoint.Clone();
            this.Degree = ent.Degree;
            this.IsClosed = ent.IsClosed;
            this.Knots = new List<double>(ent.Knots);
            for (int i = 0; i < ent.NumControlPoints; i++)
            {
                this.ControlPoints.Add(ent.ControlPoints[i].Clone());
            }
            for (int j = 0; j < ent.NumFitPoints; j++)
            {
                this.FitPoints.Add(ent.FitPoints[j].Clone());
            }
        }
        /// <summary>
        /// Works because a new instance starts with empty point lists; its Weights list also stays
        /// empty, which GetPoint treats as every weight being 1.0.
        /// </summary>
        public override Curve2d Clone()
        {
            Spline2d ent = new Spline2d();
            ent.Copy(this);
            return ent;
        }

        #region å˜æ¢

        /// <summary>
        /// Shifts every control point and fit point by offset through each point's own Add call;
        /// this method does not assign Knots, Weights, StartPoint or EndPoint, and it returns the
        /// same instance so calls can be chained.
        /// </summary>
        public override Curve2d Translate(Vector2 offset)
        {
            for (int i = 0; i < NumControlPoints; i++)
            {
                ControlPoints[i].Add(offset);
            }
            for (int i = 0; i < NumFitPoints; i++)
            {
                FitPoints[i].Add(offset);
            }
            return this;
        }
        /// <summary>
        /// Rotates both point lists about basePoint through each point's own RotateAround; knots
        /// and weights need no change because a rigid motion leaves the parameterization as it is.
        /// </summary>
        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            for (int i = 0; i < NumControlPoints; i++)
            {
                ControlPoints[i].RotateAround(basePoint, angle);
            }
            for (int i = 0; i < NumFitPoints; i++)
            {
                FitPoints[i].RotateAround(basePoint, angle);
            }
            return this;
        }
        public override Curve2d Reverse()
        {
            // Reverses the point order, weights and knots, and swaps the end points.
            ControlPoints.Reverse();
            FitPoints.Reverse();
            Weights.Reverse();
            // Reflecting each knot as first + last - k and then reversing keeps the same range and
            // ascending order: [0,0,0,0,1,3,3,3,3] has sum 3 and becomes [0,0,0,0,2,3,3,3,3], so
            // the interior knot now sits the same distance from the other end. An empty list is
            // skipped because First and Last throw on it.
            if (NumKnots > 0)
            {
                double knotSum = Knots.First() + Knots.Last();
                Knots = Knots.Select(k => knotSum - k).Reverse().ToList();
            }
            Vector2 oldStart = StartPoint;
            StartPoint = EndPoint;
            EndPoint = oldStart;
            return this;
        }
        /// <summary>
        /// Reflects both point lists across the line through axisStart along axisDir, again through
        /// each point's own method.
        /// </summary>
        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            for (int i = 0; i < NumControlPoints; i++)
            {
                ControlPoints[i].Mirror(axisStart, axisDir);
            }
            for (int i = 0; i < NumFitPoints; i++)
            {
                FitPoints[i].Mirror(axisStart, axisDir);
            }
            return this;
        }
        public override Curve2d newMirror(Vector2 axisStart, Vector2 axisDir)
        {
            return this;
        }
        /// <summary>
        /// Builds the rotation matrix once and applies it to every control point and fit point;
        /// unlike RotateAround, this path goes through Matrix3.
        /// </summary>
        public override Curve2d Rotate(Vector2 basePoint, double rotateAngle)
        {
            Matrix3 matrix3d = Matrix3.RotateInRadian(rotateAngle, basePoint);
            for (int i = 0; i < NumControlPoints; i++)
            {
                matrix3d.MultiplyPoint(ControlPoints[i]);
            }
            for (int i = 0; i < NumFitPoints; i++)
            {
                matrix3d.MultiplyPoint(FitPoints[i]);
            }
            return this;

        }
        public override Curve2d Move(Vector2 startPoint, Vector2 endPoint)
        {
            // A move between two points is a translation by endPoint - startPoint; start (1,1) and
            // end (4,5) shift every point by (3,4).
            Vector2 moveVector = endPoint - startPoint;
            this.Translate(moveVector);
            return this;
        }
        public override Curve2d Move(Vector2 moveVector)
        {
            this.Translate(moveVector);
            return this;
        }
        public override Curve2d Scale(Vector2 basePoint, double scaleFactor)
        {
            // Same pattern as Rotate, with a scale matrix about basePoint; scaling the control
            // polygon scales the whole spline, so the knots stay unchanged.
            Matrix3 matrix3d = Matrix3.GetScale(basePoint, scaleFactor);
            for (int i = 0; i < NumControlPoints; i++)
            {
                matrix3d.MultiplyPoint(ControlPoints[i]);
            }
            for (int i = 0; i < NumFitPoints; i++)
            {
                matrix3d.MultiplyPoint(FitPoints[i]);
            }
            return this;
        }
        /// <summary>
        /// Unlike the other transforms, this overload stores the point returned by MultiplyPoint
        /// back into each list slot, so the lists end up holding the matrix results.
        /// </summary>
        public override Curve2d Scale(double scaleFactor, Matrix3 matrix3)
        {
            for (int i = 0; i < NumControlPoints; i++)
            {
                ControlPoints[i] = matrix3.MultiplyPoint(ControlPoints[i]);
            }
            for (int i = 0; i < NumFitPoints; i++)
            {
                FitPoints[i] = matrix3.MultiplyPoint(FitPoints[i]);
            }
            return this;
        }
        public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVector, Box2 box2)
        {
            // The matrix is built from basePoint, the per-axis factors in scaleVector and box2,
            // then applied to both point lists as in the uniform Scale.
            Matrix3 matrix3d = Matrix3.GetScale(basePoint, scaleVector, box2);
            for (int i = 0; i < NumControlPoints; i++)
            {
                matrix3d.MultiplyPoint(ControlPoints[i]);
            }
            for (int i = 0; i < NumFitPoints; i++)
            {
                matrix3d.MultiplyPoint(FitPoints[i]);
            }
            return this;
        }
        #endregion

        #region Spline Tools
        /// <summary>
        /// On the curve when within epsilon of the polyline through its sample points.
        /// </summary>
        public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
        {
            var points = GetPoints();
            // Samples come from GetPoints with its default 100 steps per knot span; a spline whose
            // sampling yields fewer than two points has no segment to test and is never reported
            // as hit.
            for (int i = 1; i < points.Length; i++)
            {
                if (MathEx.GetPointIsInLine(point, points[i - 1], points[i], epsilon)) return true;
            }
            return false;
        }

        /// <summary>
        /// ç¦»æ•£åŒ–æ›²çº¿
        /// </summary>
        /// <param name="div">çº¿æ®µæ•°é‡</param>
        /// <param name="scaleInFuture"></param>
        /// <returns></returns>
        public override Vector2[] GetPoints(int div = 100, double scaleInFuture = 1)
        {
            SplineType splineType1 = SplineType;
            // Only the default branch exists, so control-point and fit-point splines alike are
            // sampled from ControlPoints, Knots and Weights.
            switch (splineType1)
            {
                default:
                    return GetPointsByControls(div, scaleInFuture);
            }
        }

        /// <summary>
        /// æŒ‡å®šå‚æ•°ç‚¹çš„åæ ‡
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public Vector2 PointAt(double parameter)
        {
            // With no control points there is nothing to evaluate, so null is returned instead of
            // letting GetPoint throw.
            if (NumControlPoints == 0)
            {
                return null;
            }
            //å¯¹å‚æ•°å½’ä¸€åŒ– 
            double normparam = EndParameter == StartParameter ? 0 
                : (parameter - StartParameter) / (EndParameter - StartParameter);
            // Clamping makes parameters outside [StartParameter, EndParameter] return the end
            // points, and a zero-length range maps every parameter to 0, the start. GetPoint maps
            // the value back onto the knot domain: with knots [0,0,0,0,1,2,2,2,2], a parameter of
            // 1 becomes 0.5 here and 1 again inside GetPoint.
            normparam = MathEx.Clamp(normparam, 0, 1);
            //æ ‡å‡†NURBS
            return GetPoint(normparam, Degree, ControlPoints.ToArray(), Knots.ToArray(), Weights.ToArray());
        }
        /// <summary>
        /// Samples the curve span by span: it collects the distinct knot values that bound each
        /// span, then takes div + 1 evenly spaced parameters inside each span. Two spans with div
        /// 100 give 202 points, and the shared knot value is sampled twice.
        /// </summary>
        private Vector2[] GetPointsByControls(int div = 100, double scaleInFuture = 1)
        {
            List<Vector2> vector2List = new List<Vector2>();
            // The list starts at StartParameter, and the loop adds each knot from index Degree + 1
            // to NumKnots - Degree - 1 that differs from the last value added. For degree 3 and
            // [0,0,0,0,1,2,2,2,2] it reads indices 4 and 5 and ends as [0,1,2], so repeated knots
            // never produce a span of zero length.
            List<double> knotArray = new List<double> { StartParameter };
            double[] startEnd = new double[2] { StartParameter ,EndParameter };
            for (int i = Degree + 1; i < NumKnots - Degree; i++)
            {
                if (knotArray[knotArray.Count - 1] != Knots[i])
                {
                    knotArray.Add(Knots[i]);
                }
            }

            // A negative division count falls back to 20 steps per span.
            div = div < 0 ? 20 : div;
            for (int j = 1; j < knotArray.Count; j++)
            {
                double t0 = knotArray[j - 1];
                double t1 = knotArray[j];
                for (int k = 0; k <= div; k++)
                {
                    // Each sample is mapped from its knot value to the 0..1 range that GetPoint
                    // expects, relative to StartParameter and EndParameter, and the two clamps
                    // keep the result inside that range.
                    double t = ((k / (double)div) * (t1 - t0) + t0 - startEnd[0]) / (startEnd[1] - startEnd[0]);
                    t = Math.Max(t, 0);
                    t = Math.Min(t, 1);
                    var p = GetPoint(t, Degree, ControlPoints.ToArray(), Knots.ToArray(), Weights.ToArray());
                    vector2List.Add(p);
                }
            }
            return vector2List.ToArray();
        }
        /// <summary>
        /// Evaluates a rational B-spline at t in [0,1] with de Boor's algorithm on homogeneous
        /// points. It throws when t is outside [0,1], when degree is below 1, or when degree is
        /// above points.Length - 1. Empty weights become all 1.0, and an empty knot vector becomes
        /// 0, 1, 2 … count + degree, a uniform unclamped vector; a knot vector that is not empty
        /// must hold exactly count + degree + 1 values.
        /// </summary>
        private Vector2 GetPoint(double t, int degree, Vector2[] points, double[] knots, double[] weights)
        {
            int count = points.Length;
            if (t < 0.0 || t > 1.0)
            {
                throw new Error("t out of bounds [0,1]: " + t);
            }
            if (degree < 1)
            {
                throw new Error("degree must be at least 1 (linear)");
            }
            if (degree > count - 1)
            {
                throw new Error("degree must be less than or equal to point count - 1");
            }
            if (weights.Length == 0)
            {
                weights = new double[count];
                for (int i = 0; i < count; ++i)
                {
                    weights[i] = 1.0;
                }
            }
            if (knots.Length == 0)
            {
                knots = new double[count + degree + 1];
                for (int i = 0; i < count + degree + 1; ++i)
                {
                    knots[i] = i;
                }
            } else if (knots.Length != count + degree + 1)
            {
                throw new Error("bad knot vector length");
            }
            // Only knots[degree] to knots[length - 1 - degree] form the domain where the curve is
            // defined; the outer knots only support the basis functions. For 4 points of degree 3
            // with the default knots 0..7, the domain is [3, 4].
            int[] domain = new int[] { degree, knots.Length - 1 - degree };

            // remap t to the domain where the spline is defined
            double low = knots[domain[0]];
            double hight = knots[domain[1]];
            // t is stretched onto that domain, so 0.25 on [3, 4] gives 3.25; the clamps hold the
            // ends exactly.
            t = t * (hight - low) + low;
            t = Math.Max(t, low); 
            t = Math.Min(t, hight);//ç¡®ä¿å‚æ•°æ˜¯åœ¨é‡å½¢çº¿é‡Žä¸‹


            // find s (the spline segment) for the [t] value provided
            int s;
            // Picks the first span whose knot interval contains t, so a t equal to an interior
            // knot is evaluated in the span to its left; if no span matches, s ends at domain[1].
            for (s = domain[0]; s < domain[1]; s++)
            {
                if (t >= knots[s] && t <= knots[s + 1])
                {
                    break;
                }
            }

            // convert points to homogeneous coordinates
            List<Vector3> v = new List<Vector3>();
            // Each point becomes (x·w, y·w, w), so the affine blends below also blend the weights,
            // and the final division by Z gives the rational point.
            for (int i = 0; i < count; i++)
            {
                v.Add(new Vector3(points[i] * weights[i], 0));
                v[i].Z = weights[i];
            }

            // l (level) goes from 1 to the curve degree + 1
            for (int l = 1; l <= degree + 1; l++)
            {
                // i: (i > s - degree - 1 + l) (i < s + 1)
                for (int i = s; i > s - degree - 1 + l; i--)
                {
                    // Blend factor between neighbouring points at this level, taken over knots i
                    // and i + degree + 1 - l. For degree 1, points (0,0) and (2,0), default knots
                    // [0,1,2,3] and t 0.5: t becomes 1.5, s is 1, a is (1.5 - 1) / (2 - 1) = 0.5,
                    // v[1] becomes (1,0,1), and the result is (1,0).
                    double a = (t - knots[i]) / (knots[i + degree + 1 - l] - knots[i]);
                    v[i] = (1.0 - a) * v[i - 1] + a * v[i];
                }
            }

            // convert back to cartesian and return
            return new Vector2(v[s].X / v[s].Z, v[s].Y / v[s].Z);
            
        }

        /// <summary>
        /// è®¡ç®—ç»“ç‚¹æ•°ç»„
        /// </summary>
        /// <param name="degree"></param>
        /// <param name="numControlPoints"></param>
        /// <returns></returns>
        private List<double> GetKnots(int degree, int numControlPoints)
        {
            // Keeps an existing knot vector that already has degree + numControlPoints + 1 values;
            // otherwise it builds a clamped uniform one. In that vector the first degree + 1
            // values are 0, the last degree + 1 repeat the largest value, and the inner knots step
            // by 1; degree 3 with 5 control points gives [0,0,0,0,1,2,2,2,2].
            if(Knots.Count == 0 || Knots.Count != degree + numControlPoints + 1)
            {
                Knots.Clear();
                for (int i = 0; i < degree + numControlPoints + 1; i++)
                {
                    // Values start at -degree so that index degree holds 0. The next loop sets the
                    // first degree entries to 0 and the last degree entries to the value at index
                    // Count - 1 - degree: -3..5 becomes [0,0,0,0,1,2,2,2,2].
                    Knots.Add(i - degree);
                }
                for (int i = 0; i < degree; i++)
                {
                    Knots[i] = 0;
                    Knots[Knots.Count - 1 - i] = Knots[Knots.Count - 1 - degree];
                }
            }
            return Knots;
        }

        /// <summary>
        /// æ ¹æ®æŽ§åˆ¶ç‚¹ç”Ÿæˆæ‹Ÿåˆç‚¹ 
        /// </summary>
        /// <returns></returns>
        public List<Vector2> GetFitPoints()
        {
            // Fit points are computed only when none are stored, and the result is kept in
            // FitPoints, so later calls return that list without evaluating again.
            if (FitPoints.Count == 0)
            {
                var mins = GetSpanKnots(Degree);
                foreach (double d in mins)
                {
                    // Each domain knot is divided by EndParameter - StartParameter to get the 0..1
                    // value that GetPoint takes; this equals the normalized knot when
                    // StartParameter is 0, as the knots from GetKnots(int, int) have. For
                    // [0,0,0,0,1,2,2,2,2], the points are taken at 0, 0.5 and 1.
                    double u = d / (EndParameter - StartParameter);
                    FitPoints.Add(GetPoint(u, Degree, ControlPoints.ToArray(), Knots.ToArray(), Weights.ToArray()));
                }
            }
            return FitPoints;
        }

        /// <summary>
        /// The list passed in is stored itself, not copied, so later edits by the caller change the
        /// spline. The start and end parameters come from the first and last knot, and the start
        /// and end points come from the first and last control points.
        /// </summary>
        public void SetControlPoints(List<Vector2> points, int degree = 3)
        {
            if (points.Count == 0 || points.Count == 1)
            {
                return;
            }
            // Fewer than four points cannot carry a cubic, so the degree drops to point count - 1,
            // which meets GetPoint's rule that degree is at most count - 1.
            if (points.Count < 4)
            {
                Degree = points.Count - 1;
            }
            else
            {
                Degree = degree;
            }
            ControlPoints = points;
            this.SplineType = SplineType.ControlPoints;
            GetKnots(Degree, NumControlPoints);
            StartParameter = Knots.First();
            EndParameter = Knots.Last();
            StartPoint = ControlPoints.First();
            EndPoint = ControlPoints.Last();
            // Appends one 1.0 per control point; any weights already in the list stay in front of
            // these.
            for (int i = 0; i < NumControlPoints; i++)
            {
                Weights.Add(1.0);
            }
        }
        /// <summary>
        /// Builds a knot vector from the spacing of the fit points as a running sum over the
        /// numFitPoints - 1 steps, then pads it to numFitPoints + 6 values whatever Degree is. Fit
        /// points (0,0), (3,0), (3,4) with Chord give the sums 3 and 7 and the knots
        /// [0,0,0,0,3,7,7,7,7]. A ParameterType other than the three listed adds no sums, which
        /// leaves seven zeros.
        /// </summary>
        private List<double> GetKnots(ParameterType parameterType, int numFitPoints)
        {
            Knots.Clear();
            double addValue = 0;
            switch (parameterType)
            {
                case ParameterType.Chord:
                    for (int i = 0; i < numFitPoints - 1; i++)
                    {
                        addValue += FitPoints[i].DistanceTo(FitPoints[i + 1]);
                        Knots.Add(addValue);
                    }
                    break;
                // Square uses the square root of each distance; Unify adds 1 per fit point step.
                case ParameterType.Square:
                    for (int i = 0; i < numFitPoints - 1; i++)
                    {
                        addValue += Math.Sqrt(FitPoints[i].DistanceTo(FitPoints[i + 1]));
                        Knots.Add(addValue);
                    }
                    break;
                case ParameterType.Unify:
                    for (int i = 0; i < numFitPoints - 1; i++)
                    {
                        addValue += 1.0;
                        Knots.Add(addValue);
                    }
                    break;
            }
            // Each pass puts a 0 at the front and repeats the current last value at the back; one
            // more 0 after the loop gives four leading zeros, and the final sum appears four
            // times.
            for (int i = 0; i < 3; i++)
            {
                Knots.Insert(0, 0);
                Knots.Add(Knots.Last());
            }
            Knots.Insert(0, 0);
            return Knots;
        }
        public void SetFitPoints(List<Vector2> pooints,ParameterType parameterType)
        {
            // Everything the helper spline needs is set first, because GetControlPoints3 reads its
            // control points at the end; a ParameterType other than the three listed uses the
            // chord setting.
            switch (parameterType)
            {
                case ParameterType.Chord:
                    spline3dImpl.setFitKnotParameterization(AlbeDor.MathLib.Spline.NurbCurve3DImpl.KnotParameterization.kChord);
                    break;
                case ParameterType.Square:
                    spline3dImpl.setFitKnotParameterization(AlbeDor.MathLib.Spline.NurbCurve3DImpl.KnotParameterization.kSqrtChord);
                    break;
                case ParameterType.Unify:// ä¸€è‡´çš„ä¼ é€’çŸ©é˜µå‚æ•°
                    spline3dImpl.setFitKnotParameterization(AlbeDor.MathLib.Spline.NurbCurve3DImpl.KnotParameterization.kUniform);
                    break;
                    default://é»˜è®¤å’Œç­‰äºŽChord type
                    spline3dImpl.setFitKnotParameterization(AlbeDor.MathLib.Spline.NurbCurve3DImpl.KnotParameterization.kChord);
                    break;
            }

            // The helper works in 3D, so each fit point is passed with Z = 0, together with the
            // Degree currently set on this spline.
            var pnts = new List<AlbeDor.MathLib.Hatch.RegionPoint3D>();
            foreach (var item in pooints)
            {
                pnts.Add(new AlbeDor.MathLib.Hatch.RegionPoint3D(item.X, item.Y, 0));
            }
            spline3dImpl.setFitData(Degree, pnts);

            // The list is stored itself, not copied; an empty list makes FitPoints.First() throw
            // below.
            FitPoints = pooints;
            ParameterType = parameterType;
            this.SplineType = SplineType.FitPoints;
            GetKnots(parameterType, NumFitPoints);
            StartParameter = Knots.First();
            EndParameter = Knots.Last();
            StartPoint = FitPoints.First();
            EndPoint = FitPoints.Last();
            ControlPoints = GetControlPoints3();
            // Clearing the weights makes GetPoint treat every control point as having weight 1.0.
            Weights.Clear();
        }

        /// <summary>
        /// Solves for interpolating control points with one row per fit point. The first and last
        /// rows are identity rows whose right sides add a third of the end knot span times the end
        /// tangent; both tangent arrays are zero, so these rows set the first and last solution
        /// rows to the end fit points. Inner row j links unknowns j - 1, j and j + 1 through knot
        /// spans j + 1 to j + 4 and has (span j + 2 + span j + 3) times fit point j on the right.
        /// </summary>
        public List<Vector2> GetControlPoints()
        {
            ControlPoints.Clear();
            int fitCount = NumFitPoints;
            double[] startTangent = new double[2];
            double[] endTangent = new double[2];
            double[] knotSpans = new double[fitCount + Degree + 3];
            // knotSpans[i] holds Knots[i + 1] - Knots[i] for i from Degree to fitCount + Degree -
            // 2 and stays 0 elsewhere. With Degree 3 and knots [0,0,0,0,3,7,7,7,7], knotSpans[3]
            // is 3 and knotSpans[4] is 4, so row 1 gets 16/7, 24/7 and 9/7, and its right side is
            // 7 times the middle fit point.
            for (int i = Degree; i < fitCount + Degree - 1; i++)
            {
                knotSpans[i] = Knots[i + 1] - Knots[i];
            }
            double[,] coefficients = new double[fitCount, fitCount];
            double[,] rightSide = new double[fitCount, 2];
            coefficients[0, 0] = 1.0;
            coefficients[fitCount - 1, fitCount - 1] = 1.0;
            rightSide[0, 0] = FitPoints[0].X + knotSpans[3] / 3.0 * startTangent[0];
            rightSide[0, 1] = FitPoints[0].Y + knotSpans[3] / 3.0 * startTangent[1];
            rightSide[fitCount - 1, 0] = FitPoints[fitCount - 1].X + knotSpans[fitCount + 1] / 3.0 * endTangent[0];
            rightSide[fitCount - 1, 1] = FitPoints[fitCount - 1].Y + knotSpans[fitCount + 1] / 3.0 * endTangent[1];
            for (int j = 1; j < fitCount - 1; j++)
            {
                coefficients[j, j - 1] = Math.Pow(knotSpans[j + 3], 2.0) / (knotSpans[j + 1] + knotSpans[j + 2] + knotSpans[j + 3]);
                coefficients[j, j] = knotSpans[j + 3] * (knotSpans[j + 1] + knotSpans[j + 2]) / (knotSpans[j + 1] + knotSpans[j + 2] + knotSpans[j + 3]) + knotSpans[j + 2] * (knotSpans[j + 3] + knotSpans[j + 4]) / (knotSpans[j + 2] + knotSpans[j + 3] + knotSpans[j + 4]);
                coefficients[j, j + 1] = Math.Pow(knotSpans[j + 2], 2.0) / (knotSpans[j + 2] + knotSpans[j + 3] + knotSpans[j + 4]);
                rightSide[j, 0] = (knotSpans[j + 2] + knotSpans[j + 3]) * FitPoints[j].X;
                rightSide[j, 1] = (knotSpans[j + 2] + knotSpans[j + 3]) * FitPoints[j].Y;
            }
            var rm1 = DenseMatrix.OfArray(coefficients);
            DenseMatrix rightSideMatrix = DenseMatrix.OfArray(rightSide);
            // MathNet's pseudo-inverse gives the least-squares answer of smallest norm, which
            // equals the exact solution when the matrix is invertible.
            Matrix<double> solution = rm1.PseudoInverse() * rightSideMatrix;
            // The end fit points are placed around the solution rows, so the list holds fitCount +
            // 2 points; with zero tangents and an exact solve, the first two and the last two are
            // at the same positions.
            ControlPoints.Add(FitPoints[0].Clone());
            for (int k = 0; k < solution.RowCount; k++)
            {
                ControlPoints.Add(new Vector2(solution[k, 0], solution[k, 1]));
            }
            ControlPoints.Add(FitPoints.Last().Clone());
            return ControlPoints;
        }
        /// <summary>
        /// Solves a system of NumFitPoints + 2 rows, one per control point. Rows 0 and count - 1
        /// set the end control points to the end fit points. Rows 1 and count - 2 state that 9
        /// times the second or second-to-last point minus 3 times its inner neighbour equals 6
        /// times the end fit point. Inner rows reuse the band weights of GetControlPoints with span
        /// indices lowered by one, against fit point j - 1, and every solution row becomes a
        /// control point.
        /// </summary>
        public List<Vector2> GetControlPoints1()
        {
            //æ³¨æ„è¿™é‡Œå’Œgetcontrolpointsç‰ˆæœ¬æœ‰å¾ˆå¤šæŒ‡å‘ç¼ºé™·ï¼Œå·²çŸ¥å­˜åœ¨bug
            ControlPoints.Clear();
            int count = NumFitPoints + 2;
            double[] knotSpans = new double[count + Degree + 3];
            // Spans are filled over the same index range as in GetControlPoints, although the
            // array is two entries longer.
            for (int i = Degree; i < count + Degree - 1 - 2; i++)
            {
                knotSpans[i] = Knots[i + 1] - Knots[i];
            }
            double[,] coefficients = new double[count, count];
            double[,] rightSide = new double[count, 2];
            coefficients[count - 1, count - 1] = 1.0;
            coefficients[0, 0] = 1.0;
            coefficients[count - 2, count - 2] = 9.0;
            coefficients[1, 1] = 9.0;
            coefficients[count - 2, count - 3] = -3.0;
            coefficients[1, 2] = -3.0;
            rightSide[0, 0] = FitPoints[0].X;
            rightSide[0, 1] = FitPoints[0].Y;
            rightSide[1, 0] = FitPoints[0].X * 6;
            rightSide[1, 1] = FitPoints[0].Y * 6;
            rightSide[count-2, 0] = FitPoints.Last().X * 6;
            rightSide[count-2, 1] = FitPoints.Last().Y * 6;
            rightSide[count-1, 0] = FitPoints.Last().X;
            rightSide[count-1, 1] = FitPoints.Last().Y;
            for (int j = 2; j < count - 2; j++)
            {
                coefficients[j, j - 1] = Math.Pow(knotSpans[j + 3 - 1], 2.0) / (knotSpans[j + 1 - 1] + knotSpans[j + 2 - 1] + knotSpans[j + 3 - 1]);
                coefficients[j, j] = knotSpans[j + 3 - 1] * (knotSpans[j + 1 - 1] + knotSpans[j + 2 - 1]) / (knotSpans[j + 1 - 1] + knotSpans[j + 2 - 1] + knotSpans[j + 3 - 1]) + knotSpans[j + 2 - 1] * (knotSpans[j + 3 - 1] + knotSpans[j + 4 - 1]) / (knotSpans[j + 2 - 1] + knotSpans[j + 3 - 1] + knotSpans[j + 4 - 1]);
                coefficients[j, j + 1] = Math.Pow(knotSpans[j + 2 - 1], 2.0) / (knotSpans[j + 2 - 1] + knotSpans[j + 3 - 1] + knotSpans[j + 4 - 1]);
                rightSide[j, 0] = (knotSpans[j + 2 - 1] + knotSpans[j + 3 - 1]) * FitPoints[j - 1].X;
                rightSide[j, 1] = (knotSpans[j + 2 - 1] + knotSpans[j + 3 - 1]) * FitPoints[j - 1].Y;
            }
            var rm = DenseMatrix.OfArray(coefficients);
            DenseMatrix rm2 = DenseMatrix.OfArray(rightSide);
            Matrix<double> solution = rm.PseudoInverse() * rm2;
            for (int k = 0; k < solution.RowCount; k++)
            {
                ControlPoints.Add(new Vector2(solution[k, 0], solution[k, 1]));
            }
            return ControlPoints;
        }

        public void SplineFit(int splineType,int splineSegs)
        {
            if(splineSegs<0)
            {
                splineSegs = -splineSegs;
            }
            if (splineType != 0 && splineType != 1)//ä¸æ˜¯0å’Œ1è¿”å›ž
            {
                return;
            }
            else//æ˜¯0æˆ–è€…æ˜¯1
            {
                foreach(var item in FitPoints)
                {

                }
            }
        }
        /// <summary>
        /// Rebuilds ControlPoints so that the quadratic pieces drawn by getStrokePoints pass
        /// through the fit points. Each fit point gets a ratio r that places it between its
        /// neighbours by distance, and its row reads fit point = (1 - r)²/2·C[i-1] + ((1 - r)²/2 +
        /// 2r(1 - r) + r²/2)·C[i] + r²/2·C[i+1]. That is the quadratic from mid(C[i-1], C[i]) over
        /// C[i] to mid(C[i], C[i+1]), taken at r; GetMatrix factors this matrix and the passes
        /// below solve it for X and Y.
        /// </summary>
        public void GetControlPoints2()
        {
            ControlPoints.Clear();
            int fitCount = FitPoints.Count;
            // Closed curves with fewer than three fit points copy up to two of them.
            if (IsClosed && fitCount < 3)
            {
                if (fitCount > 0)
                {
                    ControlPoints.Add(FitPoints[0].Clone());
                }
                if (fitCount > 1)
                {
                    ControlPoints.Add(FitPoints[1].Clone());
                }
                return;
            }
            if (!IsClosed && fitCount < 4)
            {
                if (ControlPoints.Count == 3)
                {
                    return;
                }
                // With two or three fit points the ends are used directly; a third point adds the
                // one quadratic control that makes the curve pass through the middle point, unless
                // GetThreePointsControl returns null.
                if (fitCount > 0)
                {
                    ControlPoints.Add(FitPoints[0].Clone());
                }
                if (fitCount > 2)
                {
                    Vector2 threePointsControl = GetThreePointsControl(FitPoints[0], FitPoints[1], FitPoints[2]);
                    if (threePointsControl != null)
                    {
                        ControlPoints.Add(threePointsControl);
                    }
                }
                if (fitCount > 1)
                {
                    // Added without Clone, so this control point is the same object as the last
                    // fit point.
                    ControlPoints.Add(FitPoints.Last());
                }
                return;
            }
            // An open curve solves only for the fitCount - 2 inner controls, since its end
            // controls are the end fit points; a closed curve solves for one control per fit
            // point.
            int segmentCount = 0;
            if (IsClosed)
            {
                segmentCount = fitCount;
            }
            else
            {
                segmentCount = fitCount - 2;
            }
            double[] ratios = new double[segmentCount];
            if (IsClosed)
            {
                // In the closed case the ratios wrap around: the first uses the last-to-first and
                // first-to-second distances, and the last uses the two distances around the last
                // fit point.
                double prevDistance = FitPoints[fitCount - 1].DistanceTo(FitPoints[0]);
                double nextDistance = FitPoints[1].DistanceTo(FitPoints[0]);
                ratios[0] = prevDistance / (prevDistance + nextDistance);
                for (int i = 1; i < segmentCount - 1; i++)
                {
                    prevDistance = nextDistance;
                    nextDistance = FitPoints[i + 1].DistanceTo(FitPoints[i]);
                    ratios[i] = prevDistance / (prevDistance + nextDistance);
                }
                prevDistance = FitPoints[fitCount - 1].DistanceTo(FitPoints[fitCount - 2]);
                nextDistance = FitPoints[0].DistanceTo(FitPoints[fitCount - 1]);
                ratios[segmentCount - 1] = prevDistance / (prevDistance + nextDistance);
            }
            else
            {
                // At the open ends the next distance is halved for the first ratio, and the last
                // distance is doubled for the last ratio. Fit points (0,0), (1,0), (3,0), (6,0)
                // give ratios[0] = 1 / (1 + 2/2) = 0.5 and ratios[1] = 2 / (2 + 2·3) = 0.25.
                double prevDistance = FitPoints[1].DistanceTo(FitPoints[0]);
                double nextDistance = FitPoints[2].DistanceTo(FitPoints[1]);
                ratios[0] = prevDistance / (prevDistance + nextDistance / 2.0);
                for (int j = 1; j < segmentCount - 1; j++)
                {
                    prevDistance = nextDistance;
                    nextDistance = FitPoints[j + 2].DistanceTo(FitPoints[j + 1]);
                    ratios[j] = prevDistance / (prevDistance + nextDistance);
                }
                prevDistance = nextDistance;
                nextDistance = FitPoints[segmentCount].DistanceTo(FitPoints[segmentCount + 1]);
                ratios[segmentCount - 1] = prevDistance / (prevDistance + 2.0 * nextDistance);
            }
            // A null result leaves ControlPoints empty.
            double[] factors = GetMatrix(fitCount, IsClosed, ratios);
            if (factors == null)
            {
                return;
            }
            double[] forwardX = new double[segmentCount];
            double[] forwardY = new double[segmentCount];
            double[] resultX = new double[segmentCount];
            double[] resultY = new double[segmentCount];
            if (IsClosed)
            {
                // Each span is a view into the single array from GetMatrix, laid out as diagonal,
                // upper, lower, last column and last row; these offsets must match the ones used
                // there.
                Span<double> diagonal = factors.AsSpan().Slice(0);
                Span<double> upper = factors.AsSpan().Slice(fitCount);
                Span<double> lower = factors.AsSpan().Slice(2 * fitCount - 1);
                Span<double> lastColumn = factors.AsSpan().Slice(3 * fitCount - 2);
                Span<double> lastRow = factors.AsSpan().Slice(4 * fitCount - 4);
                // The forward pass solves L·y = b row by row: each y is the right side minus the
                // lower entry times the previous y, divided by the diagonal. The last row also
                // subtracts the last-row entries, which carry the wrap-around coupling of a closed
                // curve.
                forwardX[0] = FitPoints[0].X / diagonal[0];
                forwardY[0] = FitPoints[0].Y / diagonal[0];
                for (int i = 1; i < segmentCount - 1; i++)
                {
                    forwardX[i] = (FitPoints[i].X - lower[i - 1] * forwardX[i - 1]) / diagonal[i];
                    forwardY[i] = (FitPoints[i].Y - lower[i - 1] * forwardY[i - 1]) / diagonal[i];
                }
                forwardX[segmentCount - 1] = FitPoints[segmentCount - 1].X - lower[segmentCount - 2] * forwardX[segmentCount - 2];
                forwardY[segmentCount - 1] = FitPoints[segmentCount - 1].Y - lower[segmentCount - 2] * forwardY[segmentCount - 2];
                for (int i = 0; i < segmentCount - 2; i++)
                {
                    forwardX[segmentCount - 1] -= forwardX[i] * lastRow[i];
                    forwardY[segmentCount - 1] -= forwardY[i] * lastRow[i];
                }
                forwardX[segmentCount - 1] /= diagonal[segmentCount - 1];
                forwardY[segmentCount - 1] /= diagonal[segmentCount - 1];
                // The back pass solves U·x = y from the bottom up; in the closed case each row
                // also subtracts its last-column entry times the last unknown.
                resultX[segmentCount - 1] = forwardX[segmentCount - 1] / diagonal[segmentCount - 1];
                resultY[segmentCount - 1] = forwardY[segmentCount - 1] / diagonal[segmentCount - 1];
                resultX[segmentCount - 2] = (forwardX[segmentCount - 2] - upper[segmentCount - 2] * resultX[segmentCount - 1]) / diagonal[segmentCount - 2];
                resultY[segmentCount - 2] = (forwardY[segmentCount - 2] - upper[segmentCount - 2] * resultY[segmentCount - 1]) / diagonal[segmentCount - 2];
                for (int i = segmentCount - 3; i >= 0; i--)
                {
                    resultX[i] = (forwardX[i] - upper[i] * resultX[i + 1] - lastColumn[i] * resultX[segmentCount - 1]) / diagonal[i];
                    resultY[i] = (forwardY[i] - upper[i] * resultY[i + 1] - lastColumn[i] * resultY[segmentCount - 1]) / diagonal[i];
                }
                for (int i = 0; i < segmentCount; i++)
                {
                    ControlPoints.Add(new Vector2(resultX[i], resultY[i]));
                }
            }
            else
            {
                // The open layout holds fitCount - 2 diagonal values, then fitCount - 3 upper and
                // fitCount - 3 lower values; for 4 fit points the array is [d0, d1, u0, l0].
                Span<double> diagonal = factors.AsSpan().Slice(0);
                Span<double> upper = factors.AsSpan().Slice(fitCount - 2);
                Span<double> lower = factors.AsSpan().Slice(2 * fitCount - 5);
                // The first inner row moves the known term (1 - r)² times the first fit point to
                // the right side, because the first control is that fit point itself.
                forwardX[0] = (FitPoints[1].X - FitPoints[0].X * (1.0 - ratios[0]) * (1.0 - ratios[0])) / diagonal[0];
                forwardY[0] = (FitPoints[1].Y - FitPoints[0].Y * (1.0 - ratios[0]) * (1.0 - ratios[0])) / diagonal[0];
                for (int i = 1; i < segmentCount - 1; i++)
                {
                    forwardX[i] = (FitPoints[i + 1].X - lower[i - 1] * forwardX[i - 1]) / diagonal[i];
                    forwardY[i] = (FitPoints[i + 1].Y - lower[i - 1] * forwardY[i - 1]) / diagonal[i];
                }
                // Likewise, the last row subtracts r² times the last fit point, which is the last
                // control.
                forwardX[segmentCount - 1] = (FitPoints[segmentCount].X - FitPoints[segmentCount + 1].X * ratios[fitCount - 3] * ratios[fitCount - 3] - lower[segmentCount - 2] * forwardX[segmentCount - 2]) / diagonal[segmentCount - 1];
                forwardY[segmentCount - 1] = (FitPoints[segmentCount].Y - FitPoints[segmentCount + 1].Y * ratios[fitCount - 3] * ratios[fitCount - 3] - lower[segmentCount - 2] * forwardY[segmentCount - 2]) / diagonal[segmentCount - 1];
                resultX[segmentCount - 1] = forwardX[segmentCount - 1] / diagonal[segmentCount - 1];
                resultY[segmentCount - 1] = forwardY[segmentCount - 1] / diagonal[segmentCount - 1];
                for (int i = segmentCount - 2; i >= 0; i--)
                {
                    resultX[i] = (forwardX[i] - upper[i] * resultX[i + 1]) / diagonal[i];
                    resultY[i] = (forwardY[i] - upper[i] * resultY[i + 1]) / diagonal[i];
                }
                // The end fit points surround the solved inner controls, so an open curve ends up
                // with fitCount control points.
                ControlPoints.Add(FitPoints[0].Clone());
                for (int i = 0; i < segmentCount; i++)
                {
                    ControlPoints.Add(new Vector2(resultX[i], resultY[i]));
                }
                ControlPoints.Add(FitPoints[fitCount - 1].Clone());
            }
        }

        /// <summary>
        /// Draws the controls as a chain of quadratic pieces: piece i runs from mid(C[i-1], C[i])
        /// over C[i] to mid(C[i], C[i+1]), except that an open curve starts at its first control
        /// and ends at its last. Each piece adds 21 points (20 steps), so where two pieces meet,
        /// their shared point is listed twice.
        /// </summary>
        private List<Vector2> getStrokePoints()
        {
            List<Vector2> list = new List<Vector2>();
            int segmentsPerQuad = 20;
            int count = NumControlPoints;
            if(IsClosed)
            {
                count -= 2;
            }
            Vector2 start = null;
            Vector2 control = null;
            Vector2 end = null;
            // An open list of n controls gives n - 2 pieces; 5 controls give C0 over C1 to
            // mid(C1,C2), then mid(C1,C2) over C2 to mid(C2,C3), then mid(C2,C3) over C3 to C4.
            for (int i = 1; i < count - 1; i++)
            {
                int quadPoints = GetQuadPoints(i, out start, out control, out end);
                if (quadPoints > 2)
                {
                    StrokeQuad(list, start, control, end, segmentsPerQuad);
                }
                else if (quadPoints > 1)
                {
                    list.Add(start.Clone());
                }
            }
            if (isClosed && end != null)
            {
                list.Add(end.Clone());
            }
            return list;
        }

        /// <summary>
        /// Returns how many of start, control and end were found for piece iSeg and fills the out
        /// points; 3 means a full quadratic. Open curves with fewer than four controls return their
        /// first two or three controls as one piece, whatever iSeg is above 0.
        /// </summary>
        private int GetQuadPoints(int iSeg, out Vector2 pvStart, out Vector2 pvControl, out Vector2 pvEnd)
        {
            int count = NumControlPoints;
            int previous = iSeg - 1;
            int current = iSeg;
            int next = iSeg + 1;
            pvStart = null;
            pvControl = null;
            pvEnd = null;
            if (IsClosed)
            {
                if (count < 3)
                {
                    return 0;
                }
                // Indices wrap modulo the control count and shift down by one, so with 5 controls
                // piece 1 uses C4, C0 and C1: start mid(C4,C0), control C0, end mid(C0,C1).
                previous = (previous + count - 1) % count;
                current--;
                next = (next + count - 1) % count;
                pvStart = (ControlPoints[previous] + ControlPoints[current]) / 2.0;//çŸ¢é‡è¿ç®—
                pvControl = ControlPoints[current];
                pvEnd = (ControlPoints[current] + ControlPoints[next]) / 2.0;//çŸ¢é‡è¿ç®—
            }
            else
            {
                if (iSeg < 1)
                {
                    return 0;
                }
                if (count < 1)
                {
                    return 0;
                }
                pvStart = ControlPoints[0].Clone();
                if (count < 2)
                {
                    return 1;
                }
                pvEnd = ControlPoints[1].Clone();
                if (count < 3)
                {
                    return 2;
                }
                pvControl = pvEnd.Clone();
                pvEnd = ControlPoints[2];
                if (count < 4)
                {
                    return 3;
                }
                if (previous < 1)
                {
                    pvStart = ControlPoints[0].Clone();
                }
                else
                {
                    pvStart = (ControlPoints[previous] + ControlPoints[current]) / 2.0;//çŸ¢é‡è¿ç®—
                }
                pvControl = ControlPoints[current].Clone();
                if (next > count - 2)
                {
                    pvEnd = ControlPoints[count - 1].Clone();
                }
                else
                {
                    pvEnd = (ControlPoints[current] + ControlPoints[next]) / 2.0;//çŸ¢é‡è¿ç®—
                }
            }
            return 3;
        }
        private Vector2 GetQuadPoint(Vector2 x1, Vector2 c1, Vector2 x2, double dt)
        {
            // Quadratic Bezier in Bernstein form: dt 0 gives x1, dt 1 gives x2, and dt 0.5 gives
            // x1/4 + c1/2 + x2/4.
            return x1 * (1.0 - dt) * (1.0 - dt) + c1 * 2.0 * dt * (1.0 - dt) + x2 * dt * dt;
        }

        private void StrokeQuad(List<Vector2> plist, Vector2 vx1, Vector2 vc1, Vector2 vx2, int iSeg)
        {
            // A segment count below 1 adds only a copy of the start point; otherwise iSeg + 1
            // points from dt 0 to 1 are appended, both ends included.
            if (iSeg < 1)
            {
                plist.Add(vx1.Clone());
                return;
            }
            Vector2 item = null;
            for (int i = 0; i <= iSeg; i++)
            {
                double dt = i / (double)iSeg;
                item = GetQuadPoint(vx1, vc1, vx2, dt);
                plist.Add(item);
            }
        }
        #region ä¸Ž GetControlPoints2 æœ‰å…³çš„å·¥å…·å‡½æ•°
        /// <summary>
        /// Finds the control C of a quadratic from x1 to x3 that passes x2 at r = |x1x2| / (|x1x2|
        /// + |x2x3|), by solving x2 = (1 - r)²·x1 + 2r(1 - r)·C + r²·x3. A ratio within
        /// ControlTolerance of 0 or 1 would divide by a near-zero r(1 - r), so null is returned
        /// instead. For (0,0), (1,1), (2,0), r is 0.5 and C is (1,2).
        /// </summary>
        private Vector2 GetThreePointsControl(Vector2 x1, Vector2 x2, Vector2 x3)
        {
            double firstDistance = x2.DistanceTo(x1);
            double secondDistance = x3.DistanceTo(x2);
            double ratio = firstDistance / (firstDistance + secondDistance);
            if (ratio < ControlTolerance || ratio > 1.0 - ControlTolerance)
            {
                return null;
            }
            return (x2 - x1 * (1.0 - ratio) * (1.0 - ratio) - x3 * ratio * ratio) / ratio / (1.0 - ratio) / 2.0;
        }

        /// <summary>
        /// Factors the matrix of GetControlPoints2 as L·U, where L and U share the diagonal d (each
        /// entry a square root), L holds the lower band and U the upper band. For each ratio t the
        /// row has lower (1 - t)²/2, diagonal (1 - t)²/2 + 2t(1 - t) + t²/2 and upper t²/2, and
        /// closed curves add a last column and a last row for the wrapped corner terms. It returns
        /// null unless a closed curve has at least 3 points and one ratio each, or an open one has
        /// at least 4 points and iCount - 2 ratios.
        /// </summary>
        private double[] GetMatrix(int iCount, bool bClosed, double[] dt)
        {
            if (bClosed && (iCount < 3 || dt.Length != iCount))
            {
                return null;
            }
            if (!bClosed && (iCount < 4 || dt.Length != iCount - 2))
            {
                return null;
            }
            // The length is 5·iCount - 6 when closed (diagonal iCount, upper and lower iCount - 1
            // each, last column and last row iCount - 2 each) and 3·iCount - 8 when open (diagonal
            // iCount - 2, upper and lower iCount - 3 each).
            double[] array = new double[(bClosed ? 5 : 3) * iCount - (bClosed ? 6 : 8)];
            if (bClosed)
            {
                Span<double> diagonal = array.AsSpan().Slice(0);
                Span<double> upper = array.AsSpan().Slice(iCount);
                Span<double> lower = array.AsSpan().Slice(2 * iCount - 1);
                Span<double> lastColumn = array.AsSpan().Slice(3 * iCount - 2);
                Span<double> lastRow = array.AsSpan().Slice(4 * iCount - 4);
                // Each entry follows from matching L·U to the matrix: d[i]² +
                // lower[i-1]·upper[i-1] is the diagonal entry, d[i]·upper[i] is the entry to its
                // right, and lower[i-1]·d[i-1] is the entry to its left. For t = 0.5 the diagonal
                // entry is 0.125 + 0.5 + 0.125 = 0.75, so d[0] is about 0.866.
                double lowerTerm = (1.0 - dt[0]) * (1.0 - dt[0]) / 2.0;
                double upperTerm = dt[0] * dt[0] / 2.0;
                double diagonalTerm = lowerTerm + 2.0 * dt[0] * (1.0 - dt[0]) + upperTerm;
                diagonal[0] = Math.Sqrt(diagonalTerm);
                upper[0] = upperTerm / diagonal[0];
                lastColumn[0] = lowerTerm / diagonal[0];
                lowerTerm = (1.0 - dt[1]) * (1.0 - dt[1]) / 2.0;
                upperTerm = dt[1] * dt[1] / 2.0;
                diagonalTerm = lowerTerm + 2.0 * dt[1] * (1.0 - dt[1]) + upperTerm;
                lower[0] = lowerTerm / diagonal[0];
                diagonal[1] = Math.Sqrt(diagonalTerm - upper[0] * lower[0]);
                upper[1] = upperTerm / diagonal[1];
                // lastColumn starts from row 0's lower term, which wraps to the last column, and
                // the elimination carries it down through the rows.
                lastColumn[1] = (0.0 - lower[0]) * lastColumn[0] / diagonal[1];
                for (int i = 2; i < iCount - 2; i++)
                {
                    lowerTerm = (1.0 - dt[i]) * (1.0 - dt[i]) / 2.0;
                    upperTerm = dt[i] * dt[i] / 2.0;
                    diagonalTerm = lowerTerm + 2.0 * dt[i] * (1.0 - dt[i]) + upperTerm;
                    lower[i - 1] = lowerTerm / diagonal[i - 1];
                    diagonal[i] = Math.Sqrt(diagonalTerm - upper[i - 1] * lower[i - 1]);
                    upper[i] = upperTerm / diagonal[i];
                    lastColumn[i] = (0.0 - lower[i - 1]) * lastColumn[i - 1] / diagonal[i];
                }
                lowerTerm = (1.0 - dt[iCount - 2]) * (1.0 - dt[iCount - 2]) / 2.0;
                upperTerm = dt[iCount - 2] * dt[iCount - 2] / 2.0;
                diagonalTerm = lowerTerm + 2.0 * dt[iCount - 2] * (1.0 - dt[iCount - 2]) + upperTerm;
                lower[iCount - 3] = lowerTerm / diagonal[iCount - 3];
                diagonal[iCount - 2] = Math.Sqrt(diagonalTerm - upper[iCount - 3] * lower[iCount - 3]);
                upper[iCount - 2] = (upperTerm - lower[iCount - 3] * lastColumn[iCount - 3]) / diagonal[iCount - 2];
                lowerTerm = (1.0 - dt[iCount - 1]) * (1.0 - dt[iCount - 1]) / 2.0;
                upperTerm = dt[iCount - 1] * dt[iCount - 1] / 2.0;
                diagonalTerm = lowerTerm + 2.0 * dt[iCount - 1] * (1.0 - dt[iCount - 1]) + upperTerm;
                // lastRow starts from the last row's upper term, which wraps to column 0, and
                // lastSum collects the products that L·U adds to the last diagonal entry.
                lastRow[0] = upperTerm / diagonal[0];
                double lastSum = lastColumn[0] * lastRow[0];
                for (int i = 1; i < iCount - 2; i++)
                {
                    lastRow[i] = (0.0 - lastRow[i - 1]) * upper[i - 1] / diagonal[i];
                    lastSum += lastColumn[i] * lastRow[i];
                }
                lower[iCount - 2] = (lowerTerm - upper[iCount - 3] * lastRow[iCount - 3]) / diagonal[iCount - 2];
                lastSum += upper[iCount - 2] * lower[iCount - 2];
                diagonal[iCount - 1] = Math.Sqrt(diagonalTerm - lastSum);
            }
            else
            {
                Span<double> diagonal = array.AsSpan().Slice(0);
                Span<double> upper = array.AsSpan().Slice(iCount - 2);
                Span<double> lower = array.AsSpan().Slice(2 * iCount - 5);
                // The first open row has no lower entry and drops (1 - t)²/2 from its diagonal,
                // because the first piece starts at the first fit point itself; the last row
                // likewise drops t²/2 and has no upper entry.
                double upperTerm = dt[0] * dt[0] / 2.0;
                double diagonalTerm = 2.0 * dt[0] * (1.0 - dt[0]) + upperTerm;
                diagonal[0] = Math.Sqrt(diagonalTerm);
                upper[0] = upperTerm / diagonal[0];
                for (int j = 1; j < iCount - 3; j++)
                {
                    double lowerTerm = (1.0 - dt[j]) * (1.0 - dt[j]) / 2.0;
                    upperTerm = dt[j] * dt[j] / 2.0;
                    diagonalTerm = lowerTerm + 2.0 * dt[j] * (1.0 - dt[j]) + upperTerm;
                    lower[j - 1] = lowerTerm / diagonal[j - 1];
                    diagonal[j] = Math.Sqrt(diagonalTerm - upper[j - 1] * lower[j - 1]);
                    upper[j] = upperTerm / diagonal[j];
                }
                double lastLowerTerm = (1.0 - dt[iCount - 3]) * (1.0 - dt[iCount - 3]) / 2.0;
                diagonalTerm = lastLowerTerm + 2.0 * dt[iCount - 3] * (1.0 - dt[iCount - 3]);
                lower[iCount - 4] = lastLowerTerm / diagonal[iCount - 4];
                diagonal[iCount - 3] = Math.Sqrt(diagonalTerm - upper[iCount - 4] * lower[iCount - 4]);
            }
            return array;
        }
        #endregion
        #endregion

        #region ï¼ˆæ ·æ¡çº¿çš„ï¼‰ç¦»æ•£åŒ–æ˜¾ç¤ºç®—æ³•
        /// <summary>
        /// Samples the curve from the helper spline that SetFitPoints filled, passing div as its
        /// sample count.
        /// </summary>
        private Vector2[] GetPointsByFitdata(int div = 100, double scaleInFuture = 1)
        {
            List<Vector2> vector2List = new List<Vector2>();
            this.spline3dImpl.getSamplePoints(div,vector2List);
            return vector2List.ToArray();
        }
        /// <summary>
        /// Reads every control point from the helper spline after setFitData and keeps X and Y.
        /// </summary>
        private List<Vector2> GetControlPoints3()
        {
            //è¿™é‡ŒæŽ§åˆ¶ç‚¹åº”è¯¥æ˜¯æ‹Ÿåˆç‚¹å¯¹åº”çš„æŽ§åˆ¶ç‚¹
            int numCtrlPnts = spline3dImpl.numControlPoints();
            List<Vector2> ctrlPoints = new List<Vector2>();
            for (int i = 0; i < numCtrlPnts; i++)
            {
                var ctrlpnt = spline3dImpl.controlPointAt(i);
                var vect = new Vector2(ctrlpnt.x, ctrlpnt.y);
                ctrlPoints.Add(vect);
            }
            return ctrlPoints;
        }
        /// <summary>
        /// Returns the knots from index degree through Count - degree - 1, the breakpoints of the
        /// domain; for degree 3 and [0,0,0,0,1,2,2,2,2] that is [0,1,2], and repeated inner knots
        /// stay repeated.
        /// </summary>
        private List<double> GetSpanKnots(int degree)
        {
            List<double> aNewKnots = new List<double>();
            for (int i = degree; i < Knots.Count - degree; i++)
            {
                aNewKnots.Add(Knots[i]);
            }
            return aNewKnots;
        }


        #endregion
    }
}
