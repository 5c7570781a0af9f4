/*
 * Sets up the projection of a plane view from above, then steers how meshes are clipped, filtered
 * and covered while it is drawn. ConfigApplication picks a path from the view definition. A global
 * top view gets a frame around the model bounding box and one branch. A level plane view gets a
 * frame shifted by the level's base point, a sub-application for each local detail frame, and two
 * branches (top and bottom) split at the cut elevation. Each branch gets two horizontal clip
 * planes, a downward work plane and a clamped range box, and ConfigBranchBL hooks this class's
 * overrides into its filter, cover and union contexts. Sub-applications and the range frame must
 * exist before the root branches are created, because the branches read both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Diagnostics;
using AlbeDor.MathLib;

using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// Builds projection applications for plane views. The overrides below run inside the
    /// projection pipeline and pick per-category exceptions by branch name ("顶部投影" or "底部投影") and
    /// by clip-plane index.
    /// </summary>
    public class PlaneViewProjectionAppBuilder : ProjectionAppBuilder
    {
        public PlaneViewProjectionAppBuilder() { }

        #region 配置Application
        /// <summary>
        /// Entry point for a root application. It throws ArgumentException when a plane view's base
        /// level name matches no level of the current building. View definitions of any other type
        /// fall through and get no branches.
        /// </summary>
        public override void ConfigApplication(RootProjectionApplication rootApp)
        {
            ViewBuildContext ctx = rootApp.ViewCtx;
            IPlaneProjectDetailViewTopView viewDef = ctx.ViewDef as IPlaneProjectDetailViewTopView;

            // The union over all prepared meshes gives the model extent used for the global frame
            // and the global elevations.
            Box3 box3 = new Box3(null, null);
            ctx.PrepareMeshes.ForEach(add => add.Item2.ForEach(m => box3.Union(m.geometry.boundingBox)));

            double botElevation = viewDef.BotElevation;
            #region 俯视图
            // A global top view frames the XY rectangle of the model box, corner by corner in
            // counter-clockwise order at Z 0.
            if (viewDef is LcGlobalTopViewDef)
            {
                Box2 bd = box3.ToBox2();
                ListEx<Vector23D> points = new ListEx<Vector23D>();
                points.Add(new Vector23D(bd.LeftBottom, 0));
                points.Add(new Vector23D(bd.RightBottom, 0));
                points.Add(new Vector23D(bd.RightTop, 0));
                points.Add(new Vector23D(bd.LeftTop, 0));

                ShapeObject s = new ShapeObject(points);
                rootApp.SetRangeFrame(s);

                // The elevation comes from viewDef.BotElevation as given, with no level added. A
                // value of -1 is treated as "unset" inside ConfigGlobalTopViewApplication.
                ConfigGlobalTopViewApplication(rootApp, botElevation, box3);
                return;
            }
            #endregion
            #region 楼层专有平面图
            else if (viewDef is LcPlaneProjectDetailViewDef pDV)
            {
                string baseLvlName = pDV.BaseLevelName;
                // Levels are matched by exact name. The first match wins when several levels share
                // a name.
                LcLevel lv = viewDef.As<ElementSpace>().Document.CurrentBuilding?.Levels?.FirstOrDefault(x => x.Name == baseLvlName);
                if (lv == null)
                {
                    throw new ArgumentException("没有找到与视图楼层对应的标高！", $"BaseLevelName值为{baseLvlName}");
                }

                // A drawing frame whose name matches the level is preferred. If none matches, the
                // first frame's base point is used. If there is still none, baseP stays null and
                // no shift is applied.
                Vector2 baseP = lv.DrawingFrames?.FirstOrDefault(x => x.Name == baseLvlName)?.BuildingBasePoint?.Point;
                if (baseP == null)
                {
                    baseP = lv.DrawingFrames?.FirstOrDefault()?.BuildingBasePoint?.Point;
                }

                if (baseP != null)
                {
                    // Negating turns the base point into a shift that moves frame points into
                    // base-point-relative coordinates. For example, base (100,200) moves a frame
                    // point (150,250) to (50,50).
                    baseP = -baseP;
                }

                List<Curve2d> curve2ds = pDV.Frame.Frame.Curve2ds;
                #region 视图范围边界
                if (curve2ds != null)
                {
                    List<Vector2> ps = Curve2d.GetCurvePsWithoutSimpleP(curve2ds);
                    // Vector2.Add changes each point in place, so ps itself holds the shifted
                    // coordinates.
                    if (baseP != null) ps.ForEach(x => x.Add(baseP));
                    ShapeObject s = new ShapeObject(ps.Select(v => new Vector23D(v, 0)).ToListEx());
                    rootApp.SetRangeFrame(s);
                }
                #endregion

                double lvl_elevation = lv.Elevation;
                #region 局部视图
                {
                    List<LocalDetailViewFrame> locDVs = pDV.LocalDetailViewFrames;
                    if (locDVs != null 
                        && locDVs?.Count!=0)
                    {
                        // Each local frame is run through a union on its own. This normalises the
                        // outline, and the first resulting shape is kept as the sub-application's
                        // range.
                        ClipperWrapperBase cw64 = ClipperWrapperBase.GetClipperWrapper64();
                        for (int i = 0; i < locDVs.Count; i++)
                        {
                            List<Vector2> ps = Curve2d.GetCurvePsWithoutSimpleP(locDVs[i].Frame.Curve2ds);
                            if (baseP != null) ps.ForEach(x => x.Add(baseP));
                            ShapeObject s = new ShapeObject(ps.Select(v => new Vector23D(v, 0)).ToListEx());
                            cw64.Set(new ListEx<ShapeObject>() { s });
                            cw64.Union(null);
                            s = cw64.GetShapes().FirstOrDefault().ToShapeObj();
                            if (s != null)
                            {
                                double topEle = locDVs[i].TopElevation;
                                double cutEle = locDVs[i].CutElevation;
                                double botEle = locDVs[i].BotElevation;
                                // Local detail elevations are relative to the level. At level
                                // elevation 3000 with top 2000, cut 1200 and bottom 0, the
                                // sub-application spans 5000, 4200 and 3000.
                                double en1 = topEle + lvl_elevation;
                                double en2 = cutEle + lvl_elevation;
                                double en3 = botEle + lvl_elevation;
                                SubProjectionApplication subApp = new SubProjectionApplication(rootApp, s);
                                ConfigApplication(subApp, en1, en2, en3, baseLvlName);
                                // The sub-application must be added before the root's branches are
                                // configured. ConfigBranchBL turns every entry in SubPrjApps into
                                // a skip range.
                                rootApp.SubPrjApps.Add(subApp);
                            }
                        }
                    }
                }
                #endregion

                double topE = viewDef.As<LcPlaneProjectDetailViewDef>().TopElevation;
                double cutE = viewDef.As<LcPlaneProjectDetailViewDef>().CutElevation;
                double top_ele = topE + lvl_elevation;
                double cut_ele = cutE + lvl_elevation;
                // The view's bottom offset is also level-relative here, unlike the global case
                // where it is used as an absolute value.
                double bot_ele = botElevation + lvl_elevation;
                {
                    ConfigApplication(rootApp, top_ele, cut_ele, bot_ele, baseLvlName);
                }
            }
            #endregion
        }
        #endregion

        #region 机电平面视图
        private void ConfigMEPTopViewApplication()
        {
        }
        #endregion
        #region 整体模型的俯视图投影
        private void ConfigGlobalTopViewApplication(
            ProjectionApplication app, double botOffset, Box3 boundingBox)
        {
            // A missing document leaves the application with no projection branch at all.
            ViewBuildContext viewCtx = app.ViewCtx;
            LcGlobalTopViewDef globalTopView = app.ViewCtx.ViewDef as LcGlobalTopViewDef;

            if (globalTopView.Document == null)
            {
                return;
            }

            string botcutLvlName = globalTopView.BottomCutLevelName;
            // A bot offset of -1 means "no offset given": the cut then starts 10 below the
            // bounding box's Min.Z. A named bottom-cut level overrides both.
            double botElevation = botOffset == -1 ? boundingBox.Min.Z - 10 : botOffset;

            var botLevel = globalTopView.Document.CurrentBuilding?.Levels?.FirstOrDefault(x => x.Name == botcutLvlName);
            if (botLevel != null)
            {
                botElevation = botLevel.Elevation;
            }

            // The top is taken 10 above Max.Z so nothing at the top of the model is lost to the
            // clip plane.
            double topElevation = boundingBox.Max.Z;
            topElevation += 10;


            // The single global branch is named "底部投影", so it takes the bottom-branch rules in the
            // filters and callbacks below.
            ProjectionContext prjCtx = CreateBranch(app, topElevation, botElevation, "底部投影");
            app.ProjectionCtxs.Add(prjCtx);
        }

        private void ConfigGlobalBotViewApplication(ProjectionApplication app)
        {
        }
        #endregion

        #region 配置application的挂接分支
        /// <summary>
        /// Splits the slab into two stacked branches that share the cut elevation. "顶部投影" spans top
        /// down to cut, and "底部投影" spans cut down to bottom. Their order in ProjectionCtxs is top
        /// first.
        /// </summary>
        private void ConfigApplication(ProjectionApplication app, double topElevation, double cutElevation, double botElevation, string baseLvlName)
        {
            ProjectionContext topPrjCtx = CreateBranch(app, topElevation, cutElevation, "顶部投影");
            ProjectionContext botPrjCtx = CreateBranch(app, cutElevation, botElevation, "底部投影");

            ProjectioinFilter filter = new ProjectioinFilter();
            app.ProjectionCtxs.Add(topPrjCtx);
            app.ProjectionCtxs.Add(botPrjCtx);
        } 
        #endregion

        #region 创建投影分支
        /// <summary>
        /// Creates one projection branch that keeps geometry between botElevation and topElevation.
        /// Its first clip plane (index 0) is the top and its second (index 1) is the bottom, and
        /// later callbacks rely on that index.
        /// </summary>
        private ProjectionContext CreateBranch(ProjectionApplication app, double topElevation, double botElevation, string branchName)
        {
            ViewBuildContext viewCtx = app.ViewCtx;

            Box3 box3 = new Box3(null, null);
            // The XY extent of the range box comes from all prepared meshes. Only its Z limits
            // depend on the branch.
            viewCtx.PrepareMeshes.ForEach(add => add.Item2.ForEach(m => box3.Union(m.geometry.boundingBox)));

            int springy = 1000;

            // The two normals point into the slab: -Z through the top elevation and +Z through the
            // bottom elevation.
            Plane cutPlaneT = new Plane().SetFromNormalAndCoplanarPoint(new Vector3(0, 0, -1), new Vector3(0, 0, topElevation));
            Plane cutPlaneB = new Plane().SetFromNormalAndCoplanarPoint(new Vector3(0, 0, 1), new Vector3(0, 0, botElevation));

            // The work plane sits 1000 above the branch top and has the world X/Y axes and a Z
            // normal. For a top of 5000 the projection origin is at Z 6000.
            Vector3 mwOrigin = new Vector3(0, 0, topElevation + springy);
            Vector3 mwXDir = new Vector3(1, 0, 0);
            Vector3 mwYDir = new Vector3(0, 1, 0);
            WorkPlane prjPlane = new WorkPlane(mwOrigin, mwXDir, mwYDir, Vector3.ZAxis);
            ProjectionContext prjCtx = new ProjectionContext();
            prjCtx.ViewCtx = viewCtx;
            prjCtx.Name = branchName;
            prjCtx.PrjPlane = prjPlane;
            Box3 range3 = box3.Clone();
            range3.Max.Z = topElevation;
            range3.Min.Z = botElevation;
            prjCtx.Range3 = range3.Clone();

            prjCtx.ClipPlanes.Add(cutPlaneT);
            prjCtx.ClipPlanes.Add(cutPlaneB);

            ConfigBranchBL(prjCtx, app);
            return prjCtx;
        }

        /// <summary>
        /// Attaches the range polygons, the two acceptance filters and every pipeline callback to a
        /// branch. It reads app.SubPrjApps and app.RangeFrame, so both must be set before
        /// CreateBranch is called.
        /// </summary>
        private void ConfigBranchBL(ProjectionContext prjCtx, ProjectionApplication app)
        {
            #region  配置逻辑过滤器
            // Every sub-application frame becomes a skip range. FilterEndHandle later masks each
            // of these areas with over-cover triangles.
            prjCtx.SkipRanges.AddRange(app.SubPrjApps.Select(subApp =>
            {
                Polygon2d polygon2d = new Polygon2d();
                Vector2[] ps = subApp.RangeFrame.Points.ToArray();
                polygon2d.Points = ps;
                return polygon2d;
            }));

            // The limit range is the application's own frame. The mesh filter uses its bounding
            // box to drop elements that lie wholly outside.
            prjCtx.LimitRange = new Polygon2d()
            {
                Points = app.RangeFrame.Points.ToArray()
            };

            ShapeObject s = app.RangeFrame;
            #endregion

            #region 挂载验收条件
            {
                prjCtx.FilterContext.EleMeshFilters.Add(new EleMeshFilter(GetElementFilterRuler(prjCtx.ViewCtx).Filter));
                prjCtx.FilterContext.EleMeshFilters.Add(new EleMeshFilter(GetMeshFilterRuler(prjCtx).Filter));
            }
            #endregion
            #region 挂载回调
            prjCtx.FilterContext.ClipMeshBegins.Add(ClipMeshBegin);
            prjCtx.FilterContext.ClipMeshEnds.Add(ClipMeshEnd);
            prjCtx.FilterContext.FilterEndHandlers.Add(FilterEndHandle);


            prjCtx.CoverContext.PreNeedCover.Add(PreNeedCover);
            prjCtx.CoverContext.PostNeedCovers.Add(PostNeedCover);


            prjCtx.FilterContext.GpuFilterEnds.Add(InBoxMeshGpuFilterEnd);


            prjCtx.UnionContext.SingleUnionEnd.Add(UnionEnd);
            #endregion
        }

        /// <summary>
        /// Builds the element-level rule set: one Isnt option for each valid major code of the
        /// view, one Category option for "留洞", and four UseType options for "BGPT", "PTX", "PPTX"
        /// and "XPTX".
        /// </summary>
        private ElementFilterRuler GetElementFilterRuler(ViewBuildContext viewCtx)
        {
            ElementFilterRuler ruler = new ElementFilterRuler();


            ruler.AddFilterOptions(new EleFilterOption().AddOptionItems(
                viewCtx.ViewDef.ValidMajorCodes.Select(major => new EleFilterOptionItem()
                {
                    Prop = OptionItmeProp.MajorCode,
                    Mode = OptionItemMode.Isnt,
                    PropVal = major
                }).ToArray()));


            ruler.AddFilterOptions(new EleFilterOption().AddOptionItem(
                OptionItmeProp.Category,
                OptionItemMode.Is,
                "留洞"));


            ruler.AddFilterOptions(new EleFilterOption().AddOptionItem(
                OptionItmeProp.UseType,
                OptionItemMode.Is,
                "BGPT"));

            ruler.AddFilterOptions(new EleFilterOption().AddOptionItem(
                OptionItmeProp.UseType,
                OptionItemMode.Is,
                "PTX"));

            ruler.AddFilterOptions(new EleFilterOption().AddOptionItem(
                OptionItmeProp.UseType,
                OptionItemMode.Is,
                "PPTX"));

            ruler.AddFilterOptions(new EleFilterOption().AddOptionItem(
                OptionItmeProp.UseType,
                OptionItemMode.Is,
                "XPTX"));

            return ruler;
        }

        /// <summary>
        /// Builds the mesh-level filter. The delegate captures prjCtx, so each branch gets its own
        /// ruler, and a mesh list emptied here drops the element from that branch.
        /// </summary>
        private ComplexMeshFilterRuler GetMeshFilterRuler(ProjectionContext prjCtx)
        {
            ComplexMeshFilterRuler ruler = new ComplexMeshFilterRuler();


            ruler.AddComplexMeshFilter(new ComplexMeshFilterDelegate((ele, meshes) =>
            {
                LcComponentDefinition comDef = (ele.DocObj as IComponentInstance).Definition;

                ProjectionContext prj = prjCtx;
                // Hidden elements are dropped only from the top branch.
                if (!ele.Visible && prj.Name == "顶部投影")
                {
                    meshes.Clear(); return;
                }

                var category = comDef.CategoryName;
                // A "房间体量" element is emptied but is not returned early, so the later checks still
                // run on the empty list.
                if (category == "房间体量")
                {
                    meshes.Clear();
                }

                // In the top branch, railings ("栏杆") and doors ("门") are always removed.
                if (prj.Name == "顶部投影")
                {
                    if (category == "栏杆" || category == "门")
                    {
                        meshes.Clear();
                        return;
                    }
                }
                
                // The range test is skipped for global top views, whose limit range is the whole
                // model rectangle.
                if (!(prj.ViewCtx.ViewDef is LcGlobalTopViewDef))
                {
                    if (prj.LimitRange != null)
                    {
                        Box2 box2 = ele?.WorldBBox.ToBox2();
                        Box2 rangeBox2 = prj.LimitRange.BoundingBox;
                        // An element is kept when its 2D world box is inside the limit range's
                        // bounding box or touches it. Only elements entirely outside that box are
                        // cleared.
                        if (!rangeBox2.ContainsBox(box2) && !rangeBox2.IntersectsBox(box2))
                        {
                            meshes.Clear();
                            return;
                        }
                    }
                }
            }));

            return ruler;
        } 
        #endregion

        #region 过滤器端用的业务
        /// <summary>
        /// Runs before a mesh is cut by one clip plane. Moving triangles from remainTris to
        /// skipClipTris leaves them uncut, and clearing both lists drops the mesh from this plane's
        /// result.
        /// </summary>
        public override void ClipMeshBegin(FilterContext context, Mesh mesh, Plane clipPlane, List<Polygon> remainTris, List<Polygon> skipClipTris)
        {
            var category = mesh.GetComDef()?.CategoryName;

            // Slabs ("楼板") are never cut: all of their triangles pass through unclipped.
            if (category == "楼板")
            {
                skipClipTris.AddRange(remainTris);
                remainTris.Clear();
                return;
            }
            if (category != null && category.Contains("梁"))
            {
                // Beams (categories containing "梁") are dropped outside the bottom branch. Inside
                // it they are dropped only for a plane other than index 1 that crosses their box,
                // so a beam spanning the cut is removed while one resting on the bottom plane
                // stays.
                if (context.PrjCtx.Name != "底部投影" || (context.PrjCtx.ClipPlanes.IndexOf(clipPlane) != 1
                    && clipPlane.IntersectsBox(mesh.geometry.boundingBox))) 
                {
                    remainTris.Clear();
                    skipClipTris.Clear();
                }
                return;
            }


        }
        /// <summary>
        /// Runs after a mesh is cut. It acts only when the cut on clip plane index 1 produced
        /// section triangles, which for the top branch is the cut elevation.
        /// </summary>
        public override void ClipMeshEnd(FilterContext context, Mesh mesh, Plane clipPlane, List<Polygon> remainTris, List<int> clipedTriIndexs)
        {
            if (remainTris.Any(tri => tri.IsSectionPoly()))
            {
                if (context.PrjCtx.ClipPlanes.IndexOf(clipPlane) == 1)
                {
                    ProjectionContext prjCtx = context.PrjCtx;
                    var category = mesh.GetComDef().CategoryName;
                    if (prjCtx.Name == "顶部投影")  //顶视图 
                    {
                        // Roofs and molding paths ("屋顶", "线脚路径") get a section end only when their
                        // cut face fully overlaps their other faces in projection. Other
                        // categories are marked at once.
                        if (category == "屋顶" || category == "线脚路径")
                        {
                            List<ShapeObject> singleTriPrjShapes = new List<ShapeObject>();
                            List<ShapeObject> wholeTriPrjShapes = new List<ShapeObject>();
                            double wholeArea = 0, singleArea = 0;
                            for (int i = 0; i < remainTris.Count; i++)
                            {
                                Polygon tri = remainTris[i];
                                ShapeObject triShape = new ShapeObject(tri.PrjPoints);
                                // Areas are measured in the projected 2D coordinates and taken as
                                // absolute values, so winding does not matter.
                                double area = Math.Abs(ShapeUtils.area(GeoUtil.ToVector2(tri.PrjPoints)));
                                if (tri.IsSectionPoly() && tri.GetClipPlane() == clipPlane)
                                {
                                    singleTriPrjShapes.Add(triShape);
                                    singleArea += area;
                                }
                                else
                                {
                                    wholeTriPrjShapes.Add(triShape);
                                    wholeArea += area;
                                }
                            }
                            // Slivers with an area below 10 are removed before the comparison, but
                            // the area sums above already include them.
                            remainTris.RemoveAll(tri => !GeoUtil.IsHaveArea(tri.PrjPoints.Select(x => x.ToVector2()).ToListEx(), 10));

                            // Example: a section area of 5000 against a remaining area of 5050
                            // counts as equal within a tolerance of 100, so the overlap test runs.
                            if (MathEx.FloatEQ(singleArea, wholeArea, 100))
                            {
                                ClipperWrapperBase clipper = ClipperWrapperBase.GetClipperWrapperInt();
                                clipper.Set(singleTriPrjShapes.Select(x => x.Points.Select(a => a.ToVector2()).ToList()).ToList());
                                clipper.SetClips(wholeTriPrjShapes.Select(x => x.Points.Select(a => a.ToVector2()).ToList()).ToList());
                                // Subtracting the remaining faces from the section faces leaves
                                // whatever part of the cut is not hidden by other faces.
                                clipper.Substract(null);

                                List<ClipperShape> shapes = clipper.GetShapes();
                                bool isFullClip = true;
                                for (int i = 0; i < shapes.Count; i++)
                                {
                                    if (GeoUtil.IsHaveArea(shapes[i].Points.ToListEx(), 100))
                                    {
                                        isFullClip = false;
                                        break;
                                    }
                                }
                                // The cut counts as fully covered when no leftover piece has an
                                // area over 100.
                                if (isFullClip)
                                {
                                    remainTris.ForEach(t => t.SetCoverEnd());
                                }
                            }
                        }
                        else
                        {
                            remainTris.ForEach(r => r.SetCoverEnd());
                        }

                    }

                    // In both branches, triangles produced by this plane are removed afterwards,
                    // so section faces from plane index 1 never reach the result.
                    remainTris.RemoveAll(t => t.GetClipPlane() == clipPlane);
                }
            }
        }
        /// <summary>
        /// Final pass over each branch's filtered triangles. It drops stray opening faces, flags
        /// slabs, strips section marks in the top branch and adds masks for the skip ranges.
        /// </summary>
        public override void FilterEndHandle(FilterContext context)
        {
            context.FilterResultTris.RemoveAll(tri =>
            {
                tri.GetExtAlbElement();
                string category = tri.GetCategory();
                // custom settings. if mesh don't belong the section clip plane, we must skip render it, for example wall etc.
                if (!tri.IsSectionPoly() && category == "洞口")
                {
                    return true;
                }

                return false;
            });

            context.FilterResultTris.ParallelInvoke((i, tri) =>
            {
                ModelNode mn = tri.GetExtAlbElement();
                // A slab whose world box lies wholly below the branch's lower Z limit is flagged
                // for room computation.
                if (tri.GetCategory() == "楼板" &&
                    mn.WorldBBox.Max.Z < context.PrjCtx.Range3.Min.Z)

                {
                    tri.SetIsComputeRoom();
                }
                // In the top branch, no triangle keeps its section flag past this point.
                if (context.PrjCtx.Name == "顶部投影")
                {
                    tri.RemoveSectionPoly();
                }

            }, true);



            for (int i = 0; i < context.PrjCtx.SkipRanges.Count; i++)
            {
                Polygon2d skipRange = context.PrjCtx.SkipRanges[i];
                // Each skip range is triangulated with no holes. The result lists vertex indices
                // into skipRange.Points, three for each triangle.
                ListEx<ListEx<int>> triangles = ShapeUtils.triangulateShape(skipRange.Points.ToListEx(), new ListEx<ListEx<Vector2>>());
                for (int j = 0; j < triangles.Count; j++)
                {
                    ListEx<int> index = triangles[j];
                    var points = index.Select(idx => skipRange.Points[idx]).ToList();
                    // Each fan triangle adds a shape from its three points, and
                    // all Z values are 0.
                    for (int k = 0; k < index.Count; k += 3)
                    {
                        //因为投影的距离比较小，所以这里要保证投影后的够大，则构建一个垂直于平面的小维面
                        ListEx<Vector23D> bottomEdge = new ListEx<Vector23D>();
                        bottomEdge.Add(new Vector23D(points[k].Clone(), 0));
                        bottomEdge.Add(new Vector23D(points[k + 1].Clone(), 0));
                        bottomEdge.Add(new Vector23D(points[k + 2].Clone(), 0));
                        ShapeObject topShape = new ShapeObject(bottomEdge);

                        // The 2D points are placed on the projection work plane in world space.
                        // Marking them as over-cover makes PreNeedCover treat them as covering
                        // every neighbour, which blanks out the sub-application area in this
                        // branch.
                        Polygon tri = new Polygon(context.PrjCtx.PrjPlane.PointsToWorld(topShape.Points.Select(x => x.ToVector2().ToVector3(x.ZValue)).ToListEx(), false), topShape.Points);
                        tri.SetOverCoverTri();
                        tri.UpdateBox2();
                        tri.shape = topShape;
                        context.FilterResultTris.Add(tri);
                    }

                }
            }

        }
        #endregion

        #region 渲染端用的业务
        /// <summary>
        /// The cover decision before geometry is compared. Rules are checked in order and the first
        /// match wins, so over-cover triangles decide before any category rule, and anything
        /// unmatched falls back to the base rules.
        /// </summary>
        public override CoverRuleResult PreNeedCover(CoverContext context, Polygon tri, Polygon adjTri)
        {
            if (adjTri.IsOverCoverTri())
            {
                return CoverRuleResult.Covered;
            }
            if (tri.IsOverCoverTri())
            {
                return CoverRuleResult.UnCovered;
            }

            Mesh mesh = tri.GetMesh();
            // A missing "matName" entry is read as an empty string, so the "虚线" test on the
            // neighbour below stays false.
            string matName = mesh.ext["matName"] == null ? "" : mesh.ext["matName"].ToString();

            #region 当前三角面基本性质
            var comDef = (tri.GetExtAlbElement()?.DocObj as IComponentInstance)?.Definition;
            var category = comDef?.CategoryName;
            var major = comDef?.Major;
            #endregion

            #region 相邻三角面基本性质
            ModelNode adjEle = adjTri.GetExtAlbElement();
            Mesh adjMesh = adjTri.GetMesh();
            string adjMatName = adjMesh.ext["matName"] == null ? "" : adjMesh.ext["matName"].ToString();
            var adjComDef = (adjEle?.DocObj as IComponentInstance)?.Definition;
            var adjCategory = adjComDef?.CategoryName;
            var adjMajor = adjComDef?.Major;
            #endregion

            #region 构件图元类型的覆盖关系
            // Openings, doors, windows and curtain walls never hide this triangle. Doors and
            // windows are also never hidden themselves.
            if (adjCategory == "洞口")
            {
                return CoverRuleResult.UnCovered;
            }
            if (adjCategory == "门" || adjCategory == "窗")
            {
                return CoverRuleResult.UnCovered;
            }
            if (category == "门" || category == "窗")
            {
                return CoverRuleResult.UnCovered;
            }
            if (adjCategory == "幕墙")
            {
                return CoverRuleResult.UnCovered;
            }
            // Neighbours whose material name contains "虚线" never cover.
            if (adjMatName.IndexOf("虚线") >= 0)
            {
                return CoverRuleResult.UnCovered;
            }

            //do not over cover section area
            if (tri.IsSectionPoly() && adjCategory == "楼板")
            {
                return CoverRuleResult.UnCovered;
            }
            if (adjCategory == "楼板" && category == "楼板")
            {
                return CoverRuleResult.UnCovered;
            }
            if (adjCategory == "房间体量")
            {
                return CoverRuleResult.UnCovered;
            }
            #endregion

            return base.PreNeedCover(context, tri, adjTri);
        }

     
        public override CoverRuleResult PostNeedCover(CoverContext context, Polygon tri, Polygon adjTri, Polygon coverPoly, bool isCoplanar)
        {
            return PostNeedCoverInner(context, tri, adjTri, coverPoly, isCoplanar);
        }

        /// <summary>
        /// The cover decision after geometry is compared. Only coplanar pairs where neither face is
        /// a section get special handling: a slab face is never covered, and a slab neighbour
        /// always covers.
        /// </summary>
        public CoverRuleResult PostNeedCoverInner(CoverContext context, Polygon tri, Polygon adjTri, Polygon coverPoly, bool isCoplanar)
        {
            Mesh mesh = tri.GetMesh();
            string matName = mesh.ext["matName"] == null ? "" : mesh.ext["matName"].ToString();
            // Unlike PreNeedCover, the category here is read without null checks on the element or
            // the mesh.
            var category = tri.GetExtAlbElement().GetCategoryName();

            Mesh adjMesh = adjTri.GetMesh();
            ModelNode adjEle = adjTri.GetExtAlbElement();
            string adjMatName = adjMesh.ext["matName"] == null ? "" : adjMesh.ext["matName"].ToString();
            var adjCategory = adjEle.GetCategoryName();

            if (!tri.IsSectionPoly() && !adjTri.IsSectionPoly() && isCoplanar == true)
            {
                if (category == "楼板")
                {
                    return CoverRuleResult.UnCovered;
                }
                if (adjCategory == "楼板")
                {
                    return CoverRuleResult.Covered;
                }
            }

            return base.PostNeedCover(context, tri, adjTri, coverPoly, isCoplanar);
        }
        #endregion

        #region  独立项目设置
        /// <summary>
        /// Categories removed after the GPU in-box filter. The array is public, static and
        /// writable, so any change affects every builder instance.
        /// </summary>
        public static string[] SkipInBoxCategorys = new string[] { "门", "窗", "洞口" };
        /// <summary>
        /// Drops doors, windows and openings from the visible-mesh list. Meshes with no category
        /// are kept.
        /// </summary>
        public void InBoxMeshGpuFilterEnd(List<Mesh> visibleMeshes)
        {
            visibleMeshes.RemoveAll(mesh =>
            {
                string category = mesh.GetExtAlbElement().GetCategoryName();
                if (null != category && SkipInBoxCategorys.Contains(category))
                {
                    return true;
                }

                return false;
            });
        } 
        #endregion

        /// <summary>
        /// Adds nothing to the base union handling. It only calls base.UnionEnd.
        /// </summary>
        public override void UnionEnd(SingleUnionContext context)
        {
            base.UnionEnd(context);

        }
    }
}
