/*
 * Gathers model nodes that have world-space breps, filters them by a bounding box and by the
 * view's major codes, and turns them into 2D curve loops by either projecting them onto a plane or
 * cutting them with a section plane. The output of PrepareBrepsForProject is meant to feed
 * BuildProjection or BuildSection. Their results then go to the matching ConvertToPolylines
 * overload, which makes LcPolyLine objects in a document. Projection results also get an area and
 * a 2D bounding box computed from sampled curve points. Every method is static and the class keeps
 * no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Brep;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// BrepView builders utility class
    /// Integration module for 3D -> 2D projection, generates lines/line faces for plan views
    /// </summary>
    public static class BrepViewBuilder
    {
        /// <summary>
        /// Preprocess all nodes of the project and generate a list containing (节点, Brep数组)
        /// </summary>
        /// <param name="building">Project root node</param>
        /// <param name="viewDef">ViewDef is used to filter elements by major</param>
        /// <param name="limitBox">Optional area limit</param>
        /// <returns>(节点, Brep数组)列表</returns>
        public static List<(ModelNode node, Brep[] breps)> PrepareBrepsForProject(ModelBuilding building, LcViewDef viewDef, Box3 limitBox = null)
        {
            // A null building or view definition yields an empty list instead of an exception.
            // BuildProjection and BuildSection both treat an empty list as nothing to draw.
            if (building == null || viewDef == null)
            {
                return new List<(ModelNode, Brep[])>();
            }

            if (limitBox == null)
            {
                // Without a limit box, a cube spanning -500000 to 500000 on each axis is used, so
                // only nodes whose world box fits inside it survive.
                double bigSize = 500000;
                limitBox = new Box3(new Vector3(-bigSize, -bigSize, -bigSize), new Vector3(bigSize, bigSize, bigSize));
            }

            // 遍历项目中的所有节点
            List<ModelNode> nodes = new List<ModelNode>();
            // Nodes are collected first and their breps are fetched afterwards. A node is kept
            // here only when limitBox.ContainsBox returns true for its WorldBBox.
            building.Traverse(mob =>
            {
                if (mob is ModelNode node && limitBox.ContainsBox(node.WorldBBox))
                {
                    nodes.Add(node);
                }
            }, true);

            List<(ModelNode, Brep[])> resultList = new List<(ModelNode, Brep[])>();
            foreach (var node in nodes)
            {
                // 考虑单元素
                var currBreps = ModelNodeBrepMap.GetWorldBrepsFromNode(node);
                // A node must have at least one world brep and must also pass the major-code
                // filter. Nodes that fail either test are dropped silently.
                if (currBreps.Count > 0 && IsNodeAllowedForView(node, viewDef))
                {
                    resultList.Add((node, currBreps.ToArray()));
                }
            }

            return resultList;
        }


        /// <summary>
        /// Check whether the node should be included in the view based on ViewDef's ValidMajorCodes
        /// 规则：
        /// - ValidMajorCodes 为空 -> 不过滤（所有主类别允许）
        /// - ValidMajorCodes 非空 -> 仅允许列表中包含的 Major
        /// </summary>
        private static bool IsNodeAllowedForView(ModelNode node, LcViewDef viewDef)
        {
            // 构件类型
            var component = node?.Component;
            // Component nodes are checked before Element3d, so a node with both is judged by its
            // component's major. Example: ValidMajorCodes {"A","S"} admits a component with Major
            // "S" and rejects one with Major "E"; an empty list admits both.
            if (component != null)
            {
                return viewDef.ValidMajorCodes.Count == 0 || viewDef.ValidMajorCodes.Contains(component.Definition.Major);
            }

            // 单元素类型(暂无 Major)
            var element3d = node?.Element3d;
            // Single-element nodes carry no major code, so they always pass the filter.
            if (element3d != null)
            {
                return true;
            }

            // A null node, or a node with neither a component nor a 3D element, is excluded.
            return false;
        }


        /// <summary>
        /// Build projection results from breps
        /// </summary>
        /// <param name="breps">处理后的Brep数据</param>
        /// <param name="projectionPlane">projection plane</param>
        /// <param name="viewDirection">view direction</param>
        /// <returns>2D projection results</returns>
        public static BrepAnalyticProjector.AnalyticProjectionResult BuildProjection(
            List<(ModelNode node, Brep[] breps)> breps,
            Plane projectionPlane,
            Vector3 viewDirection)
        {
            // Empty input returns Success = false, with no loops, bounding box or area set.
            if (breps == null || breps.Count == 0)
                return new BrepAnalyticProjector.AnalyticProjectionResult { Success = false };

            var allProjectedLoops = new List<List<Curve2d>>();

            // 批量处理所有Brep
            foreach (var item in breps)
            {
                foreach (var brep in item.breps)
                {
                    var projector = new BrepAnalyticProjector(brep, 1e-8);
                    // A new projector is built for every brep. The negated view direction is what
                    // gets passed to ProjectToPlane, while the merged result stores viewDirection
                    // itself as ProjectionDirection.
                    var currResult = projector.ProjectToPlane(projectionPlane, -viewDirection);
                    // A brep whose projection fails or gives no loops is skipped without failing
                    // the batch. Loops from all nodes are concatenated, so the result no longer
                    // records which node a loop came from.
                    if (currResult.Success && currResult.ProjectedCurveLoops.Count > 0)
                    {
                        allProjectedLoops.AddRange(currResult.ProjectedCurveLoops);
                    }
                }
            }

            // Success is true as soon as any brep contributed at least one loop.
            var result = new BrepAnalyticProjector.AnalyticProjectionResult
            {
                Success = allProjectedLoops.Count > 0,
                ProjectedCurveLoops = allProjectedLoops,
                ProjectionPlane = projectionPlane,
                ProjectionDirection = viewDirection
            };
            // Area and bounding box are filled in only after the result exists, computed from the
            // merged loops.
            CalculateBoundingBoxAndArea(allProjectedLoops, result);

            return result;
        }

        /// <summary>
        /// Build section analysis results from breps
        /// </summary>
        /// <param name="breps">处理后的Brep数据</param>
        /// <param name="cuttingPlane">section plane</param>
        /// <returns>Section analysis results</returns>
        public static SectionResult BuildSection(
            List<(ModelNode node, Brep[] breps)> breps,
            Plane cuttingPlane)
        {    if (breps == null || breps.Count == 0)
                return new SectionResult { CuttingPlane = cuttingPlane };

            var allCurveLoops = new List<List<Curve2d>>();

            // 批量处理所有Brep
            foreach (var item in breps)
            {
                foreach (var brep in item.breps)
                {
                    // Every brep is cut by the same plane. Empty sections are skipped, and the
                    // other loops are appended in node and brep order.
                    var sectionResult = BrepSection.SectionByPlane(brep, cuttingPlane, 1e-8);

                    if (!sectionResult.IsEmpty)
                    {
                        allCurveLoops.AddRange(sectionResult.CurveLoops);
                    }
                }
            }

            // There is no success flag here. Emptiness is judged by SectionResult.IsEmpty, as the
            // section overload of ConvertToPolylines does. On empty input the earlier return sets
            // only CuttingPlane.
            return new SectionResult
            {
                CuttingPlane = cuttingPlane,
                CurveLoops = allCurveLoops
            };
        }

        /// <summary>
        /// Convert projection results to polyline (view data)
        /// </summary>
        /// <param name="result">BrepAnalyticProjector Results</param>
        /// <param name="document">Document, used to create LcPolyLine</param>
        /// <returns>LcPolyLine list</returns>
        public static List<LcPolyLine> ConvertToPolylines(BrepAnalyticProjector.AnalyticProjectionResult result, LcDocument document)
        {
            var polylines = new List<LcPolyLine>();
            // A null or unsuccessful projection yields an empty list and creates nothing in the
            // document.
            if (result == null || !result.Success)
            {
                return polylines;
            }

            foreach (var curveLoop in result.ProjectedCurveLoops)
            {
                // 创建多段线
                var polyLine = document.CreateObject<LcPolyLine>();
                polyLine.Curve2ds = curveLoop.ToLcListCurve();

                polylines.Add(polyLine);
            }

            return polylines;
        }


        /// <summary>
        /// Convert section results to polyline (view data)
        /// </summary>
        /// <param name="result">Section results</param>
        /// <param name="document">Document, used to create LcPolyLine</param>
        /// <returns>LcPolyLine list</returns> 
        public static List<LcPolyLine> ConvertToPolylines(SectionResult result, LcDocument document)
        {
            var polylines = new List<LcPolyLine>();
            // A null or empty section result creates no document objects and returns an empty
            // list.
            if (result == null || result.IsEmpty)
            {
                return polylines;
            }

            foreach (var curveLoop in result.CurveLoops)
            {
                var polyLine = document.CreateObject<LcPolyLine>();
                polyLine.Curve2ds = curveLoop.ToLcListCurve();
                polylines.Add(polyLine);
            }
            return polylines;
        }

        /// <summary>
        /// Fills result.Area and result.BoundingBox from every curve of every loop. It is called
        /// only by BuildProjection, after the loops from all breps have been merged.
        /// </summary>
        private static void CalculateBoundingBoxAndArea(List<List<Curve2d>> curveLoops, BrepAnalyticProjector.AnalyticProjectionResult result)
        {
            if (curveLoops.Count == 0)
            {
                // With no loops, the box is built from two null corners and the area is zero.
                result.BoundingBox = new Box2(null, null);
                result.Area = 0;
                return;
            }

            double totalArea = 0;
            // The extremes start at the opposite limits, so the first sampled point replaces all
            // four.
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;

            foreach (var curveLoop in curveLoops)
            {
                foreach (var curve in curveLoop)
                {
                    // 积分计算面积
                    totalArea += IntegrateCurveForArea(curve);

                    // 更新边界框
                    var curvePoints = curve.GetPoints(10, 1).ToList();
                    // The box comes from the points returned by GetPoints(10, 1), not from exact
                    // curve extrema.
                    foreach (var pt in curvePoints)
                    {
                        minX = Math.Min(minX, pt.X);
                        maxX = Math.Max(maxX, pt.X);
                        minY = Math.Min(minY, pt.Y);
                        maxY = Math.Max(maxY, pt.Y);
                    }
                }
            }

            // The cross-term sums of all curves are added into one total before taking half its
            // absolute value. Example: a unit square of four segments
            // (0,0)→(1,0)→(1,1)→(0,1)→(0,0) gives segment sums 0, 1, 1 and 0, however finely each
            // segment is sampled. That is a total of 2 and an area of 1, and reversing the
            // direction gives -2, which still yields 1.
            result.Area = Math.Abs(totalArea) / 2.0; // 鞋带公式需要除以2
            result.BoundingBox = new Box2(new Vector2(minX, minY), new Vector2(maxX, maxY));
        }

        /// <summary>
        /// Returns the shoelace sum along a single curve. For each consecutive pair of sampled
        /// points it adds x_i*y_(i+1) - x_(i+1)*y_i, so a loop closes only when each curve ends
        /// where the next begins. Fewer than two points give 0.
        /// </summary>
        private static double IntegrateCurveForArea(Curve2d curve)
        {
            // 采样曲线点进行快速积分
            var points = curve.GetPoints(50, 1).ToList();

            double area = 0;
            var n = points.Count;

            // 使用多边形近似进行积分（鞋带公式）
            for (int i = 0; i < n - 1; i++)
            {
                area += points[i].X * points[i + 1].Y;
                area -= points[i + 1].X * points[i].Y;
            }
            return area;
        }
    }
}
