/*
 * Builds the single projection branch for a section view. It derives a section rectangle from the
 * section symbol, turns the rectangle's edges into vertical clip planes, picks a projection work
 * plane, and registers filtering, clipping and cover hooks on the branch. CreateBranch computes
 * the rectangle first and stores it on the view definition, so GetPrjBox reuses it instead of
 * computing it again. The clip-plane order that GetPrjBox produces matters later: ClipMeshEnd
 * treats the plane at index 3 as the section cut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;
using AlbeDor.MathLib;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Runtime;
using AlbeDor.Compatibility;

namespace AlbeDor.Runtime
{
    // 有绘制要求的视图，使用此类。
    public class SectionViewProjectionAppBuilder : ElevationViewProjectionAppBuilder
    {
        public SectionViewProjectionAppBuilder() { }
        public override void ConfigApplication(RootProjectionApplication rootApp)
        {
            // The returned context is the only branch this builder adds to the root application.
            var ctxBase = CreateBranch(rootApp);
            rootApp.ProjectionCtxs.Add(ctxBase);
        }
        private ProjectionContext CreateBranch(ProjectionApplication app)
        {
            var vbCtx = app.ViewCtx;
            LcSectionViewDef sectionViewDef = app.ViewCtx.ViewDef as LcSectionViewDef;
            FrameworkCompatibility.ThrowIfNull(sectionViewDef.DimSection, "剖切符号");
            // 绘制清理限定范围
            Box3 rangeBox = new Box3();
            // The range starts as the union of all prepared mesh bounding boxes. Its Min and Max
            // are then copied from the section rectangle further down.
            foreach ((ModelNode modelObj, Mesh[] meshes) in vbCtx.PrepareMeshes)
            {
                meshes.ForEach(m => rangeBox.Union(m.geometry.boundingBox));
            }

            // 投影矩形
            sectionViewDef.SectionBox = CalcuSectionBox(sectionViewDef.DimSection);
            var sectionBox = sectionViewDef.SectionBox;

            var ptBL = sectionBox.LeftBottomPoint;
            var ptBR = sectionBox.RightBottomPoint;
            var ptUL = sectionBox.LeftUpPoint;
            var ptUR = sectionBox.RightUpPoint;
            // A missing corner aborts the branch with an exception.
            if (ptBL == null || ptBR == null || ptUL == null || ptUR == null)
            {
                throw new Exception("剖面数据缺失");
            }
                
            Box2 prjRect = new Box2();
            // This is the axis-aligned extent of the four corners. For a diagonal section line it
            // is larger than the rectangle itself.
            prjRect.ExpandByPoints(new Vector2[] { ptBL, ptBR, ptUL, ptUR });
            rangeBox.Min.Copy(prjRect.Min);
            rangeBox.Max.Copy(prjRect.Max);

            // 分支投影平面
            WorkPlane prjPlane = null;
            List<Plane> clipPlanes = null;
            GetPrjBox(sectionViewDef, out prjPlane, out clipPlanes);

            // 创建投影分支
            var subCtx = new ProjectionContext();
            subCtx.ViewCtx = vbCtx;
            subCtx.Name = "底部投影";
            subCtx.ClipPlanes.AddRange(clipPlanes);
            subCtx.PrjPlane = prjPlane;
            subCtx.Range3 = rangeBox;

            // 投影平面配置
            ConfigBranchBL(subCtx, app);

            return subCtx;
        }
        /// <summary>
        /// Produces the projection work plane and the clip planes from the four edges of the
        /// section rectangle. With exactly three ProjectionFaceIndex entries it builds five clip
        /// planes (eye, pl, pb, pr, pt at indices 0 to 4) and a plane facing the combined direction
        /// of the selected planes. Otherwise it uses four edge planes (pl, pt, pr, pb) and a
        /// vertical plane parallel to the bottom edge.
        /// </summary>
        public void GetPrjBox(LcSectionViewDef viewDef, out WorkPlane prjPlane, out List<Plane> clipPlanes)
        {
            var sectionBox = viewDef.SectionBox;
            if (sectionBox == null)
                sectionBox = CalcuSectionBox(viewDef.DimSection);

            var ptBL = sectionBox.LeftBottomPoint;
            var ptBR = sectionBox.RightBottomPoint;
            var ptUL = sectionBox.LeftUpPoint;
            var ptUR = sectionBox.RightUpPoint;
            if (ptBL == null || ptBR == null || ptUL == null || ptUR == null)
            {
                throw new Exception("剖面数据缺失");
            }

            // The projection plane origin is pushed this far away, either along the projection
            // normal or against the bottom plane's normal.
            float offset = 1000;

            var prjDir = ptBR.Clone().Sub(ptBL).Normalize();
            var vDir = ptUL.Clone().Sub(ptBL).Normalize();

            // Each plane is vertical through one edge. The edges are taken as BL→UL→UR→BR→BL, so
            // every normal has the same sense around the rectangle.
            Plane pl = GetPlane(ptBL, ptUL);
            Plane pt = GetPlane(ptUL, ptUR);
            Plane pr = GetPlane(ptUR, ptBR);
            Plane pb = GetPlane(ptBR, ptBL);

            var prjFaceIs = viewDef.ProjectionFaceIndex;
            Plane eyePlane;
            if (prjFaceIs.Count == 3)
            {
                // Its normal is (0,-1,0). It sits at index 0, so a face index of 0 selects it.
                eyePlane = new Plane(new Vector3(0, -1, 0), 100000);
                clipPlanes = new List<Plane>
                {
                    eyePlane,
                    pl,
                    pb,
                    pr,
                    pt,
                };
                Vector3 prjNormal = null;
                for (var i = 0; i < prjFaceIs.Count; i += 1)
                {
                    var prjFaceI = prjFaceIs[i];
                    // Face indices address clipPlanes directly, so each must be 0 to 4. For
                    // example, indices {0,1,2} sum the normals of the eye plane, pl and pb.
                    var clipNormal = clipPlanes[prjFaceI].Normal;
                    if (i == 0)
                    {
                        prjNormal = clipNormal.Clone();
                    }
                    else
                    {
                        prjNormal.Add(clipNormal);
                    }
                }

                // The sum is negated so the work plane faces against the summed clip normals.
                prjNormal = prjNormal.Normalize().Negate();
                var vDirTmp = new Vector3(0, 0, 1);
                // This is the horizontal X axis of the work plane, perpendicular to both the
                // projection normal and the Z axis.
                var prjDirTmp = prjNormal.Clone().Cross(vDirTmp).Normalize().Negate();

                // The second face index picks the anchor corner: 1 (pl) anchors at the bottom-left
                // corner, and any other value at the bottom-right.
                Vector2 tmp = prjFaceIs[1] == 1 ? ptBL : ptBR;
                // Plan coordinates (x, y) become (x, 100000, -y). For example, corner (10, 5)
                // gives (10, 100000, -5).
                var prjOri = new Vector3(tmp.X, 100000, -tmp.Y);
                prjOri.AddScaledVector(prjNormal, offset);
                // The Y axis is normal × X, so the three axes are mutually perpendicular.
                prjPlane = new WorkPlane(prjOri, prjDirTmp, prjNormal.Clone().Cross(prjDirTmp), prjNormal);
            }
            else
            {
                // 投影平面
                Vector3 ori = pb.ProjectPoint(new Vector3(), null).AddScaledVector(pb.Normal, -offset);
                // Only the XY direction of the bottom edge is used. With Z as the vertical axis,
                // the normal is the cross product of the two.
                Vector3 prjDirZ = new Vector3(prjDir.X, prjDir.Y, 0);
                Vector3 vDirZ = new Vector3(0, 0, 1);
                prjPlane = new WorkPlane(ori, prjDirZ, vDirZ, prjDirZ.Clone().Cross(vDirZ));
                // This order puts pb at index 3, which ClipMeshEnd treats as the section cut.
                clipPlanes = new List<Plane>();
                clipPlanes.Add(pl);
                clipPlanes.Add(pt);
                clipPlanes.Add(pr);
                clipPlanes.Add(pb);
            }
        }
        /// <summary>
        /// Builds the section rectangle from the symbol's start, end, direction and depth, relative
        /// to the base point of the drawing that contains the symbol. If the document has no model
        /// space it returns an empty box.
        /// </summary>
        public static SectionBox CalcuSectionBox(DimSectIon secDim)
        {
            var modelSpace = secDim.Document.ModelSpace;
            if (modelSpace == null)
                return new SectionBox();

            LcDrawing[] allDrawings = modelSpace.Elements.Where(e => e is LcDrawing).Cast<LcDrawing>().ToArray();
            LcBasePoint[] basePoints = modelSpace.Elements.Where(e => e is LcBasePoint).Cast<LcBasePoint>().ToArray();
            // This is the first drawing whose bounds enclose the symbol. The origin falls back
            // from its building base point to its bounding box minimum, then to (0,0) when no
            // drawing matches.
            var bl1 = allDrawings.FirstOrDefault(d => d.BoundingBox.ContainsBox(secDim.BoundingBox));

            var org = bl1?.BuildingBasePoint?.Point ?? bl1?.BoundingBox.Min ?? new Vector2();

            var ptBL = secDim.SectStart.Clone();
            var ptUR = secDim.SectEnd.Clone();
            var z = (ptUR - ptBL).Cross(secDim.SectDir);
            // A negative 2D cross product means SectDir points to the right of start→end. Swapping
            // the ends keeps the depth on the left, so the corners stay counterclockwise. For
            // example, start (0,0), end (10,0) and dir (0,1) give a cross of 10, so there is no
            // swap.
            if (z < 0)
            {
                var tmp = ptUR;
                ptUR = ptBL;
                ptBL = tmp;
            }
            // The depth corners are derived before translation; translating ptBL and ptUR first
            // would shift the depth corners twice. Continuing the example with depth 5 gives UL
            // (0,5) and BR (10,5).
            var ptUL = ptBL.Clone().AddScaledVector(secDim.SectDir, secDim.SectDepth);
            var ptBR = ptUR.Clone().AddScaledVector(secDim.SectDir, secDim.SectDepth);

            // Sub changes the vector in place, which is why the inputs were cloned from the
            // symbol.
            ptBL = ptBL.Sub(org);
            ptUR = ptUR.Sub(org);
            ptBR = ptBR.Sub(org);
            ptUL = ptUL.Sub(org);

            // The section end becomes the right-bottom corner and its depth-offset copy the
            // right-up corner. The example gives LB (0,0), RB (10,0), RU (10,5), LU (0,5).
            var sectionBox = new SectionBox
            {
                LeftBottomPoint = ptBL,
                RightBottomPoint = ptUR,
                RightUpPoint = ptBR,
                LeftUpPoint = ptUL,
            };

            return sectionBox;
        }
        /// <summary>
        /// Builds a vertical plane through segment pl→pr, using a third point 100 units above pr.
        /// Swapping the arguments flips the normal.
        /// </summary>
        private Plane GetPlane(Vector2 pl, Vector2 pr)
        {
            var pl3 = new Vector3(pl.X, pl.Y, 0);
            var pr3 = new Vector3(pr.X, pr.Y, 0);
            var prUp = new Vector3(pr.X, pr.Y, 100);
            return new Plane().SetFromCoplanarPoints(pl3, pr3, prUp);
        }
        /// <summary>
        /// Wires the branch into the pipeline: two element/mesh filters, the clip start and end
        /// hooks, the filter end handler, both cover rules and the union end hook.
        /// </summary>
        void ConfigBranchBL(ProjectionContext prjCtx, ProjectionApplication app)
        {
            prjCtx.FilterContext.EleMeshFilters.Add(new EleMeshFilter(GetElementFilterRuler(prjCtx.ViewCtx).Filter));
            prjCtx.FilterContext.EleMeshFilters.Add(new EleMeshFilter(GetMeshFilterRuler().Filter));
            prjCtx.FilterContext.ClipMeshBegins.Add(ClipMeshBegin);
            prjCtx.FilterContext.ClipMeshEnds.Add(ClipMeshEnd);
            prjCtx.FilterContext.FilterEndHandlers.Add(FilterEndHandle);
            prjCtx.CoverContext.PreNeedCover.Add(PreNeedCover);
            prjCtx.CoverContext.PostNeedCovers.Add(PostNeedCover);
            prjCtx.UnionContext.SingleUnionEnd.Add(UnionEnd);
        }
        private ElementFilterRuler GetElementFilterRuler(ViewBuildContext viewCtx)
        {
            // The ruler starts with no options. The major-code option holds one Isnt item per
            // valid major code, and each remaining option matches a single category or use type.
            ElementFilterRuler filterRuler = new ElementFilterRuler(Array.Empty<EleFilterOption>());
            filterRuler.AddFilterOptions(new EleFilterOption().AddOptionItems(viewCtx.ViewDef.ValidMajorCodes.Select(major => new EleFilterOptionItem()
            {
                Prop = OptionItmeProp.MajorCode,
                Mode = OptionItemMode.Isnt,
                PropVal = major,
            }).ToArray()));
            filterRuler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.Category, OptionItemMode.Is, "房间"));
            filterRuler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.UseType, OptionItemMode.Is, "计算房间"));
            filterRuler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.UseType, OptionItemMode.Is, "PPTX"));
            filterRuler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.UseType, OptionItemMode.Is, "XPTX"));
            return filterRuler;
        }
        private ComplexMeshFilterRuler GetMeshFilterRuler()
        {
            ComplexMeshFilterRuler filterRuler = new ComplexMeshFilterRuler();
            ComplexMeshFilterDelegate filter = (ele, meshes) =>
            {
                var category = (ele.DocObj as IComponentInstance).Definition.CategoryName;
            };
            filterRuler.AddComplexMeshFilter(filter);
            return filterRuler;
        }
        public override void ClipMeshEnd(FilterContext context, Mesh mesh, Plane clipPlane, List<Polygon> remainTris, List<int> clipedTriIndexs)
        {
            // Only the plane at index 3 counts as the section cut, and the count check guards
            // contexts with fewer planes. In the five-plane layout index 3 is pr; in the
            // four-plane layout it is pb.
            if (context.PrjCtx.ClipPlanes.Count > 3 && clipPlane == context.PrjCtx.ClipPlanes[3]) // 剖切
            {
                // These are the remaining polygons produced on the cut plane, that is, the cap
                // faces.
                var backPolys = remainTris.FindAll(t => t.GetClipPlane() == clipPlane);
                // An opening with cap faces contributes nothing: all of its remaining polygons are
                // dropped.
                if (mesh.GetComDef().CategoryName == "洞口" && backPolys.Count > 0) // 洞口+
                {
                    remainTris.Clear();
                    return;
                }
                backPolys.ForEach(t =>
                {
                    // 确保都逆时针
                    if (ShapeUtils.isClockWise(t.PrjPoints.ToVector2()))
                    {
                        // Both point lists are reversed together so that projected and 3D points
                        // keep matching indices.
                        t.PrjPoints.Reverse();
                        t.Points.Reverse();
                    }
                });
            }
        }
        public override CoverRuleResult PreNeedCover(CoverContext context, Polygon tri, Polygon adjTri)
        {
            var prjMesh = tri.GetMesh();
            var belMatName = tri.GetMaterialName();
            var belEle = tri.GetExtAlbElement();
            var belIns = ((belEle.DocObj) as IComponentInstance);
            var belPrjCategory = belIns.Definition.CategoryName;
            var belMajor = belIns.Definition.Major;

            var adjEle = adjTri.GetExtAlbElement();
            var adjIns = ((adjEle.DocObj) as IComponentInstance);
            var adjPrjCategory = adjIns.Definition.Category;
            var adjMajor = adjIns.Definition.Major;
            var adjMesh = adjTri.GetMesh();
            var adjMatName = adjTri.GetMaterialName();

            // The result always comes from the base rule; the values read above don't change it.
            return base.PreNeedCover(context, tri, adjTri);
        }
        public override CoverRuleResult PostNeedCover(CoverContext context, Polygon tri, Polygon adjTri, Polygon coverPoly, bool isCoplanar)
        {
            var prjMesh = tri.GetMesh();
            var belEle = tri.GetExtAlbElement();
            var belIns = ((belEle.DocObj) as IComponentInstance);
            var belPrjCategory = belIns.Definition.CategoryName;
            var belMajor = belIns.Definition.Major;
            var belMatName = tri.GetMaterialName();

            var adjMesh = adjTri.GetMesh();
            var adjPrjCategory = adjTri.GetCategory();
            var adjMatName = adjTri.GetMaterialName();
            var adjEle = adjMesh.GetExtAlbElement();

            bool isSecBl = tri.IsSectionPoly();
            bool isSecTr = adjTri.IsSectionPoly();

            // The category rules apply only to coplanar polygons where neither is a section
            // polygon. Every other case falls to the base rule.
            if (!isSecBl && !isSecTr && isCoplanar)
            {
                // When the categories differ, an adjacent "洞口" gives UnCovered, and an own "洞口" or
                // "楼板" gives Covered. Any other pair falls through to the base rule.
                if (adjPrjCategory != belPrjCategory)
                {
                    if (adjPrjCategory == "洞口")
                        return CoverRuleResult.UnCovered;
                    if (belPrjCategory == "洞口")
                        return CoverRuleResult.Covered;
                    if (belPrjCategory == "楼板")
                        return CoverRuleResult.Covered;
                }
            }

            return base.PostNeedCover(context, tri, adjTri, coverPoly, isCoplanar);
        }

    }
}
