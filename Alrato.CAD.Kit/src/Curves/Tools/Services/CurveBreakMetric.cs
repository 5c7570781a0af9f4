/*
 * Measures arc length along a curve and inverts it, mapping distance back to parameter or point.
 * Splines and ellipses are integrated numerically between breakpoints (start, interior spline
 * knots, end), with cumulative distances stored per breakpoint. Other curves use the curve's own
 * distance methods. ParameterAt inverts by Newton steps kept inside a bisection bracket.
 */
using System;
using System.Linq;
using System.Threading;
using Alrato.CAD.Kit.Curves.Tools.Calculation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Alrato.CAD.Kit.Curves.Tools.Services;

/// <summary>Curve-kind-specific length and measured-length inverse.</summary>
internal sealed class CurveBreakMetric
{
    /// <summary>
    /// The length tolerance is split into 16 parts per breakpoint; the inverse search gives up
    /// after 64 steps.
    /// </summary>
    const int ErrorBudgetParts=16,MaximumInverseSteps=64;
    readonly Curve _curve; readonly double[] _parameters,_distances;
    readonly double _error; readonly CancellationToken _token;readonly bool _integrate;
    internal double Length { get; }
    internal CurveBreakMetric(Curve curve,double tolerance,CancellationToken token)
    {
        _curve=curve;_token=token;
        _integrate=curve is Spline or Ellipse;
        if (!_integrate)
        {_parameters=Array.Empty<double>();_distances=Array.Empty<double>();Length=curve.GetDistanceAtParameter(curve.EndParam)-curve.GetDistanceAtParameter(curve.StartParam);return;}
        if (tolerance<=0) throw new ArgumentException("样条/椭圆打断须提供正的几何核验长度容差。");
        var interior=Array.Empty<double>();
        if (curve is Spline)
        {
            using var geometry=curve.GetGeCurve();
            if (geometry is NurbCurve3d nurb)
                interior=nurb.DefinitionData.Knots.Cast<double>().Where(k=>k>curve.StartParam&&k<curve.EndParam).ToArray();
        }
        // Distinct drops repeated knots: start 0, interior knots 0.5, 0.5 and end 1 give
        // breakpoints 0, 0.5, 1.
        _parameters=new[]{curve.StartParam}.Concat(interior).Concat(new[]{curve.EndParam}).Distinct().OrderBy(p=>p).ToArray();
        _distances=new double[_parameters.Length];
        // Example: tolerance 0.01 with 3 breakpoints gives 0.01 / 48, about 0.000208 per integral.
        _error=tolerance/(ErrorBudgetParts*_parameters.Length);
        // _distances[0] stays 0; each later entry adds the integral over one interval.
        for(int index=1;index<_parameters.Length;index++)_distances[index]=_distances[index-1]+Integral(_parameters[index-1],_parameters[index]);
        Length=_distances[^1];
    }
    double Integral(double from,double to)=>ArcLengthIntegrator.Integrate(p=>_curve.GetFirstDerivative(p).Length,from,to,_error,_token);
    internal double AtParameter(double parameter)
    {
        if(!_integrate)return _curve.GetDistanceAtParameter(parameter)-_curve.GetDistanceAtParameter(_curve.StartParam);
        // The end parameter would find the last breakpoint, which has no following interval, so it
        // returns Length directly.
        if(parameter==_parameters[^1])return Length;
        // A parameter below the start gives -1 and one above the end gives the last index; both
        // throw.
        int interval=Array.FindLastIndex(_parameters,p=>p<=parameter);
        if(interval<0||interval+1>=_parameters.Length)throw new ArgumentOutOfRangeException(nameof(parameter));
        return _distances[interval]+Integral(_parameters[interval],parameter);
    }
    internal double AtPoint(Point3d point)=>AtParameter(_curve.GetParameterAtPoint(_curve.GetClosestPointTo(point,false)));
    internal double ParameterAt(double distance)
    {
        if (!_integrate) return _curve.GetParameterAtDistance(distance);
        // Distances outside 0 to Length are clamped to the end parameters.
        if (distance<=0 ) return _curve.StartParam;
        if (distance>=Length) return _curve.EndParam;
        
        int interval=Array.FindLastIndex(_distances,d=>d<=distance);
        double parameter=_parameters[interval],low=parameter,high=_parameters[interval+1];
        // Linear first guess: interval distances 10 to 20 over parameters 1 to 2, target 13, give
        // 1.3.
        double current=low+(high-low)*((distance-_distances[interval])/(_distances[interval+1]-_distances[interval]));
        for(int step=0;step<MaximumInverseSteps;step++)
        {
            _token.ThrowIfCancellationRequested();
            // error is the integrated length up to current minus the target.
            double error=_distances[interval]+Integral(parameter,current)-distance;
            if (Math.Abs(error)<=_error)return current;
            // Smaller integrated length means the trial parameter is
            // behind the target; larger means it has advanced too far.
            if(error<0)low=current; else high=current;
            double speed=_curve.GetFirstDerivative(current).Length;
            // Newton step: the parameter speed is the derivative of length with respect to the
            // parameter.
            double secant=speed>0?current-error/speed:double.NaN;
            // When the Newton step is undefined or leaves the bracket, the search bisects instead.
            if (double.IsNaN(secant) || secant<=low || secant>=high) secant=low+(high-low)/2;
            // No movement means no further progress, so the loop stops and the method throws.
            if(secant==current) break; current=secant;
        }
        throw new ArithmeticException("不能在指定长度误差内反算曲线参数。");
    }
    internal Point3d PointAt(double distance)=>_curve.GetPointAtParameter(ParameterAt(distance));
}
