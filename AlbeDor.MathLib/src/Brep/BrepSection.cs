/*
 * Cuts a Brep with a plane and returns the section as closed loops of 2D curves. SectionByPlane
 * collects the 3D intersection curves of every face that has a surface and passes them to
 * ConvertIntersectionCurvesToLoops. That method maps each curve into the plane through
 * Curve3dToCurve2d, then chains the curves greedily, joining each curve's end to the next curve's
 * start. The start and end helpers read endpoints from lines, arcs and any other Curve2d, so the
 * chaining works for all of them. Every early exit still returns a SectionResult that holds the
 * cutting plane and no loops, so callers test IsEmpty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Brep
{
    /// <summary>
    /// 截面算法结果
    /// </summary>
    public class SectionResult
    {
        /// <summary>
        /// 截面平面
        /// </summary>
        public Plane CuttingPlane { get; set; }
        
        /// <summary>
        /// 截面轮廓列表 - 每个列表包含一组相连的Curve2d
        /// </summary>
        public List<List<Curve2d>> CurveLoops { get; set; } = new List<List<Curve2d>>();
        
        /// <summary>
        /// 是否为空截面
        /// </summary>
        public bool IsEmpty => CurveLoops == null || CurveLoops.Count == 0;
        
        /// <summary>
        /// 克隆
        /// </summary>
        public SectionResult Clone()
        {
            // The cutting plane is assigned as it stands, while each curve below is copied through
            // its own Clone, so editing a copied curve leaves this result untouched.
            SectionResult result = new SectionResult
            {
                CuttingPlane = CuttingPlane
            };
            
            if (CurveLoops != null)
            {
                foreach (var loop in CurveLoops)
                {
                    List<Curve2d> loopCopy = new List<Curve2d>();
                    foreach (var curve in loop)
                    {
                        loopCopy.Add(curve.Clone());
                    }
                    // Loop order and curve order inside each loop are kept, so the copied loops
                    // still run end to start like the originals.
                    result.CurveLoops.Add(loopCopy);
                }
            }
            
            return result;
        }
    }

    /// <summary>
    /// Brep截面算法 - 计算实体与平面的截面
    /// </summary>
    public static class BrepSection
    {
        /// <summary>
        /// 执行截面算法
        /// </summary>
        /// <param name="brep">输入的Brep实体</param>
        /// <param name="cuttingPlane">截面平面</param>
        /// <param name="tolerance">求交容差</param>
        /// <returns>截面结果</returns>
        public static SectionResult SectionByPlane(Brep brep, Plane cuttingPlane, double tolerance = 1e-8)
        {
            // The result is built before any checks, so every return path carries the cutting
            // plane, including a null Brep or one with no faces.
            SectionResult result = new SectionResult
            {
                CuttingPlane = cuttingPlane
            };
            
            if (brep == null || brep.Faces.Count == 0)
                return result;
            
            // 1. 收集所有面与截面平面的交线
            List<Curve3d> intersectionCurves = new List<Curve3d>();
            
            // Faces with a null surface are skipped. Curves from all faces go into one flat list,
            // so the face each curve came from is not kept.
            foreach (var face in brep.Faces)
            {
                if (face.Surface != null)
                {
                    // 求面与平面的交线
                    var curves = face.Surface.IntersectPlane(cuttingPlane, tolerance);
                    if (curves.Count > 0)
                    {
                        intersectionCurves.AddRange(curves);
                    }
                }
            }
            
            // No face met the plane, so the result keeps its empty loop list.
            if (intersectionCurves.Count == 0)
                return result;
            
            // 2. 将三维交线转换为二维UV曲线
            // 3. 识别并连接相邻的曲线形成封闭轮廓
            var loops = ConvertIntersectionCurvesToLoops(intersectionCurves, cuttingPlane, tolerance);
            
            // This list can be empty even when there are intersection curves, for example when
            // every chain stays open.
            if (loops.Count == 0)
                return result;
            
            result.CurveLoops = loops;
            
            return result;
        }
        
        /// <summary>
        /// 将三维交线转换为封闭轮廓列表
        /// </summary>
        private static List<List<Curve2d>> ConvertIntersectionCurvesToLoops(List<Curve3d> curves3d, Plane cuttingPlane, double tolerance)
        {
            List<List<Curve2d>> loops = new List<List<Curve2d>>();
            
            // 第一步：将所有三维曲线转换为二维曲线（投影到平面）
            List<Curve2d> curves2d = new List<Curve2d>();
            
            foreach (var curve3d in curves3d)
            {
                Curve2d curve2d = Curve3dToCurve2d(curve3d, cuttingPlane);
                // Curves that project to null, such as zero-length lines, are skipped before
                // chaining.
                if (curve2d != null)
                {
                    curves2d.Add(curve2d);
                }
            }
            
            if (curves2d.Count == 0)
                return loops;
            
            // 第二步：连接相邻的曲线形成封闭轮廓
            List<Curve2d> remainingCurves = new List<Curve2d>(curves2d);
            
            while (remainingCurves.Count > 0)
            {
                List<Curve2d> currentLoop = new List<Curve2d>();
                // Each outer pass seeds a chain with the first remaining curve. Every pass removes
                // at least one curve, so the loop ends.
                Curve2d currentCurve = remainingCurves[0];
                remainingCurves.RemoveAt(0);
                currentLoop.Add(currentCurve);
                
                // currentEnd is the free end of the chain. Only this end grows, and the chain is
                // never extended backward from its start.
                Vector2 currentEnd = GetCurveEndPoint(currentCurve);
                
                // 尝试连接下一条曲线
                bool foundConnection = true;
                while (foundConnection && remainingCurves.Count > 0)
                {
                    foundConnection = false;
                    
                    // A remaining curve joins only when its start lies within tolerance of
                    // currentEnd, and the first match in list order wins. A curve that touches
                    // only with its end is not flipped. Example: with tolerance 1e-8, the lines
                    // (0,0)-(1,0), (1,0)-(1,1), (1,1)-(0,1) and (0,1)-(0,0) chain in that order
                    // and close a loop.
                    for (int i = 0; i < remainingCurves.Count; i++)
                    {
                        Curve2d nextCurve = remainingCurves[i];
                        Vector2 nextStart = GetCurveStartPoint(nextCurve);
                        
                        // 检查是否相邻（起点接近）
                        if (nextStart.DistanceTo(currentEnd) < tolerance)
                        {
                            currentLoop.Add(nextCurve);
                            currentEnd = GetCurveEndPoint(nextCurve);
                            // After removing the matched curve, the break restarts the scan from
                            // index 0 with the new end, so no index shifts under the running for
                            // loop.
                            remainingCurves.RemoveAt(i);
                            foundConnection = true;
                            break;
                        }
                    }
                }
                
                // 检查是否形成闭环
                Vector2 loopStart = GetCurveStartPoint(currentLoop[0]);
                // Curves in an unclosed chain are already removed, so they are lost and not
                // retried.
                if (currentEnd.DistanceTo(loopStart) < tolerance)
                {
                    // One curve whose end meets its own start, such as a full circle, closes a
                    // loop by itself.
                    loops.Add(currentLoop);
                }
            }
            
            return loops;
        }
        
        /// <summary>
        /// 将三维曲线转换为二维曲线（投影到平面）
        /// </summary>
        private static Curve2d Curve3dToCurve2d(Curve3d curve3d, Plane plane)
        {
            // 对于线段，直接转换
            if (curve3d is Line3d line3d)
            {
                Vector3 start3d = line3d.GetStartPoint();
                Vector3 end3d = line3d.GetEndPoint();
                
                // 检查是否为零长度线段
                if (object.Equals(start3d, end3d))
                    return null;
                
                // Line endpoints are mapped with PointToUV into the frame built there. Arcs and
                // other curves use their own ProjectToPlane instead.
                Vector2 start2d = PointToUV(start3d, plane);
                Vector2 end2d = PointToUV(end3d, plane);
                return new Line2d(start2d, end2d);
            }
            // 对于圆弧，需要特殊处理
            else if (curve3d is Arc3d arc3d)
            {
                // 直接使用ProjectToPlane方法的结果，因为它已经处理了投影
                return arc3d.ProjectToPlane(plane);
            }
            // 对于其他曲线，直接使用其自身的投影方法
            else
            {
                return curve3d.ProjectToPlane(plane);
            }
        }
        
        /// <summary>
        /// 获取二维曲线的起点
        /// </summary>
        private static Vector2 GetCurveStartPoint(Curve2d curve)
        {
            // Lines and arcs give their stored endpoints directly. Only other curve types fall
            // back to sampling.
            if (curve is Line2d line)
                return line.Start;
            if (curve is Arc2d arc)
                return arc.Startp;
            // The same call is used for the start and the end points here; the start takes the
            // first sampled point and the end the last. An empty sample gives (0,0).
            var points = curve.GetPoints(1, 1.0).ToList();
            if (points.Count <= 0)
                return new Vector2();
            return new Vector2(points[0].X, points[0].Y);
        }
        
        /// <summary>
        /// 获取二维曲线的终点
        /// </summary>
        private static Vector2 GetCurveEndPoint(Curve2d curve)
        {
            if (curve is Line2d line)
                return line.End;
            if (curve is Arc2d arc)
                return arc.Endp;
            var points = curve.GetPoints(1, 1.0).ToList();
            if (points.Count <= 0)
                return new Vector2();
            return new Vector2(points[points.Count - 1].X, points[points.Count - 1].Y);
        }
        
        /// <summary>
        /// 将三维点投影到平面的二维坐标系
        /// </summary>
        private static Vector2 PointToUV(Vector3 point, Plane plane)
        {
            // 计算平面的局部坐标系
            Vector3 normal = plane.Normal;
            
            // 选择一个与法向量不平行的向量作为参考
            Vector3 reference;
            // The reference is made by zeroing one component of the normal and swapping the other
            // two with a sign change, which makes its dot product with the normal zero. The
            // comparisons pick which component to zero. Example: normal (0,0,1) takes the second
            // branch, giving U = (-1,0,0) and V = (0,-1,0).
            if (Math.Abs(normal.X) < Math.Abs(normal.Y) && Math.Abs(normal.X) < Math.Abs(normal.Z))
                reference = new Vector3(0, -normal.Z, normal.Y).Normalize();
            else if (Math.Abs(normal.Y) < Math.Abs(normal.Z))
                reference = new Vector3(-normal.Z, 0, normal.X).Normalize();
            else
                reference = new Vector3(-normal.Y, normal.X, 0).Normalize();
            
            // 计算局部坐标轴
            Vector3 uAxis = reference;
            // V = N × U, so V is perpendicular to both N and U. V has unit length only if the
            // normal has unit length.
            Vector3 vAxis = normal.Cross(reference);
            
            // 投影点到平面坐标系
            Vector3 planePoint = plane.CoplanarPoint(new Vector3()); // 平面上的一点
            // Coordinates are measured from the point that plane.CoplanarPoint returns. Example:
            // with normal (0,0,1) and that point at the origin, (2,3,5) gives u = -2 and v = -3.
            double u = point.Clone().Sub(planePoint).Dot(uAxis);
            double v = point.Clone().Sub(planePoint).Dot(vAxis);
            
            // Only the in-plane coordinates are kept. The distance along the normal is dropped, so
            // a point off the plane maps to the same UV as its projection onto the plane.
            return new Vector2(u, v);
        }
    }
}
