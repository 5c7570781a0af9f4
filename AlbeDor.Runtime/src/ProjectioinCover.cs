/*
 * Removes the hidden parts of each filtered polygon by subtracting, in the projection plane, the
 * neighbours that cover it. Process finds nearby polygons through a spatial grid over Range2 and
 * runs ComputeTriCover for every polygon in parallel. It then stores the flattened remainders on
 * the cover context and calls each CoverEnds callback. For each neighbour, pre-rules can decide
 * coverage outright; otherwise the overlapping piece is computed and post-rules decide whether it
 * clips. Clipping goes through a Clipper wrapper that receives the cutting shapes in batches.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    public class ProjectioinCover : ProjectioinProcessor
    {
        //建筑设计规范JGJ37——2012(设计文件上的文字总结)
        //总图中应标明建（构）筑物、山、坟等的名称 ， 图名、图号、比例及主要图例
        //城市规划图中，米格、市区路名简称、河湖名、桥、规划水平名、铁路进站出站方向等
        //新建、扩建工程的project boundLines；保留的、原有的建筑物用中实线；需要拆除的用Thin Solid Line表示。

        //重复相同的属性合并：
        //角楼边界、雉堞、建筑房间、装饰图形工业建筑第一版就是要做的，
        //装饰构件挑板方向不同不能合并，
        //本版本暂时不要考虑平面图楼梯下的门，不需要消隐。

        //规则：a.完全覆盖则舍弃  b.包含在内部则舍弃   c.除上述两种情况，则裁切

        public override void Process(ProjectionContext context)
        {
            var coverContext = context.CoverContext;

            var polysNeedCompute = context.FilterContext.FilterResultTris.ToList();
            // The grid gives each polygon Id a dictionary of nearby polygons; ComputeTrisCover
            // indexes it by every polygon's Id, so each one needs an entry.
            var grid = ProPolyGridForParallel.FindNears(context.Range2,polysNeedCompute.ToListEx());
            var forFrontPolys = ComputeTrisCover(coverContext, polysNeedCompute, grid);

            context.CoverContext.AllRemainPolys = forFrontPolys;
            // UseRemainPolys is a separate list holding the same polygons, so CoverEnds handlers
            // can edit it without changing AllRemainPolys.
            context.CoverContext.UseRemainPolys = forFrontPolys.ToList();

            // End callbacks run in list order, after both remain lists are set.
            for (int i = 0; i < coverContext.CoverEnds.Count; i++)
            {
                coverContext.CoverEnds[i](coverContext);
            }
        }

        public List<Polygon> ComputeTrisCover(CoverContext context, List<Polygon> polysNeedCompute, ProPolyGridForParallel grid)
        {
            // Slots are pre-filled so each parallel worker writes only its own index, which keeps
            // the output order equal to the input order.
            List<List<Polygon>> remainShapeList = new List<List<Polygon>>();
            for (int i = 0; i < polysNeedCompute.Count; i++)
            {
                remainShapeList.Add(null);
            }

            polysNeedCompute.ParallelInvoke((i,tri) => {

                var remainPolys = ComputeTriCover(context, tri, grid.NearDict[tri.Id]);
                remainShapeList[i] = remainPolys;
            }, true); 
            // Each polygon contributes its remainder pieces in input order; a polygon clipped away
            // completely contributes none.
            return remainShapeList.SelectMany(l => l.ToArray()).ToList();
        }

        public List<Polygon> ComputeTriCover(CoverContext context, Polygon tri, Dictionary<int, Polygon> nearDict)
        {
            var plane = context.PrjCtx.PrjPlane;
            List<Polygon> adjsForCover = new List<Polygon>();
            // Neighbours are judged one at a time. Pre-rules may take the whole neighbour as cover
            // or ignore it; otherwise the part of the neighbour covering this polygon is computed
            // and post-rules judge that part.
            List<Polygon> adjacentPolys = GetAdjacentPolys(tri, nearDict);
            for (int i = 0; i < adjacentPolys.Count; i++)
            {
                Polygon adjTri = adjacentPolys[i];
                CoverRuleResult result = PreCoverRulersCheck(context, context.PreNeedCover, tri, adjTri);
                switch (result)
                {
                    case CoverRuleResult.UnCovered:
                        break;
                    case CoverRuleResult.Covered:
                        adjsForCover.Add(adjTri);//会被覆盖
                        break;
                    // Normal, and any other pre-rule result, falls through to the geometric
                    // overlap test.
                    default:
                        Polygon coverTri = null;
                        TriCoverState coverTriState;
                        coverTri = ComputeTriAdjTriCover(tri, adjTri, out coverTriState);
                        if (coverTri != null)
                        {
                            // Both_Pos from ComputeTriAdjTriCover marks a neighbour lying in this
                            // polygon's plane.
                            var isCoplanar = coverTriState == TriCoverState.Both_Pos;
                            CoverRuleResult postRes = PostCoverRulersCheck(context, context.PostNeedCovers, tri, adjTri, coverTri, isCoplanar);
                            switch (postRes)
                            {
                                case CoverRuleResult.Normal:
                                    // Under Normal, only a non-coplanar piece clips; a coplanar
                                    // piece clips only when a post-rule returns Covered, and
                                    // UnCovered adds nothing.
                                    if (!isCoplanar)
                                    {
                                        adjsForCover.Add(coverTri);//会被覆盖
                                    }
                                    break;
                                case CoverRuleResult.Covered:
                                    adjsForCover.Add(coverTri);//会被覆盖
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                }
            }
            var clipTri = tri.shape;
            for (int i = 0; i < adjsForCover.Count; i++)
            {
                var poly = adjsForCover[i];
                // Cover shapes need projected points before GetShapes, so any not yet projected
                // are projected onto the context plane here.
                if (poly.PrjPoints == null)
                {
                    poly.ProjectToPlane(plane);
                }
            }
            // 裁剪后会生成孔洞
            if (adjsForCover.Count > 0)
            {
                // Each shape left after clipping becomes a new polygon that copies the source's
                // Ext, Type and top From and is then mapped back to world space.
                var clipTriPolys = adjsForCover.GetShapes().ToListEx();// clipper.js 可能会生成空洞
                var cutStates = ClipFunc(clipTri, clipTriPolys);
                List<Polygon> res = new List<Polygon>();
                for (int i = 0; i < cutStates.Length; i++)
                {
                    var state = cutStates[i];
                    var points = state.Points;
                    Polygon triCut = new Polygon(null, points);
                    triCut.shape = state; //赋值
                    triCut.Ext = tri.Ext.clone();
                    triCut.Type = tri.Type;
                    triCut.projectToWorld(plane); // 还原
                    triCut.From = tri.GetTopFrom();
                    res.Add(triCut);
                }
                return res;
            }
            // With nothing covering it, the source polygon itself is returned.
            return new List<Polygon>() { tri };
        }

        public CoverRuleResult PreCoverRulersCheck(CoverContext context, List<PreNeedCover> preNeedCovers, Polygon tri, Polygon adjTri)
        {
            // The first rule returning Covered or UnCovered decides. Normal and other values move
            // on, so the result is that of the last rule run, or Normal when the list is empty.
            CoverRuleResult result = CoverRuleResult.Normal;
            for (int i = 0; i < preNeedCovers.Count; i++)
            {
                result = preNeedCovers[i](context, tri, adjTri);
                switch (result)
                {
                    case CoverRuleResult.Normal:
                        continue;
                    case CoverRuleResult.Covered:
                        break;
                    case CoverRuleResult.UnCovered:
                        break;
                    default:
                        continue;
                }
                break;
            }
            return result;
        }

        public CoverRuleResult PostCoverRulersCheck(CoverContext context, List<PostNeedCover> postNeedCovers, Polygon tri, Polygon adjTri, Polygon coverPoly, bool isCoplanar)
        {
            // Follows the same first-decisive-rule order as PreCoverRulersCheck.
            CoverRuleResult result = CoverRuleResult.Normal;
            for (int i = 0; i < postNeedCovers.Count; i++)
            {
                result = postNeedCovers[i](context, tri, adjTri, coverPoly, isCoplanar);
                switch (result)
                {
                    case CoverRuleResult.Normal:
                        continue;
                    case CoverRuleResult.Covered:
                        break;
                    case CoverRuleResult.UnCovered:
                        break;
                    default:
                        continue;
                }
                break;
            }
            return result;
        }


        public Polygon ComputeTriAdjTriCover(Polygon tri, Polygon adjTri, out TriCoverState state)
        {
            // Planes count as equal when normals agree within 0.001 and constants within 5. Then
            // the whole neighbour, with its Ext and Type, is the cover piece and the state is
            // Both_Pos; otherwise SplitTriangle produces the piece and the state.
            if (GeoUtil.Vec3EQ(tri.Plane.Normal, adjTri.Plane.Normal, 0.001) &&
                MathEx.FloatEQ(tri.Plane.Constant, adjTri.Plane.Constant, 5))
            {

                Polygon res = null;
                state = TriCoverState.Both_Pos;
                try
                {
                    res = new Polygon(adjTri.Points);
                    res.Ext = adjTri.Ext;
                    res.Type = adjTri.Type;
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and null is returned, which ComputeTriCover
                    // treats as no cover.
                    console.error(ex);
                }
                return res;
            }
            return tri.SplitTriangle(adjTri, out state);
        }

        /// <summary>
        /// 需要被裁切的相邻三角形
        /// </summary>
        public static List<Polygon> GetAdjacentPolys(Polygon poly, Dictionary<int, Polygon> nears)
        {
            List<Polygon> adjs = new List<Polygon>();
            foreach (var item in nears)
            {
                var near = item.Value;
                // Neighbours with no projected points are never adjacent; PrjPoints must be
                // non-null for every neighbour.
                if (near.PrjPoints.Length > 0 && poly.intersects2(near))
                {
                    adjs.Add(near);
                }
            }

            return adjs;
        }

        private ListEx<ShapeObject> ClipFunc(ShapeObject tri, ListEx<ShapeObject> clipShapes)
        {
            if (clipShapes.Count == 0)
            {
                return new ListEx<ShapeObject> { tri };
            }
            var clipper = ClipperWrapperBase.GetClipperWrapperD(FillRule.NonZero, 4);
            int oneLen = 100;
            // Cutting shapes are subtracted in batches. Each batch's result becomes the subject
            // for the next, so the final paths are the source minus every cover shape.
            var spliceCuts = SpliceJsArr(clipShapes, oneLen);
            ListEx<ShapeObject> paths = new ListEx<ShapeObject>();
            paths.Add(tri);
            var len = spliceCuts.Length;
            if (len > 0)
            {
                for (int i = 0; i < spliceCuts.Length; i++)
                {
                    var spliceCut = spliceCuts[i];
                    clipper.Set(paths);
                    clipper.SetClips(spliceCut.ToListEx());
                    clipper.Substract(null);
                    paths.Clear();
                    paths = clipper.GetShapes(1e-05).Select(cs => cs.ToShapeObj()).ToListEx();
                }
            }
            return paths;
        }

        private ListEx<ListEx<ShapeObject>> SpliceJsArr(ListEx<ShapeObject> clipArr, int oneLen = 100)
        {
            // Example: 250 shapes give loopCount 250/100+1 = 3 and oneLen 250/3+1 = 84, so batches
            // of 84, 84 and 82. Up to 100 shapes form a single batch.
            var loopCount = 1;
            if (clipArr.Length > oneLen)
            {
                loopCount = clipArr.Length / oneLen + 1;
                oneLen = clipArr.Length / loopCount + 1;
            }
            var spliceCuts = new ListEx<ListEx<ShapeObject>>();
            var clipArrIndex = 0;
            bool forEnd = false;
            for (int i = 0; i < loopCount; i++)
            {
                var spliceCut = new ListEx<ShapeObject>();
                for (int j = 0; j < oneLen; j++)
                {
                    if (clipArrIndex > clipArr.Length - 1)
                    {
                        forEnd = true;
                        break;
                    }
                    spliceCut.Add(clipArr[clipArrIndex]);
                    clipArrIndex++;
                }

                // An empty last batch is not added, so an empty input yields no batches.
                if (spliceCut.Length > 0)
                {
                    spliceCuts.Add(spliceCut);
                }

                if (forEnd)
                {
                    break;
                }
            }
            return spliceCuts;
        }
    }
}
