/*
 * Turns building model views into 2D drawing elements. Build picks a path by the kind of view
 * definition. Plane detail views copy the model-space elements that overlap a frame into a
 * per-view block, shown through a clipped block reference. Structure proxy views redraw the column
 * and wall cut shapes of a related drawing as wipeouts, outlines and concrete hatches. Detail
 * views become temporary section views, which are built and then cut into floor bands. All other
 * views go through mesh preparation, a projection builder and the MergeDiffElesPolys post-process,
 * whose polygons become polylines, hatches, level marks and hidden view elements. A hash stored on
 * each view lets BatchBuild and CheckViewNeedUpdate flag views for a rebuild.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Elements.Dim;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;
using Polygon = AlbeDor.MathLib.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ThreeJs4Net;


namespace AlbeDor.Runtime
{
    /// <summary>
    /// Keeps no per-view fields; the only shared members are the event and the three projection
    /// builders below, which every call reuses.
    /// </summary>
    public static class ViewBuilder
    {
        /// <summary>
        /// Raised once for each element about to be copied into a plane detail block. When it
        /// returns true, that element is skipped and not cloned. With several subscribers, only the
        /// last handler's return value decides, as with any multicast delegate.
        /// </summary>
        public static event Func<LcDrawing, LcPlaneDetailViewDef, LcBlock, LcElement, bool> ProcessEleInDetailFrame;

        /// <summary>
        /// Dispatches on the runtime type of viewDef. The three special branches each set
        /// NeedUpdate to false and return on their own. Only view types that fall through reach the
        /// projection pipeline at the end.
        /// </summary>
        public static void Build(LcBuilding building, ModelSite buildingGrp, LcViewDef viewDef)
        {
            if (viewDef is LcPlaneDetailViewDef detailViewDef)
            {
                // The view is emptied first, so a rebuild never stacks new content on the old.
                viewDef.Clear();
                var frame = detailViewDef.Frame;
                var modSpa = viewDef.Document.ModelSpace;
                // The block name is the view name plus a fixed suffix, so each view owns one block
                // that is found by name and reused across rebuilds. A missing block is created,
                // and an existing one is emptied.
                var blkName = viewDef.Name + "_未裁剪块";
                var blk = viewDef.Document.Blocks.FirstOrDefault((b) => b.Name == blkName);
                if (blk == null)
                {
                    blk = viewDef.Document.CreateObject<LcBlock>();
                    blk.Name = blkName;
                    viewDef.Document.Blocks.Add(blk);
                }
                else
                {
                    blk.Clear();
                }

                // Only a frame present in model space produces content. Otherwise the view stays
                // empty, yet it is still marked up to date below.
                if (modSpa.Elements.Contains(frame.Id))
                {
                    var fbBox = frame.BoundingBox;
                    // The first drawing whose box fully contains the frame box supplies the base
                    // point. If no drawing contains the frame, nothing is inserted.
                    var drwObj = modSpa.Elements.OfType<LcDrawing>().FirstOrDefault((d) => d.BoundingBox.ContainsBox(frame.BoundingBox));
                    if (drwObj != null)
                    {
                        // Collects elements whose bounding box intersects the frame box. Frames,
                        // view references, drawings and base points are excluded, so detail frames
                        // and other views are never copied into the block. Elements without a
                        // bounding box are skipped.
                        var eles2Compute = modSpa.GetElementsWithLock<List< LcElement>>((e) =>
                        {
                            if (e is DetailViewFrame || e is LcViewRef || (e is LcDrawing) || (e is LcBasePoint))
                            {
                                return false;
                            }
                            var eBBox = e.BoundingBox;
                            if (eBBox != null)
                            {
                                return frame.BoundingBox.IntersectsBox(eBBox);
                            }
                            return false;
                        });
                        // Content is made relative to the drawing's building base point, or to the
                        // drawing box minimum when there is none. For example, a base point at
                        // (1000, 2000) gives glbMove (-1000, -2000).
                        var buildPt = drwObj.BuildingBasePoint?.Point ?? drwObj.BoundingBox.Min;
                        var glbMove = buildPt.Clone().Negate();
                        foreach (var item in eles2Compute)
                        {
                            if(ProcessEleInDetailFrame?.Invoke(drwObj, detailViewDef, blk, item) == true)
                            {
                                continue;
                            }
                            // The clone is initialised into the view's document before it is
                            // moved, so the model-space original keeps its position.
                            var cpItem = item.Clone();
                            cpItem.Initilize(viewDef.Document);
                            cpItem.Translate(glbMove);
                            if (cpItem is IComponentInstance compIns)
                            {
                                // Component instances take the detail view's scale, so their drawn
                                // symbols follow the view and not model space.
                                compIns.ViewScale = detailViewDef.ViewScale;
                            }
                            blk.InsertElement(cpItem);
                        }
                        var bkRef = new LcBlockRef(blk);
                        // The clip outline is the frame polyline moved by the same offset as the
                        // content, so the clip stays aligned with the copied elements.
                        var clipRegion = new ClipRegion((frame.Frame.Clone().Translate(glbMove)) as Polyline2d);
                        bkRef.ClipRegion = clipRegion;
                        bkRef.IsClipOn = true;
                        viewDef.InsertElement(bkRef);
                    }
                }
                viewDef.NeedUpdate = false;
                return;
            }
            else if (viewDef is LcSViewProxyDef sviewProxyDef)
            {
                // Same block reuse as the plane detail branch: one block per view, found by the
                // name suffix, emptied before refilling.
                viewDef.Clear();
                var modSpa = viewDef.Document.ModelSpace;
                var blkName = viewDef.Name + "_未裁剪块";
                var blk = viewDef.Document.Blocks.FirstOrDefault((b) => b.Name == blkName);
                if (blk == null)
                {
                    blk = viewDef.Document.CreateObject<LcBlock>();
                    blk.Name = blkName;
                    viewDef.Document.Blocks.Add(blk);
                }
                else
                {
                    blk.Clear();
                }

                // Without a related drawing the block stays empty and no reference is inserted.
                var relDrw = sviewProxyDef.GetReleatedDrawing();
                if(relDrw != null)
                {
                    // Top-level direct components whose category name contains 柱 or 墙. Block
                    // references are gathered separately, because their components must first be
                    // moved by the reference's insertion point.
                    List<DirectComponent> directComponents = relDrw.Elements.ToList().Where((x) => x.Value is DirectComponent d && (d.Definition.CategoryName.Contains("柱") || d.Definition.CategoryName.Contains("墙"))).Select((x)=> x.Value as DirectComponent).ToList();
                    // Keeps only references whose block holds at least one direct component. The
                    // category filter is applied again when their contents are read.
                    List<LcBlockRef> lcBlockrefs = relDrw.Elements.ToList().Where((x) => x.Value is LcBlockRef d && d.Block.Elements.Where((b)=>b is DirectComponent).Count() > 0)
                        .Select((x) => x.Value as LcBlockRef).ToList();
                    // Outline layers for column and structural wall cross sections. Each is the
                    // first match, and stays null when the lookup returns nothing.
                    var structWallMt = MaterialInfo2dManager.GetLineLayers("S", ViewType.PlaneGraph, "柱", "任意", ProjectionType.CrossSection, "").FirstOrDefault();
                    var structWallLayStr = MaterialInfo2dManager.GetLineLayers("S", ViewType.PlaneGraph, "结构墙", "任意", ProjectionType.CrossSection, "").FirstOrDefault();
                    // Both drawings need a building base point. The offset maps the related
                    // drawing onto the proxy drawing: proxy base (0,0) and related base (5000,0)
                    // give buildMoveDis (-5000,0).
                    if (relDrw.BuildingBasePoint!=null && sviewProxyDef.Drawing.BuildingBasePoint != null)
                    {
                        var buildMoveDis = sviewProxyDef.Drawing.BuildingBasePoint.Point - relDrw.BuildingBasePoint.Point;
                        List<DirectComponent> allDirectComs = new List<DirectComponent>();
                        allDirectComs.AddRange(directComponents);

                        foreach (var item in lcBlockrefs)
                        {
                            foreach (var eleb in item.Block.Elements.Where((x)=>x is DirectComponent d && (d.Definition.CategoryName.Contains("柱") || d.Definition.CategoryName.Contains("墙"))).ToList())
                            {
                                // Each component inside a block is cloned and moved by its
                                // reference's insertion point, placing it in the related drawing's
                                // coordinates before the shared offset is applied.
                                var dcC = eleb.Clone() as DirectComponent;
                                dcC.Translate(item.InsertPoint);
                                allDirectComs.Add(dcC);
                            }
                        }
                        foreach (var dc in allDirectComs)
                        {
                            // A second clone takes the proxy's view scale and uses the section
                            // elevation as cutting height. GetShapesToDraw then returns the shapes
                            // at that cut without changing the collected component.
                            var direc = dc.Clone() as DirectComponent;
                            direc.ViewScale = sviewProxyDef.ViewScale;
                            direc.CuttingHeight = sviewProxyDef.SectionElevation;
                            var shapesToDraw = direc.GetShapesToDraw();

                            for (int i = 0; i < shapesToDraw.Count; i++)
                            {
                                // Every shape is shifted by the base-point offset before the
                                // outline, wipeout and hatch are built from it, so all three share
                                // the same coordinates.
                                shapesToDraw[i].Curve2ds = Curve2d.TranslateCurves(shapesToDraw[i].Curve2ds,buildMoveDis).ToListEx();
                                LcPolyLine liens = new LcPolyLine { Curve2ds = shapesToDraw[i].Curve2ds.ToLcListCurve() };
                                Polygon2d polygon2d = new Polygon2d();
                                // The wipeout polygon comes from the outline's curve points. The
                                // wipeout is inserted ahead of the outline and hatch of the same
                                // shape.
                                polygon2d.Points = Curve2d.GetCurvePsWithoutSimpleP(liens.Curve2ds.ToList()).ToArray();
                                var wipeOut = viewDef.Document.CreateObject<LcWipeOut>();
                                wipeOut.Curve = polygon2d;
                                wipeOut.borderStyle = LcWipeOut.BorderStyle.Off;
                                blk.InsertElement(wipeOut);
                                blk.InsertElement(liens);
                                //外轮廓处理
                                if (direc.Definition.CategoryName.Contains("柱"))
                                {
                                    liens.Layer = structWallMt;
                                }else if (direc.Definition.CategoryName.Contains("墙"))
                                {
                                    liens.Layer = structWallLayStr;
                                }

                                // Only a style name that resolves to a known pattern produces a
                                // hatch. An empty style or an unknown pattern leaves the shape
                                // with just its wipeout and outline.
                                var style = MaterialInfo2dManager.GetHatchStyleByName("钢筋混凝土", direc.ViewScale);
                                var hatch = new LcHatch();
                                var hatchPattern = HatchManager.GetHatchPattern(style);
                                if (!string.IsNullOrEmpty(style) && hatchPattern != null)
                                {
                                    var curHatch = new LcHatch();
                                    curHatch.Initilize(viewDef.Document);
                                    // The material id is looked up by material name, falling back
                                    // to the literal "任意", which the layer lookups above also use
                                    // for any material.
                                    var matId = MaterialInfo2dManager.MaterialInfo2Ds.FirstOrDefault((x) => x.MaterialName == "钢筋混凝土")?.Uuid ?? "任意";

                                    // Layer choice for the hatch: the first ElementInner layer for
                                    // this category and material; otherwise the layer from the
                                    // material's hatch info; otherwise the hatch keeps its
                                    // default.
                                    var layers = MaterialInfo2dManager.GetLineLayers("S", ViewType.PlaneGraph, direc.Definition.CategoryName, matId, ProjectionType.ElementInner, "");
                                    var hpd = hatchPattern;
                                    // A new HatchPattern is built from the name and lines, so
                                    // setting Scale here applies only to this hatch.
                                    curHatch.Pattern = new HatchPattern(hpd.PatternName, hpd.PatternLines);
                                    curHatch.Pattern.Scale = viewDef.ViewScale;
                                    if (layers.Count > 0)
                                    {
                                        curHatch.Layer = layers.FirstOrDefault();
                                    }
                                    else
                                    {
                                        var hatchInfo = MaterialInfo2dManager.GetHatchInfo(matId, viewDef.ViewScale);
                                        if (hatchInfo != null)
                                            curHatch.Layer = hatchInfo.Layer;
                                    }
                                    var bloops = new BoundaryLoops();
                                    // The outline curves form the only boundary loop, passed as
                                    // loop type 0.
                                    bloops.appendLoop(liens.PolyLine.Curve2ds, 0);
                                    curHatch.BoundaryLoops = bloops;
                                    blk.InsertElement(curHatch);
                                }
                            }
                        }
                        // A single unclipped reference shows the whole block in the view.
                        var blockRef = new LcBlockRef(blk);
                        viewDef.InsertElement(blockRef);
                    }
                }
                viewDef.NeedUpdate = false;
                return;
            }
            else if(viewDef is LcDetailViewDef detailView)
            {
                // A detail view is turned into a temporary section view definition. A missing or
                // unsupported section index makes Build return with the view unchanged.
                var sectCtx = GetLcSectionViewDef(viewDef as LcDetailViewDef);
                if (sectCtx == null)
                {
                    return;
                }
                // The side markers appended to Description are read by CreateLevelLines to decide
                // on which sides level marks are drawn.
                if (detailView.DimSectIndex.LeftDim == true)
                {
                    sectCtx.Description += "左";
                }
                if (detailView.DimSectIndex.RightDim == true)
                {
                    sectCtx.Description += "右";
                }
                // The recursive call takes the section-view path through the projection pipeline
                // and fills sectCtx's elements. Its section box is then copied back, and those
                // elements are cut into floor bands inside this detail view.
                Build(building, buildingGrp, sectCtx);
                detailView.SectionBox = sectCtx.SectionBox;
                CropViewByFloorLevel(viewDef, sectCtx.Elements.ToList(), viewDef .Document);
                detailView.NeedUpdate = false;
                return;
            }

            //生成模型信息
            var modelMeshes2PrjNMods = PrepareMeshesForProject(buildingGrp as ModelBuilding, viewDef );
            var viewBuildCtx = GetViewBuildCtx(building, buildingGrp, viewDef, modelMeshes2PrjNMods);
            var prjBuilder = GetProjectionBuilder(viewDef);
            Build(viewBuildCtx, prjBuilder, viewDef , modelMeshes2PrjNMods);

        }

        /// <summary>
        /// Builds a section view definition from one of two index kinds. A DimSectIndex yields a
        /// new DimSectIon with its own labels and the index's SectLenth as depth. A DimSectIon is
        /// used as it is, with its own depth. Any other kind returns null.
        /// </summary>
        static LcSectionViewDef GetLcSectionViewDef(LcDetailViewDef viewDef)
        {
            DimSectIon dimSectIon = new DimSectIon();

            double sectDth = 0;
          if(viewDef.DimSectIndex is DimSectIndex dimSectIndex)
            {
               LcText lcText = viewDef.Document.CreateObject<LcText>();
                lcText.TextString = "0";
                lcText.Height = 5;
                lcText.TextStyleName = viewDef.Document.ActiveTextStyle.StyleName;
                lcText.AlignmentMode = Core.Enums.Alignment.SouthEc;
                // Both labels read "0" and sit 5000 units along SectDir from the index point and
                // the turn point. For example, an index at (0,0) with direction (0,1) puts the
                // label at (0,5000).
                lcText.Location = dimSectIndex.IndexPoint.Clone().AddScaledVector(dimSectIndex.SectDir, 5000);
                lcText.DimScale = viewDef.ViewScale;
                LcText lcText2 = lcText.Clone() as LcText;
                lcText2.Location = dimSectIndex.TurnPoint.Clone().AddScaledVector(dimSectIndex.SectDir, 5000);
                lcText2.DimScale = viewDef.ViewScale;
                // The constructor arguments are turn point, index point, direction, turn-point
                // label, index-point label and "1", in that order.
                dimSectIon = viewDef.Document.CreateObject<DimSectIon>(new object[] { dimSectIndex.TurnPoint, dimSectIndex.IndexPoint, dimSectIndex.SectDir, lcText2, lcText, "1" });
                sectDth = dimSectIndex.SectLenth;
            }
            else if (viewDef.DimSectIndex is DimSectIon dimSectIonTemp)
            {
                dimSectIon = dimSectIonTemp;
                sectDth = dimSectIonTemp.SectDepth;
            }
            else
            {
                return null;
            }
            // The new view shares the detail view's section box and the DimSectIon object. Setting
            // SectDepth therefore writes to that same object, which in the DimSectIon branch is
            // the detail view's own index.
            LcSectionViewDef sectionViewDef = new LcSectionViewDef(){ SectionBox = viewDef.SectionBox, DimSection = dimSectIon };
            sectionViewDef.DimSection.SectDepth = sectDth;
            sectionViewDef.ValidMajorCodes = viewDef.ValidMajorCodes;
            sectionViewDef.ViewScale = viewDef.ViewScale;
            // Initialised into the detail view's document so its elements can be created there.
            sectionViewDef.Initilize(viewDef.Document);
            return sectionViewDef;
        }

        /// <summary>
        /// Does nothing when no projection builder matched the view type. The prepared meshes reach
        /// the projection only through the context, not through this parameter.
        /// </summary>
        public static void Build(ViewBuildContext viewCtx, ProjectionAppBuilder appBuilder, LcViewDef viewDef,
            List<(ModelNode node, Mesh[] meshes)> prepareMeshes)
        {
            if (appBuilder == null)
                return;
            var rootPrjApp = appBuilder.Build(viewCtx);
            GenerateViewAndFillViewBlock(rootPrjApp, viewDef );
        }

        /// <summary>
        /// Section and elevation views share the elevation view rule set, while global top and
        /// plane project detail views share the plane one. Any other view type leaves
        /// ViewCreatorBLSet null.
        /// </summary>
        public static ViewBuildContext GetViewBuildCtx(LcBuilding building, ModelSite buildingGrp, LcViewDef viewDef, List<(ModelNode node, Mesh[] meshes)> prepareMeshes)
        {
            var viewCtx = new ViewBuildContext
            {
                ViewDef = viewDef,
                Building = building,
                BuildingGrp = buildingGrp,
                PrepareMeshes = prepareMeshes
            };

            if (viewDef is LcSectionViewDef)
            {
                viewCtx.ViewCreatorBLSet = new ElevationViewCreatorBLSet(viewCtx);
            }
            else if (viewDef is LcElevationViewDef)
            {
                viewCtx.ViewCreatorBLSet = new ElevationViewCreatorBLSet(viewCtx);
            }
            else if (viewDef is LcGlobalTopViewDef)
            {
                viewCtx.ViewCreatorBLSet = new PlaneViewCreatorBLSet(viewCtx);
            }
            else if (viewDef is LcPlaneProjectDetailViewDef)
            {
                viewCtx.ViewCreatorBLSet = new PlaneViewCreatorBLSet(viewCtx);
            }
            return viewCtx;
        }

        /// <summary>
        /// The first matching type wins. View types not listed get null, which makes the projection
        /// Build overload return without doing anything.
        /// </summary>
        public static ProjectionAppBuilder GetProjectionBuilder(LcViewDef viewDef)
        {
            ProjectionAppBuilder prjBuilder = null;
            if (viewDef is LcSectionViewDef)
            {
                prjBuilder = SectionProjectionBuilder;
            }
            else if (viewDef is LcElevationViewDef)
            {
                prjBuilder = ElevationProjectionBuilder;
            }
            else if (viewDef is LcPlaneProjectDetailViewDef)
            {
                prjBuilder = PlaneViewProjectionAppBuilder;
            }
            else if (viewDef is LcGlobalTopViewDef)
            {
                prjBuilder = PlaneViewProjectionAppBuilder;
            }
            return prjBuilder;
        }

        /// <summary>
        /// The three builders are single shared instances, reused by every build of their view
        /// type.
        /// </summary>
        public static SectionViewProjectionAppBuilder SectionProjectionBuilder { get; } = new SectionViewProjectionAppBuilder();

        public static ElevationViewProjectionAppBuilder ElevationProjectionBuilder { get; } = new ElevationViewProjectionAppBuilder();

        public static PlaneViewProjectionAppBuilder PlaneViewProjectionAppBuilder { get; } = new PlaneViewProjectionAppBuilder();

        /// <summary>
        /// The filter ignores the mesh argument, so a node's meshes are all kept or all dropped
        /// together, based only on the node's component major code.
        /// </summary>
        public static List<(ModelNode node, Mesh[] meshes)> PrepareMeshesForProject(ModelBuilding buildingGrp, LcViewDef viewDef)
        {
            return PrepareMeshesForProject(buildingGrp, null, (n, m) => IsInValidMajors(n, viewDef));
        }

        /// <summary>
        /// Nodes without a component never pass, so they are not projected.
        /// </summary>
        private static bool IsInValidMajors(ModelNode node, LcViewDef viewDef)
        {
            return node.Component != null && viewDef.ValidMajorCodes.Contains(node.Component.Definition.Major);
        }

        /// <summary>
        /// Gathers model nodes inside limitBox and gives each a copy of its meshes with geometry
        /// baked into world coordinates. Every returned copy carries an identity transform, and
        /// nodes left with no meshes are removed.
        /// </summary>
        public static List<(ModelNode node, Mesh[] meshes)> PrepareMeshesForProject(ModelBuilding buildingGrp,
            Box3 limitBox = null, Func<ModelNode, Mesh, bool> modelFilter = null)
        {
            // World matrices are refreshed first because each mesh's matrixWorld is baked into its
            // copied geometry below.
            var buildingNode = (Object3D)(buildingGrp.RenderObj as Group);
            buildingNode.updateMatrix();
            buildingNode.updateMatrixWorld();

            List<ModelNode> nodes = new List<ModelNode>();
            if (limitBox == null)
            {
                // Without a limit, the box spans ±500000 on every axis. A node is kept only when
                // its world box lies fully inside, not when it merely overlaps.
                var d = 500000;
                limitBox = new Box3(new Vector3(-d, -d, -d), new Vector3(d, d, d));
            }

            buildingGrp.Traverse(async (mob) =>
            {
                if (mob is ModelNode modelNode)
                {
                    if (modelNode.RenderObj is IEnumerable<Object3D> node3d
                    && limitBox.ContainsBox(modelNode.WorldBBox))
                    {
                        nodes.Add(modelNode);
                    }
                }
            });

            // The list is sized to the node count so each parallel worker writes only its own
            // index i.
            var prepareMeshes = new ListEx<(ModelNode node, Mesh[] meshes)>(nodes.Count);
            nodes.ParallelInvoke((i, node) =>
            {
                Mesh[] meshes = (node.RenderObj as IEnumerable<Object3D>).OfType<Mesh>().Where((m) => modelFilter?.Invoke(node, m) ?? true)
                    .Select((m) =>
                    {
                        // The clone's transform is reset to identity, and the world matrix is then
                        // applied to a separate copy of the geometry. The copy ends up with
                        // world-space vertices while the source mesh's geometry is left as it was.
                        var newMesh = (m.Clone(true) as Mesh);
                        newMesh.position.Set(0, 0, 0);
                        newMesh.rotation.Set(0, 0, 0, Euler.RotationOrders.XYZ);
                        newMesh.scale.Set(1, 1, 1);
                        newMesh.updateMatrix();
                        newMesh.matrixWorld.IsIdentity();
                        newMesh.name = m.name;
                        newMesh.ext = m.ext;
                        newMesh.geometry = newMesh.geometry.clone();
                        newMesh.geometry.applyMatrix(m.matrixWorld);
                        if(m.matrixWorld.Determinant()< 0)
                        {
                            //左右手坐标系下，需要根据法向约定
                          var indexArr = newMesh.geometry.index.RawArray;
                            // A negative determinant means the transform mirrors, which reverses
                            // triangle winding. Swapping the first and third index of each
                            // triangle restores it, so a triangle (0,1,2) becomes (2,1,0).
                            for (int i = 0; i < indexArr.Length; i+=3)
                            {
                                var t = indexArr.GetValue(i);
                                var t2 = indexArr.GetValue(i+2);
                                indexArr.SetValue(t2, i);
                                indexArr.SetValue(t, i+2);
                            }
                        }
                        // The geometry's ext is carried over to the new geometry, and the bounding
                        // box is recomputed after baking so it is in world space.
                        newMesh.geometry.ext = m.geometry.ext;
                        newMesh.geometry.computeBoundingBox();
                        return newMesh;
                    }).ToArray();
                prepareMeshes[i] = (node, meshes);
            });

            // Nodes whose meshes were all filtered out are dropped from the result.
            prepareMeshes.RemoveAll((nm) =>
            {
                return nm.meshes.Length == 0;
            });
            return prepareMeshes;
        }

        /// <summary>
        /// 批量重建视图 (剖面 立面 俯视 详图)
        /// </summary>
        /// <param name="building"></param>
        /// <param name="buildingGrp"></param>
        /// <param name="forceUpdate"></param>
        /// <param name="viewDefs"></param>
        public static void BatchBuild(LcBuilding building, ModelSite buildingGrp, bool forceUpdate, List<LcViewDef> viewDefs = null)
        {
            if(viewDefs == null)
            {
                viewDefs = building.ViewDefs;
            }
            if (viewDefs == null || viewDefs.Count == 0)
                return;
            // The meshes are prepared once, without a major-code filter, and each view check in
            // this batch takes the nodes of its own valid major codes, as Build does.
            var modelMeshes2PrjNMods = PrepareMeshesForProject(buildingGrp as ModelBuilding);
            foreach (var item in viewDefs)
            {
                if (forceUpdate)
                {
                    Build(building, buildingGrp, item);
                }
                else
                {
                    if (!item.NeedUpdate)
                    {
                        //剖面 立面 需要特殊检查
                        item.NeedUpdate = CheckViewNeedUpdate(building, buildingGrp, modelMeshes2PrjNMods.Where((nm) => IsInValidMajors(nm.node, item)).ToList(), item);
                    }
                }
            }
        }


        //检查是否需要更新  
        public static bool CheckViewNeedUpdate(LcBuilding building, ModelSite buildingGrp, List<(ModelNode node, Mesh[] meshes)> prepareMeshes, LcViewDef viewDef)
        { 
            // The hash is compared only when a projection builder exists, a hash was stored and
            // the view is not already flagged. Otherwise the current flag is returned unchanged.
            var viewCtx = GetViewBuildCtx(building, buildingGrp, viewDef, prepareMeshes);
            var prjBuilder = GetProjectionBuilder(viewDef);
            if (prjBuilder != null && viewDef.HashCode != 0 && viewDef.NeedUpdate != true)
            {
                //需要检查构件是否有修改
                RootProjectionApplication rootPrjApp = null;
                // Only views named 剖面图 or 立面图 run the filter application. Filtering alone yields
                // the section and in-box meshes that the hash covers, without a full projection.
                if (viewDef.ViewTypeName == "剖面图" || viewDef.ViewTypeName == "立面图")
                {
                    rootPrjApp = prjBuilder.BuildFilterApp(viewCtx);
                    rootPrjApp.Run();
                }
                var hashCode = ComputeViewDefHashcode(viewDef, rootPrjApp);
                // A hash that differs from the stored one marks the view as needing a rebuild.
                return viewDef.HashCode == hashCode ? false : true;
            }

            return viewDef.NeedUpdate;
        }

        /// <summary>
        /// Cuts the section output into one horizontal band per related floor and stacks the bands
        /// vertically, with SpliceSpacing between them. The view's contents are then replaced by
        /// the moved copies. Elements inside a band are copied, while lines, polylines, hatches and
        /// view elements that cross a band edge are clipped to it. Other element types that only
        /// partly overlap a band are not carried over.
        /// </summary>
        public static void CropViewByFloorLevel(LcViewDef lcViewDef, List<LcElement> lcElements,LcDocument doc)
        {
            var detailViewDef = lcViewDef as LcDetailViewDef;
            var buildDoc = doc;
            var dimIndex = detailViewDef.DimSectIndex;
            var sectBox = detailViewDef.SectionBox;
            var axisX = Vector2.UnitX;
            var axisY = Vector2.UnitY;
            var dimBasePoint = new Vector2();
            double spLenth = 0;//下层割取长度
            if (dimIndex is DimSectIon)
            {
                var dimSectIon = dimIndex as DimSectIon;
                spLenth = dimSectIon.SectStart.DistanceTo(dimSectIon.SectEnd);
                // The base point is the section start (or index point) measured from the section
                // box's right-bottom corner. It sets how wide the bands are.
                dimBasePoint = dimSectIon.SectStart - sectBox.RightBottomPoint;
            }
            else if (dimIndex is DimSectIndex)
            {
                var dimSectIndex = dimIndex as DimSectIndex;
                spLenth = dimSectIndex.IndexPoint.DistanceTo(dimSectIndex.TurnPoint);
                dimBasePoint =  dimSectIndex.IndexPoint - sectBox.RightBottomPoint;
            }
            var space = detailViewDef.SpliceSpacing;

            // Half-width of every band: the larger of the distances from dimBasePoint to the box's
            // right-bottom and left-bottom corners. Each band spans from -lenWidth to lenWidth in
            // X.
            var lenWidth = dimBasePoint.DistanceTo(sectBox.RightBottomPoint);
            if (lenWidth < dimBasePoint.DistanceTo(sectBox.LeftBottomPoint))
            {
                lenWidth = dimBasePoint.DistanceTo(sectBox.LeftBottomPoint);
            }
            var bigBox = new Box2(null, null).SetFromPoints(new Vector2[] { sectBox.LeftBottomPoint, sectBox.RightUpPoint });
            var boxInfos = new List<(Box2 box, double fromelevation, double height)>();
            // Without related floors the method returns and the view keeps the uncut section
            // output.
            if (detailViewDef != null && detailViewDef.RelatedFloors != null)
            {
                List<long> floorIds = detailViewDef.RelatedFloors.Select((x) => x.floorId).ToList();
                List<double> bbh = detailViewDef.RelatedFloors.Select((x) => x.blocalHeight).ToList();
                List<double> fbh = detailViewDef.RelatedFloors.Select((x) => x.flocalHeight).ToList();
                Vector2 st, ed;
                st = new Vector2();
                for (int i = 0; i < floorIds.Count; i++)
                {
                    var floorId = floorIds[i];
                    // The level is looked up in the building whose ViewDefineIds contains this
                    // view. Floors whose level is not found add no band.
                    var lvl = buildDoc.Buildings.FirstOrDefault((x) => x.ViewDefineIds.Contains(lcViewDef.Id)).Levels.FirstOrDefault((x) => x.Id == floorId);
                    if (lvl != null)
                    {
                        // The band's vertical range runs from elevation plus flocalHeight to
                        // elevation plus level height plus blocalHeight. For example, elevation
                        // 3000, height 3000, f -200 and b 500 give y 2800..6500.
                        var localEl = lvl.Elevation * axisY;
                        ed = localEl.Clone().AddScaledVector(axisX, spLenth).AddScaledVector(axisY, lvl.Height);
                        var curBox = new Box2(null, null).SetFromPoints(new Vector2[] {new Vector2(-lenWidth,localEl.Y + fbh[i]) ,
                        new Vector2(lenWidth,ed.Y + bbh[i])});
                        boxInfos.Add((curBox, lvl.Elevation, lvl.Height));
                    }

                }
            }
            else
            {
                return;
            }
            var topSpaceLstInfo = new List<(Box2 box, Vector2 mvVec)>();
            var downSpaceLstInfo = new List<(Box2 box, Vector2 mvVec)>();

            // Floors at or above zero stack upward in list order, and floors below zero stack
            // downward, processed from the last entry back.
            var tepBoxInfos = boxInfos.Where((x) => x.fromelevation >= 0).ToList();
            var downBoxInfos = boxInfos.Where((x) => x.fromelevation < 0).ToList();
            double trackLen = 0;
            for (int i = 0; i < tepBoxInfos.Count; i++)
            {
                var curBox = tepBoxInfos[i].box;
                var lvl = tepBoxInfos[i];
                var curHeight = tepBoxInfos[i].height;
                // An upper band advances the stack by the larger of the level height and the
                // band's own height, so a band taller than its floor is not overlapped.
                if (tepBoxInfos[i].height < curBox.Height)
                {
                    curHeight = curBox.Height;
                }
                // Each upper band's bottom lands at the summed heights before it plus one gap per
                // earlier band. With gap 1000 and band 1 spanning -200..3500 (height 3700), band 1
                // shifts by +200 to start at 0. Band 2 spans 2800..6500, so curSpace = 3700 + 1000
                // = 4700 and its shift is +1900, moving its bottom to 4700.
                var curSpace = trackLen + space * topSpaceLstInfo.Count;
                trackLen += curHeight;
                var p2 = new Vector2(0, curBox.RightBottom.Y - curSpace);
                topSpaceLstInfo.Add((curBox, p2));
            }
            trackLen = 0;
            for (int i = downBoxInfos.Count - 1; i >= 0; i--)
            {
                var curBox = downBoxInfos[i].box;
                var lvl = downBoxInfos[i];
                var curHeight = downBoxInfos[i].height;
                // Each lower band's top lands at minus the summed heights above it minus one gap
                // more than the bands already placed. With gap 1000, the first lower band's top
                // moves to -1000, and the next one's to -(H1 + 2000). Unlike the upper loop, only
                // the level height is summed here.
                var curSpace = -trackLen - space * (downSpaceLstInfo.Count + 1);
                trackLen += curHeight;
                var p2 = new Vector2(0, curBox.RightTop.Y - curSpace);
                downSpaceLstInfo.Add((curBox, p2));
            }

            var allInfos = new List<(Box2 box, Vector2 mvVec)>();
            allInfos.AddRange(topSpaceLstInfo);
            allInfos.AddRange(downSpaceLstInfo);


            //对于每一个区域
            if (allInfos.Count != 0)
            {

                List<LcElement> newRes = new List<LcElement>();
                for (int i = 0; i < allInfos.Count; i++)
                {
                    //需要获取区域框对应的每个图元信息
                    var box = allInfos[i].box;
                    // mvVec stores the band's original anchor, so negating it gives the shift that
                    // moves the anchor to its stacked position.
                    var mvVector = allInfos[i].mvVec.Negate();
                    var newBox = Rect2d.TPRectang(box.LeftBottom, box.RightTop);
                    var pl = new Polyline2d() { Curve2ds = newBox };
                    // An element fully inside a band is copied whole. An element crossing the band
                    // is clipped. An element inside two overlapping bands is copied once for each.
                    var containEle = lcElements.Where((x) => { return box.ContainsBox(x.BoundingBox); }).ToList();
                    var nonContainEle = lcElements.Where((x) => { return !containEle.Contains(x) && box.IntersectsBox(x.BoundingBox); }).ToList();
                    foreach (var item in containEle)
                    {
                        var cplEle = item.Clone();
                        cplEle.Translate(mvVector);
                        newRes.Add(cplEle);
                    }
                    for (int af = 0; af < nonContainEle.Count(); af++)
                    {
                        var ne = nonContainEle[af];
                        if (ne is LcLine forLine)
                        {
                            // Clip results are flattened into segments. Every Line2d piece becomes
                            // a clone of the original line with new endpoints, so layer and style
                            // are kept.
                            var retCurs = GetUnfoldCurves((forLine.Clone() as LcLine).Line.ApplyClipregion(new ClipRegion(pl)).ToList());
                            foreach (var item in retCurs)
                            {
                                if (item is Line2d regionLine)
                                {
                                    var curLine = forLine.Clone() as LcLine;
                                    curLine.Start = regionLine.Start;
                                    curLine.End = regionLine.End;
                                    curLine.Translate(mvVector);
                                    newRes.Add(curLine);
                                }
                            }
                        }
                        else if (ne is LcPolyLine polyLine1)
                        {
                            // The clipped pieces are regrouped into polylines, each a clone of the
                            // source polyline with new curves.
                            var pls = Curve2d.GetNewPLs(GetUnfoldCurves((polyLine1.Clone() as LcPolyLine).Curve.ApplyClipregion(new ClipRegion(pl)).ToList()));
                            foreach (var item2 in pls)
                            {
                                var cpPl = polyLine1.Clone() as LcPolyLine;
                                cpPl.Curve2ds = item2.ToLcListCurve();
                                cpPl.Translate(mvVector);
                                newRes.Add(cpPl);
                            }

                        }
                        else if (ne is LcHatch lcHatch)
                        {
                            //裁剪
                            var curves = new List<Curve2d>();
                            // All boundary loops of the hatch are clipped together as one curve
                            // set. The pieces are then sutured and closed, and every closed region
                            // found becomes a new hatch with that region as its only loop. A clip
                            // leaving one curve or none drops the hatch from this band.
                            for (int u = 0; u < lcHatch.BoundaryLoops.numLoops(); u++)
                            {
                                lcHatch.BoundaryLoops.getLoopAt(u, out var ay);
                                foreach (var item in ay)
                                {
                                    curves.Add(item.Clone());
                                }
                            }
                            var calCurves = new Polyline2d() { Curve2ds = curves };
                            var cutCrvs = calCurves.ApplyClipregion(new ClipRegion(pl)).ToList();
                            cutCrvs = GetUnfoldCurves(cutCrvs);
                            if(cutCrvs.Count > 1)
                            {
                                cutCrvs = Curve2d.SuturePLByCurves(cutCrvs);
                                Polyline2d.MakeClose(cutCrvs);
                                    var profiles = Curve2d.CalCuClosedIntervals(cutCrvs.ToList(), 0.8);
                                    foreach (var item in profiles)
                                    {
                                        var newHatch = GetNewHatch(lcViewDef,item.Outloop, lcHatch);
                                        newHatch.Translate(mvVector);
                                        newRes.Add(newHatch);
                                    }
                            }
                        }
                        else if (ne is LcViewElement lcViewEle1)
                        {
                            // Works on a clone. Regions fully inside the band are moved, regions
                            // crossing it are trimmed to the band and then moved, and regions
                            // outside it are discarded. The clone is kept even if no regions
                            // remain.
                            var cpLcViewEle = lcViewEle1.Clone() as LcViewElement;
                            var totalRe = new List<Profile2d>();
                            var containRegion = cpLcViewEle.Regions.Where((x) =>
                            {
                                return box.ContainsBox(x.GetBoundingBox());
                            }).ToList();
                            foreach (var item in containRegion)
                            {
                                item.Translate(mvVector);
                                totalRe.Add(item);
                            }
                            var noneContain = cpLcViewEle.Regions.Where((x) =>
                            {
                                return !containRegion.Contains(x) && x.GetBoundingBox().IntersectsBox(box);
                            }).ToList();
                            for (int dd = 0; dd < noneContain.Count; dd++)
                            {
                                var norInP = noneContain[dd];
                                norInP.GetNewLineByInterBox(box.Clone());
                                norInP.Translate(mvVector);
                                totalRe.Add(norInP);
                            }
                            cpLcViewEle.Regions = totalRe;
                            newRes.Add(cpLcViewEle);
                        }
                    }

                }
                // The view is replaced only when at least one band exists. Otherwise it keeps the
                // uncut section output.
                lcViewDef.Clear();
                lcViewDef.InsertElements(newRes);
            }
        }

        /// <summary>
        /// Expands each polyline one level into its own curves and passes other curves through
        /// unchanged.
        /// </summary>
        static List<Curve2d> GetUnfoldCurves(List<Curve2d> curves)
        {
            List<Curve2d> newCurves = new List<Curve2d>();
            foreach (var curve in curves)
            {
                if (curve is Polyline2d polyline)
                {
                    newCurves.AddRange(polyline.Curve2ds);
                }
                else
                {
                    newCurves.Add(curve);
                }
            }
            return newCurves;
        }
        /// <summary>
        /// Returns a clone of the source hatch with its pattern scaled to the view and a single
        /// outer loop (type 0) made from the given curves.
        /// </summary>
        public static LcHatch GetNewHatch(LcViewDef lcViewDef,List<Curve2d> curve2ds, LcHatch lcHatch)
        {
            var newHatch = lcHatch.Clone() as LcHatch;
            newHatch.Pattern.Scale = lcViewDef.ViewScale;
            var newBLpps = new BoundaryLoops();
            newBLpps.appendLoop(curve2ds, 0);
            newHatch.BoundaryLoops = newBLpps;
            return newHatch;
        }

        /// <summary>
        /// Registers MergeDiffElesPolys as the post-process, runs the projection and stores the
        /// view hash. When projection succeeds, the view is filled; from a background thread this
        /// is marshalled through the main window's Invoke, otherwise it runs directly. Any
        /// exception is rethrown wrapped under "投影失败". The result view is returned even when the
        /// projection reported an error.
        /// </summary>
        public static View GenerateViewAndFillViewBlock(RootProjectionApplication rootPrjApp, LcViewDef viewDef)
        {
            try
            {
                var s = DateTime.Now;
                // 设置投影完成后的后处理方法，在这里实现了视图的合并
                rootPrjApp.UsePostProcess("创建视图", MergeDiffElesPolys);
                rootPrjApp.Run();
                viewDef.HashCode = ComputeViewDefHashcode(viewDef, rootPrjApp);
                var e = DateTime.Now;
                var t = e - s;
                s = e;
                if (!rootPrjApp.IsError)
                {
                    if (Thread.CurrentThread.IsBackground)
                    {
                        AppRuntime.UISystem.MainWindow?.Invoke(() =>
                        {
                            FillViewBlock(rootPrjApp, viewDef);
                        });
                    }
                    else
                    {
                        FillViewBlock(rootPrjApp, viewDef);
                    }
                    var r = DateTime.Now - s;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("投影失败", ex);
            }
            return rootPrjApp.ProjectionResult.ResultView;
        }

        /// <summary>
        /// Plane detail, plane project detail and global top views always hash to -1, so a stored
        /// -1 always matches and the check never flags them. For other views, contexts are
        /// collected depth-first from the root. Each contributes a combined hash of its section and
        /// in-box visible meshes, and the resulting int array's bytes become a string whose hash is
        /// combined with the view parameter hash. A change in context order therefore changes the
        /// hash.
        /// </summary>
        public static int ComputeViewDefHashcode(LcViewDef viewDef, RootProjectionApplication rootPrjApp)
        {
            if (viewDef is LcPlaneDetailViewDef planeDetail)
            {
                var plHs = planeDetail.Frame.Frame.GetPoints();
                return -1;
            }
            else if(viewDef is LcPlaneProjectDetailViewDef || viewDef is LcGlobalTopViewDef)
            {
                return -1;
            }

            var prjCtxs = new List<ProjectionContext>();
            // 递归遍历 投影结构 给出所有上下文
            void Collect(ProjectionApplication prjApp)
            {
                prjCtxs.AddRange(prjApp.ProjectionCtxs);
                if (prjApp.SubPrjApps?.Count > 0)
                    foreach (var sub in prjApp.SubPrjApps)
                    {
                        Collect(sub);
                    }
            }
            Collect(rootPrjApp);
            int ctxCode = FrameworkCompatibility.GetAsciiString(MemoryMarshal.AsBytes(prjCtxs.Select(ctx =>
            {
                var hsh1 = ProjectionUtils.GetMeshesHashCode(ctx.FilterContext.SecMeshes);
                var hsh2 = ProjectionUtils.GetMeshesHashCode(ctx.FilterContext.InboxVisibleMeshes);
                return HashCode.Combine(hsh1, hsh2);
            }).ToArray().AsSpan())).GetHashCode();
            var paramHc = viewDef.GetViewParamHashCode();
            return HashCode.Combine(paramHc, ctxCode);
        }

        /// <summary>
        /// Post-process that merges projected polygons into the result view. Polygons are gathered
        /// by collectors around the center of the meshes that have union polygons. They are split
        /// into unmerged polygons and per-config group dictionaries, each group is unioned in
        /// parallel, and the merged, unmerged and axis polygons are projected onto the 底部投影 plane
        /// and filtered by visibility.
        /// </summary>
        public static void MergeDiffElesPolys(ProjectionResult result)
        {
            var prjPlane = result.ProjectionContexts.FirstOrDefault((c) => c.Name == "底部投影").PrjPlane;
            var viewCtx = result.ViewCtx;
            var nMMetrix = new Box3();
            foreach (var context in result.ProjectionContexts)
            {
                var eleNPolyss = context.UnionContext.UseEleUnionPolysDict;
                foreach (var item in eleNPolyss)
                {
                    var mesh = item.Key;
                    if (item.Value.Count > 0)
                    {
                        nMMetrix.Union(mesh.geometry.boundingBox);
                    }
                }
            }
            var center = nMMetrix.GetCenter();

            // 组织 ProjectionResult 结果为 PrjResultCollector 集合 并可根据需要合并 或者分开
            var allResultCollectors = PrjResultCollector.GenerateCollectors(result, center, result.ViewCtx.ViewCreatorBLSet);
            allResultCollectors.ParallelInvoke((i, c) =>
            {
                c.CollcectProjectionRseult();
            });

            var noMergPolys = allResultCollectors.SelectMany((c) => c.NoMergePolys).ToList();
            var groupPolysForMerge = GetGroupPolysForMerge(allResultCollectors);
            // 展开轴网数据
            var gridAxisPolys = result.ViewCtx.GetLevelGrid?.Invoke(prjPlane, viewCtx.ViewType);
            var axisResolvre = viewCtx.ViewCreatorBLSet;

            // Grid axis polygons are resolved against the groups of the first merge configuration.
            // Without level grid data an empty list is used.
            var axisPolys = gridAxisPolys == null ? new List<Polygon>() : axisResolvre.GetViewAxisData(gridAxisPolys, groupPolysForMerge.FirstOrDefault().Value);
            var mergeResultList = groupPolysForMerge.ToDictionary((kv) => kv.Key, (kv) => new List<Polygon>());
            groupPolysForMerge.ParallelInvoke((mi, mergeItem) =>
            {
                var mConfig = mergeItem.Key;
                var grpDict = mergeItem.Value;
                // One result list per group is allocated before the parallel loop, so each worker
                // writes only its own index i.
                var groupResultList = grpDict.ToList().Select((item) => new List<Polygon>()).ToList();

                grpDict.ToList().ParallelInvoke((i, kv) =>
                {
                    // 当前组公共构件的所有投影平面
                    var allPolys = kv.Value;
                    var allGroup = kv.Key;
                    //依图元不依方量作的合并 比如 拱板的合并
                    var sepcl = allGroup.split(";").Any((k) => k.StartsWith("isArcFace"));
                    // Each group worker obtains its own clipper, so parallel merges do not share
                    // clipper subjects.
                    var clipper = ClipperWrapperBase.GetClipperWrapperInt();
                    if (sepcl)
                    {
                        var sepArr = new List<List<string>>();
                        var sepArrToUnin = new List<List<Polygon>>();
                        for (int spli = 0; spli < allPolys.Count; spli++)
                        {
                            var sgroup = allPolys[spli];
                            var fromPlaneStrGroup = sgroup.GetFromPlaneKeys();
                            // A polygon joins the first partition whose first polygon's plane keys
                            // IsSameArc accepts. Otherwise it starts a new partition, so polygons
                            // from different arc faces are never unioned together.
                            var idx = sepArr.FindIndex((sgroup) => IsSameArc(sgroup, fromPlaneStrGroup));
                            if (idx >= 0)
                            {
                                sepArrToUnin[idx].Add(sgroup);
                            }
                            else
                            {
                                sepArr.Add(fromPlaneStrGroup);
                                sepArrToUnin.Add(new List<Polygon> { sgroup });
                            }
                        }
                        for (int spi = 0; spi < sepArrToUnin.Count; spi++)
                        {
                            sepArrToUnin[spi].GroupPolysByBox().ForEach((ps) =>
                            {
                                var mergeResult = MergePolys(prjPlane, viewCtx, ps, clipper);
                                groupResultList[i].AddRange(mergeResult);

                            });
                        }

                    }
                    else
                    {
                        allPolys.GroupPolysByBox().ForEach((ps) =>
                        {
                            var mergeResult = MergePolys(prjPlane, viewCtx, ps, clipper);
                            groupResultList[i].AddRange(mergeResult);
                        });
                    }
                });

                mergeResultList[mConfig].AddRange(groupResultList.SelectMany((g) => g));

            });
            //合并 结束

            var orders = groupPolysForMerge.Keys.ToList();

            // The view range covers the Range2 of every projection context.
            var fullBox = new Box2();
            result.ProjectionContexts.ForEach((c) =>
            {
                fullBox.ExpandByPoint(c.Range2.Max);
                fullBox.ExpandByPoint(c.Range2.Min);
            });
            View resolveView = new View();
            resolveView.Building = viewCtx.Building;
            result.ResultView = resolveView;
            resolveView.RangeBox2 = fullBox;
            resolveView.GroupPolysForMerge = groupPolysForMerge;
            resolveView.Result = new List<MergeConfigResultPolys>();
            foreach(var c in allResultCollectors)
            {
                resolveView.BeforUnionPolys.AddRange(c.BeforeMergePolys);
            }
            var newNoMergePolys = new List<Polygon>();
            for (int i = 0; i < noMergPolys.Count; i++)
            {
                var poly = noMergPolys[i];
                // Polygons without 3D points are not projected, but still pass through the
                // visibility filter.
                if (poly.Points != null)
                {
                    poly.ProjectToPlane(prjPlane);
                }
                FillPolygonHoles(prjPlane, poly);
                //创建时过滤 构件可见意味着构件 有可见的 投影区
                if (!viewCtx.ViewCreatorBLSet.IsPolyHide(poly))
                {
                    newNoMergePolys.Add(poly);
                }
            }
            // Axis polygons are appended after the visibility filter, so IsPolyHide never removes
            // them.
            noMergPolys.AddRange(axisPolys);
            newNoMergePolys.AddRange(axisPolys);
            foreach (var item in mergeResultList)
            {
                var config = item.Key;
                var polys = item.Value;
                var newEles = new List<Polygon>();
                for (int i = 0; i < polys.Count; i++)
                {
                    var poly = polys[i];
                    if (poly.Points != null)
                        poly.ProjectToPlane(prjPlane);

                    if (!viewCtx.ViewCreatorBLSet.IsPolyHide(poly))
                        newEles.Add(poly);
                    FillPolygonHoles(prjPlane, poly);
                }
                
                // Only the first configuration's entry carries the unmerged and axis polygons,
                // de-duplicated, so they appear once in the view.
                if (resolveView.Result.Count == 0)
                    newEles.AddRange(newNoMergePolys.Distinct());
                resolveView.Result.Add(new MergeConfigResultPolys
                {
                    MergeConfig = config,
                    MergedPolys = polys,
                    UnMergePolys = resolveView.Result.Count == 0 ? noMergPolys.Distinct().ToList() : new List<Polygon>(),
                    ShowPolys = newEles
                });
            }

        }

        /// <summary>
        /// Merges the collectors' per-config group dictionaries into one, keyed by config and then
        /// by group key. Polygon lists sharing the same keys are concatenated in collector order.
        /// </summary>
        static Dictionary<MergeConfig, Dictionary<string, List<Polygon>>> GetGroupPolysForMerge(List<PrjResultCollector> allResultCollectors)
        {
            var result = new Dictionary<MergeConfig, Dictionary<string, List<Polygon>>>();
            for (var index = 0; index < allResultCollectors.Count; index++)
            {
                foreach (var item1 in allResultCollectors[index].MergeConfigGroupPolys)
                {
                        var mConfig = item1.Key;
                        if (!result.ContainsKey(mConfig))
                        {
                            result.Add(mConfig, new Dictionary<string, List<Polygon>>());
                        }

                        var groupDic = result[mConfig];

                        foreach (var item2 in item1.Value)
                        {
                            var plsKey = item2.Key;
                            if (!groupDic.ContainsKey(plsKey))
                            {
                                groupDic.Add(plsKey, new List<Polygon>());
                            }

                            groupDic[plsKey].AddRange(item2.Value);
                        }
                }
            }

            return result;
        }

      static  void FillPolygonHoles(WorkPlane prjPlane, Polygon polygon)
        {
        }

/// <summary>
/// True when more than half of the first list's entries occur in the second. With 3 entries and 2
/// matches, 2·2 − 3 = 1 gives true; with 1 match, 1·2 − 3 = −1 gives false. An empty first list
/// gives false, and duplicates in it count each time they match.
/// </summary>
public static bool IsSameArc(List<string> plStrArr1, List<string> plStrArr2)
        {
            int matchCount = 0;
            for (int i = 0; i < plStrArr1.Count; i++)
            {
                var plstr1 = plStrArr1[i];
                var idx = plStrArr2.FindIndex((s) => s == plstr1);
                if (idx >= 0)
                {
                    matchCount++;
                }
            }
            var matchPct = matchCount * 2 - plStrArr1.Count;
            return matchPct > 0;
        }

        /// <summary>
        /// Unions the polygons' shapes with the clipper, using each polygon's own shape or one
        /// built from its projected points. Results with fewer than 3 points or no area are
        /// dropped. Every result takes its geometry, ext, type and source from one representative
        /// polygon and is projected back to world space. MergeStart and MergeEnd bracket the work
        /// for the view's rule set.
        /// </summary>
        public static List<Polygon> MergePolys(WorkPlane prjPlane, ViewBuildContext viewCtx, List<Polygon> polys, ClipperWrapperBase clipper)
        {
            viewCtx.ViewCreatorBLSet.MergeStart(polys);
            var shapes = new List<ShapeObject>();
            polys.ForEach((p) =>
            {
                if (p.shape != null)
                {
                    shapes.Add(p.shape);
                }
                else
                {
                    var s = new ShapeObject(p.PrjPoints);
                    shapes.Add(s);
                }
            });
            ListEx<ShapeObject> shapeResults = null;
            // Several shapes are unioned, cleaned of coincident points and unioned again. A single
            // shape skips the first union but still goes through the cleanup and the second union.
            if (shapes.Count > 1)
            {
                clipper.Set(shapes.ToListEx());
                clipper.Union();
                shapeResults =
                    clipper.GetShapes(0.1).Select((cs) => cs.ToShapeObj()).ToListEx();
                shapeResults.MergeSamePoint();
                // The first pass's subjects are cleared before the cleaned shapes are set, so the
                // second union sees only the cleaned shapes.
                clipper.Subjects.Clear();
                clipper.Set(shapeResults);
                clipper.Union();
                shapeResults = clipper.GetShapes(1).Select((cs) => cs.ToShapeObj()).ToListEx();
            }
            else
            {
                shapeResults = shapes.ToListEx();
                shapeResults.MergeSamePoint();
                clipper.Subjects.Clear();
                clipper.Set(shapeResults);
                clipper.Union();
                shapeResults = clipper.GetShapes(1).Select((cs) => cs.ToShapeObj()).ToListEx();
            }

            List<Polygon> resPolys = new List<Polygon>();
            // The representative is chosen in priority order: the first polygon with major code S,
            // then categories 墙, 楼板, 线脚轮廓 and 线脚路径, and finally the first polygon.
            var topFormPoly = polys.Find((p) => p.GetMajorCode() == "S") ??
                polys.Where((t) => t.GetCategory() == "墙").FirstOrDefault() ??
                polys.Where((t) => t.GetCategory() == "楼板").FirstOrDefault() ??
                polys.Where((t) => t.GetCategory() == "线脚轮廓").FirstOrDefault() ??
                polys.Where((t) => t.GetCategory() == "线脚路径").FirstOrDefault() ??
                polys.FirstOrDefault();
            for (int i = 0; i < shapeResults.Count; i++)
            {
                var shape = shapeResults[i];
                var points = shape.Points;
                if (points.Length < 3 || !points.ToVector2().IsHaveArea())
                    continue;
                var resPoly = new Polygon(points: points)
                {
                    shape = shape
                };
                resPoly.projectToWorld(prjPlane);
                resPoly.geo = topFormPoly.geo;
                resPoly.Ext = topFormPoly.Ext.clone();
                resPoly.Type = topFormPoly.Type;
                resPoly.From = topFormPoly.GetTopFrom();
                resPolys.Add(resPoly);
            }
            viewCtx.ViewCreatorBLSet.MergeEnd(polys, resPolys);
            return resPolys;
        }


        /// <summary>
        /// The view's contents are replaced by the generated elements and NeedUpdate is cleared.
        /// </summary>
        public static void FillViewBlock(RootProjectionApplication rootPrjApp, LcViewDef viewDef)
        {
            var resultEles = GetViewResultEles(rootPrjApp, viewDef);
            viewDef.Clear();
            viewDef.InsertElements(resultEles);
            viewDef.NeedUpdate = false;
        }
        /// <summary>
        /// Elements are emitted in a fixed order: level lines for views whose type name contains 立面
        /// or 剖面, then custom replacement elements from every context, then polylines and hatches
        /// of every shown polygon with at least 3 projected points, and last one hidden view
        /// element per model element.
        /// </summary>
        public static ListEx<LcElement> GetViewResultEles(RootProjectionApplication rootPrjApp, LcViewDef viewDef)
        {

            var resultEles = new ListEx<LcElement>();
            var rltView = rootPrjApp.ProjectionResult.ResultView;
            List<MergeConfigResultPolys> mrs = rltView.Result;


            //1.先做 与构件无关 只与地坪有关的 处理

            if (viewDef.ViewTypeName.Contains("立面") || viewDef.ViewTypeName.Contains("剖面"))
            {
                var lvlElems = CreateLevelLines(viewDef, rltView.RangeBox2, rltView.Building.Levels);
                resultEles.AddRange(lvlElems);
            }

            {
                foreach (var prjCtx in rootPrjApp.ProjectionResult.ProjectionContexts)
                {
                    foreach (var item in prjCtx.ReplaceCustViewExpress)
                    {
                        foreach (var eleRef in item.Value)
                        {
                            if (eleRef != null)
                            {
                               // Each replacement element is made visible and moved into this
                               // document. Its layer is resolved by name here, copied from the
                               // element's own document when this one lacks it.
                               var resLcLay = GetOrCopyLayer(viewDef.Document, eleRef.Document, eleRef.Layer);
                                eleRef.Visible = true;
                                eleRef.Initilize(viewDef.Document);
                                eleRef.Layer = resLcLay.Name;
                                resultEles.Add(eleRef);
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < mrs.Count; i++)
            {
                var mr = mrs[i];
                var allpolys = mr.ShowPolys.ToList();

                for (int pi = 0; pi < allpolys.Count; pi++)
                {
                    var poly = allpolys[pi];
                    if (poly.PrjPoints.Length >= 3)
                    {
                        var lcEles = PolygonToLcEle(poly, viewDef);
                        resultEles.AddRange(lcEles);
                    }
                }
            }

            // Pre-union polygons are grouped by GetExtAlbElement, and each group's key is passed
            // on as the node of one view element.
            var polyGroups = rltView.BeforUnionPolys.GroupBy((p) => p.GetExtAlbElement());

            foreach (var grp in polyGroups)
            {
                var imodNode = grp.Key;
                var resPolys = grp.AsEnumerable();
                var viewEle = NodeRegionToViewElement<LcViewElement>(viewDef.Document, imodNode, resPolys);
                resultEles.Add(viewEle);
            }

            return resultEles;
        }
        /// <summary>
        /// An empty name gives the active layer. A layer already in the target document is returned
        /// as it is. Otherwise a clone from the source document is initialised and added. A name
        /// found in neither document falls back to the active layer.
        /// </summary>
        static LcLayer GetOrCopyLayer(LcDocument targetDoc, LcDocument sourceDoc, string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return targetDoc.ActiveLayer;
            }
           var resLy =  targetDoc.Layers.GetByName(layerName);
            if (resLy != null)
            {
                return resLy;
            }
           var cpLy =  (sourceDoc?.Layers.GetByName(layerName)?.Clone()) as LcLayer;
            if(cpLy != null)
            {
                cpLy.Initilize(targetDoc);
                targetDoc.Layers.Add(cpLy);
                return cpLy;
            }
            return targetDoc.ActiveLayer;
        }
        /// <summary>
        /// 模型节点单个构件 按 Mtl 区域合并后生成 ViewElement
        /// </summary>
        /// <typeparam name="TViewEle"></typeparam>
        /// <param name="document"></param>
        /// <param name="node"></param>
        /// <param name="polys"></param>
        /// <returns></returns>
        public static TViewEle NodeRegionToViewElement<TViewEle>(LcDocument document, ModelNode node, IEnumerable<Polygon> polys)
            where TViewEle : LcViewElement, new()
        {
            // Returns null for an empty sequence. Only closed polygons become regions, and the
            // element is created hidden, with the node's building index path recorded as ElePath.
            if (!polys.Any())
                return null;
            TViewEle viewEle = new TViewEle();
            foreach (var poly in polys)
            {
                if (poly.IsClosed())
                {
                    var profile = PolygonToProfile(poly);
                    viewEle.Regions.Add(profile);
                }
            }
            node.GetBuilding(out var indexPath);
            viewEle.ElePath = indexPath;
            viewEle.Visible = false;
            viewEle.Initilize(document);
            return viewEle;
        }
        /// <summary>
        /// The outer loop comes from the projected points, and the inner loops from the shape's
        /// holes when a shape exists.
        /// </summary>
        public static Profile2d PolygonToProfile(Polygon poly)
        {
            var profile = new Profile2d();
            profile.Outloop = PointsToCurves(poly.PrjPoints.ToVector2());
            var shapes = poly.shape?.Holes;
            if (shapes != null)
            {
                profile.Innerloops = shapes.Select((h) => PointsToCurves(h.ToVector2())).ToList();
            }
            return profile;
        }
        /// <summary>
        /// Joins consecutive points with lines and adds a closing line unless the last point equals
        /// the first. Four open square corners give 3 + 1 = 4 lines; five points repeating the
        /// first give 4 lines.
        /// </summary>
        public static List<Curve2d> PointsToCurves(ListEx<Vector2> points)
        {
            List<Curve2d> curves = new List<Curve2d>();
            for (int i = 1; i < points.Length; i++)
            {
                Line2d cvItem = new Line2d()
                {
                    Start = points[i - 1].Clone(),
                    End = points[i].Clone()
                };
                curves.Add(cvItem);
            }
            if (!GeoUtil.Vec2EQ(points[0], points.Last()))
            {
                Line2d cvItem = new Line2d()
                {
                    Start = points[points.Length - 1].Clone(),
                    End = points[0].Clone()
                };
                curves.Add(cvItem);
            }
            return curves;
        }
        /// <summary>
        /// The projection type defaults to Plane, becomes CrossSection for section polygons and
        /// becomes Hatch for curve polygons. Curve wins because it is tested last. Layers and line
        /// types are looked up once and shared by the outline and every hole polyline through the
        /// local CreatePolyLine.
        /// </summary>
        public static ListEx<LcElement> PolygonToLcEle(Polygon polygon, LcViewDef viewDef)
        {
            string majorCode = polygon.GetMajorCode();
            string useType = polygon.GetUseType();
            var viewType = viewDef.ViewTypeName.GetEnumByDescription<ViewType>();
            var category = polygon.GetCategory();
            var materialId = polygon.GetMaterial2dId();
            var prjType = ProjectionType.Plane;


            if (polygon.IsSectionPoly())
            {
                prjType = ProjectionType.CrossSection;
            }
            if(polygon.Type == PolygonType.Curve)
            {
                prjType = ProjectionType.Hatch;
            }

            var lookLineLayes = MaterialInfo2dManager.GetLineLayers(majorCode, viewType, category, materialId, prjType, useType);
            var lineTypes = MaterialInfo2dManager.GetLineTypes(majorCode, viewType, category, materialId, prjType, useType);

            ListEx<LcElement> results = new ListEx<LcElement>();



            // 生成并添加多段线元素到结果列表
            var polylineElem = CreatePolyLine(polygon.PrjPoints, polygon.IsClosed()) as LcPolyLine;

            results.Add(polylineElem);
            // Only closed polygons get hole polylines and hatches. Holes with fewer than 3 points
            // are skipped.
            if (polygon.IsClosed())
            {
                ListEx<LcPolyLine> shapeEles = new ListEx<LcPolyLine>();
                if (polygon.shape?.Holes?.Count > 0)
                {
                    var holes = polygon.shape.Holes;
                    for (int i = 0; i < holes.Count; i++)
                    {
                        var hole = holes[i];
                        if (hole.Count < 3)
                            continue;
                        var shapePl = CreatePolyLine(hole, true) as LcPolyLine;
                        results.Add(shapePl);
                        shapeEles.Add(shapePl);
                    }
                }
                if (polygon.IsSectionPoly())
                {
                    //添加填充
                    var style = MaterialInfo2dManager.GetHatchStyle(materialId, viewDef.ViewScale);
                    var hatchPatern = HatchManager.GetHatchPattern(style);

                    var elementId = polygon.GetExtAlbElement();


                    // Section polygons are hatched only when their material's hatch style resolves
                    // to a pattern. The outline is loop type 0 and each hole is type 1.
                    if (!string.IsNullOrEmpty(style) && hatchPatern != null)
                    {
                        var hatch = new LcHatch();
                        hatch.Initilize(viewDef.Document);

                        var layers = MaterialInfo2dManager.GetLineLayers(majorCode, viewType, category, materialId, ProjectionType.ElementInner, useType);


                        var hpd = hatchPatern;
                        hatch.Pattern = new HatchPattern(hpd.PatternName, hpd.PatternLines);
                        hatch.Pattern.Scale = viewDef.ViewScale;
                        // The hatch takes the first ElementInner layer when one exists; otherwise
                        // the material hatch info's layer, if any.
                        if (layers.Count > 0)
                        {
                            hatch.Layer = layers.FirstOrDefault();
                        }
                        else
                        {
                            var hatchInfo = MaterialInfo2dManager.GetHatchInfo(materialId, viewDef.ViewScale);
                            if (hatchInfo != null)
                                hatch.Layer = hatchInfo.Layer;
                        }
                        var bloops = new BoundaryLoops();
                        bloops.appendLoop(polylineElem.PolyLine.Curve2ds, 0);
                        if (shapeEles.Count > 0)
                        {
                            for (int ih = 0; ih < shapeEles.Length; ih++)
                            {
                                bloops.appendLoop(shapeEles[ih].PolyLine.Curve2ds, 1);
                            }
                        }
                        hatch.BoundaryLoops = bloops;
                        results.Add(hatch);
                    }
                }
            }

            return results;

            // Uses the first layer and the first non-empty line type found, then links the points
            // with lines, adding a closing line back to the first point when isClose is set. Three
            // points closed give 3 lines.
            LcElement CreatePolyLine(ListEx<Vector23D> points, bool isClose = false)
            {
                var polyline = new LcPolyLine();
                polyline.Initilize(viewDef.Document);
                if (lookLineLayes.Count > 0)
                {
                    polyline.Layer = lookLineLayes.FirstOrDefault();
                }
                if (lineTypes.Count > 0 && !string.IsNullOrEmpty(lineTypes.FirstOrDefault()))
                {
                    polyline.LineType = lineTypes.FirstOrDefault();
                }

                Vector2 ptS = points[0];
                for (int i = 1; i < points.Count; i++)
                {
                    var ptE = points[i];
                    polyline.Curve2ds.Add(new Line2d(ptS, ptE));
                    ptS = ptE;
                }
                if (isClose)
                    polyline.Curve2ds.Add(new Line2d(ptS, points[0]));
                return polyline;
            }
        }


        /// <summary>
        /// 创建标高线
        /// </summary>
        /// <param name="viewDef"></param>
        /// <param name="viewBox"></param>
        /// <param name="levels"></param>
        /// <returns></returns>
        public static ListEx<LcElement> CreateLevelLines(LcViewDef viewDef, Box2 viewBox, IEnumerable<LcLevel> levels)
        {
            var res = new ListEx<LcElement>();
            var axisBox = viewBox;
            double aR = axisBox.Max.X, aL = axisBox.Min.X;
            int d = 1000;
            double axisLeft = aL - d, axisRight = aR + d;
            Vector2 boxMid = axisBox.Center;
            string axisColor = "Red", greenColor = "Green";

            //同样对称处理
            var leftMirror = viewDef.Description?.Contains("左") ?? true;
            var rightMirror = viewDef.Description?.Contains("右") ?? true;

            foreach (var lvl in levels)
            {
                createLvLine(lvl.Elevation, lvl.Name);
            }
            if (viewDef is LcElevationViewDef elvViewDef)
            {
                createLvLine(elvViewDef.OutdoorFlooring, "室外地坪", true);
            }

            void createLvLine(double elevation, string lvlName, bool outdoor = false )
            {
                //绘制标高线
                const double xi = 300;
                var l1 = new LcLine(axisLeft, elevation, axisRight, elevation)
                {
                    LineType = "DOTE",
                    LineTypeScale = viewDef.ViewScale,
                    Color = axisColor
                };
                res.Push(l1);

                if (rightMirror)
                    createOne(elevation, lvlName, false, outdoor);
                if (leftMirror)
                    createOne(elevation, lvlName, true, outdoor);

                void createOne(double elevation, string lvlName, bool isMirr = false, bool isoutdoor = false)
                {
                    //轴网样式
                    double scale = viewDef.ViewScale / 100d;

                    // Before scaling, the leader runs 1000 from the axis end, the triangle spans
                    // x2..x2+600 with its tip on the elevation, and the top line runs x2..x2+1512.
                    // At scale 2, scaled about (axisRight, elevation), the top line spans
                    // axisRight+800..axisRight+3824 at elevation+600, which matches yti.
                    double x0 = axisRight, x1 = x0, x2 = x1 + 400;
                    double x3 = x2 + 1512;
                    double yt = elevation + xi,yti = elevation + scale * xi;
                    var l2 = new LcLine(x1, elevation, x1 + 1000, elevation)
                    {
                        Color = greenColor
                    };
                    res.Push(l2);

                    var lTop = new LcLine(x2, yt, x3, yt)
                    {
                        Color = greenColor
                    };
                    res.Push(lTop);
                    var noseptr = new LcLine(x2, yt, x2 + xi, elevation)
                    {
                        Color = greenColor
                    };
                    res.Push(noseptr);
                    var nosenp = new LcLine(x2 + xi, elevation, x2 + 2 * xi, yt)
                    {
                        Color = greenColor
                    };
                    res.Push(nosenp);
                    var transform = new Vector2(x0, elevation);
                    l2.Scale(transform, scale);
                    lTop.Scale(transform, scale);
                    noseptr.Scale(transform, scale);
                    nosenp.Scale(transform, scale);
                    // The texts start at the scaled top line's end point, so they follow the
                    // mark's scale.
                    var textX = lTop.End.X;
                    var lvValue = elevation / 1000;
                    // The elevation is shown in thousandths with three decimals: 3000 gives
                    // "3.000", -450 gives "-0.450", and exactly 0 gives "±0.000".
                    var valueStr = lvValue == 0 ? "±0.000" : lvValue.ToString("0.000");
                    var valueText = new LcText() { TextString = valueStr };
                    valueText.Location = new Vector2(textX, yti + 10);
                    valueText.Height = 3.5;
                    valueText.Color = "White";
                    valueText.TextStyleName = "Standard";
                    valueText.AlignmentMode = Core.Enums.Alignment.WestBc;
                    valueText.DimScale = viewDef.ViewScale;
                    res.Push(valueText);
                    var nameText = new LcText() { TextString = lvlName          };
                    // The name sits one scaled text height above the value; at view scale 100 that
                    // is 3.5 × 100 = 350.
                    nameText.Location = new Vector2(textX, yti + 10 + valueText.Height * valueText.DimScale);
                    nameText.Height = 3.5;
                    nameText.Color = "White";
                    nameText.TextStyleName = "Standard";
                    nameText.AlignmentMode = Core.Enums.Alignment.WestBc;
                    nameText.DimScale = viewDef.ViewScale;
                    res.Push(nameText);

                    // The left-side mark is the right-side mark mirrored about the vertical line
                    // through the view box center. The text x is reflected as 2·midX − textX and
                    // the text is right-aligned.
                    if(isMirr)
                    {
                        var center = boxMid;
                        Vector2 mirrYVec = boxMid.Clone();
                        mirrYVec.Y += 10;
                        l2.Mirror(center, mirrYVec);
                        lTop.Mirror(center, mirrYVec);
                        noseptr.Mirror(center, mirrYVec);
                        nosenp.Mirror(center, mirrYVec);
                        valueText.Location = new Vector2(2 * boxMid.X - textX, yti +10);
                        valueText.AlignmentMode = Core.Enums.Alignment.EastBc;
                        nameText.Location = new Vector2(2 * boxMid.X - textX, yti + 10 + valueText.Height * valueText.DimScale);
                        nameText.AlignmentMode = Core.Enums.Alignment.EastBc;
                    }

                    // The outdoor floor mark is flipped about the horizontal line at its
                    // elevation, so the mark points downward and its texts are placed below that
                    // line.
                    if(isoutdoor)
                    {
                        var center = new Vector2(0, elevation);
                        Vector2 mirrYVec = new Vector2(10, elevation);
                        l2.Mirror(center, mirrYVec);
                        lTop.Mirror(center, mirrYVec);
                        noseptr.Mirror(center, mirrYVec);
                        nosenp.Mirror(center, mirrYVec);
                        valueText.Location = new Vector2(valueText.Location.X, 2 * elevation - (yt + 10));
                        valueText.AlignmentMode = Core.Enums.Alignment.EastBc;
                        nameText.Location = new Vector2(nameText.Location.X, 2 * elevation - (yt + 10 + valueText.Height * scale * 100));
                        nameText.AlignmentMode = Core.Enums.Alignment.EastBc;
                    }
                }
            }
            return res;
        }
    }
}
