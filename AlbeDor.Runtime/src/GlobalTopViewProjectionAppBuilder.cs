/*
 * Sets up one top-down projection branch over the whole building. The range is the bounding box of
 * all prepared meshes, and the work plane sits 1000 units above the building group's highest
 * point. It registers the same element filters, stair mesh filter, cover hooks and union-end hook
 * as the elevation builder. Unlike that builder, it adds no clip planes and keeps the range's Z
 * bounds as the meshes give them.
 */
#nullable disable
using AlbeDor.Core;
using AlbeDor.MathLib;
using System.Linq;

namespace AlbeDor.Runtime {
    public class GlobalTopViewProjectionAppBuilder : ProjectionAppBuilder {
        public GlobalTopViewProjectionAppBuilder() {
        }
        public override void ConfigApplication(RootProjectionApplication rootApp) {
            var botomProjection = CreateBranch(rootApp);
            rootApp.ProjectionCtxs.Add(botomProjection);
        }

        private ProjectionContext CreateBranch(ProjectionApplication app) {
            var viewCtx = app.ViewCtx;
            var viewDef = app.ViewCtx.ViewDef;

            // 计算包围盒
            var bbox = new Box3(null, null);
            foreach (var kv in viewCtx.PrepareMeshes) {
                kv.Item2.ForEach(m => {
                    bbox.Union(m.geometry.boundingBox);
                });
            }
            var bboxJudge = 1000;
            
            // Only Z is derived, and it comes from the building group's world box rather than the
            // mesh box; for example, Max.Z = 30000 gives center (0, 0, 31000).
            var center = new Vector3(0, 0, viewCtx.BuildingGrp.WorldBBox.Max.Z + bboxJudge);
            var up = new Vector3(1, 0, 0);
            var right = new Vector3(0, 1, 0);

            var forward = Vector3.ZAxis;

            var workPlane = new WorkPlane(center, up, right, forward);
            var prjCtx = new ProjectionContext() {
                ViewCtx = viewCtx,
                Name = "底部投影",
                PrjPlane = workPlane
            };
            prjCtx.Range3 = bbox.Clone();

            ConfigBranchBL(prjCtx, app);

            return prjCtx;
        }

        private void ConfigBranchBL(ProjectionContext prjCtx, ProjectionApplication app) {
            // The element rules and then the stair rule are appended to the context's filter list,
            // and each rejection clears the element's meshes.
            prjCtx.FilterContext.EleMeshFilters.Add(new EleMeshFilter(GetElementFilterRuler(prjCtx.ViewCtx).Filter));
            prjCtx.FilterContext.EleMeshFilters.Add(new EleMeshFilter(GetMeshFilterRuler().Filter));
            prjCtx.CoverContext.PreNeedCover.Add(this.PreNeedCover);
            prjCtx.CoverContext.PostNeedCovers.Add(this.PostNeedCover);
            prjCtx.UnionContext.SingleUnionEnd.Add(UnionEnd);
        }

        private ElementFilterRuler GetElementFilterRuler(ViewBuildContext viewCtx) {
            ElementFilterRuler ruler = new ElementFilterRuler();

            // Keeps only elements whose major code equals one of ValidMajorCodes. Example: with
            // codes {A, S}, major M makes both Isnt items true, so the option matches and the
            // element is dropped; major A fails the first item and the element stays.
            ruler.AddFilterOptions(new EleFilterOption().AddOptionItems(viewCtx.ViewDef.ValidMajorCodes.Select(major => new EleFilterOptionItem() { Prop = OptionItmeProp.MajorCode, Mode = OptionItemMode.Isnt, PropVal = major }).ToArray()));

            // Each of these options has one item, so it rejects on its own whenever that item
            // matches.
            ruler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.Category, OptionItemMode.Is, "房间"));

            ruler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.UseType, OptionItemMode.Is, "计算房间"));
            ruler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.UseType, OptionItemMode.Is, "PPTX"));
            ruler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.UseType, OptionItemMode.Is, "XPTX"));
            ruler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.UseType, OptionItemMode.Is, "PTX"));
            return ruler;
        }


        /// <summary>
        /// 过滤器规则对象，目前用于特定规则过滤某些对象的mesh
        /// </summary>
        private ComplexMeshFilterRuler GetMeshFilterRuler() {

            ComplexMeshFilterRuler ruler = new ComplexMeshFilterRuler().AddComplexMeshFilter(
                (ele, meshes) => {
                    //判断截面上的楼梯间，不需要显示
                    if (ele.LcDef().CategoryName.Contains("楼梯")) {
                        // Any category name containing 楼梯 empties the mesh list, which
                        // ComplexMeshFilterRuler.Filter then reports as Abort.
                        meshes.Clear();
                    }
                });

            return ruler;
        }

        public override void UnionEnd(SingleUnionContext context) {
            base.UnionEnd(context);

            ProcessDoorWindow(context);
        }

        public static void ProcessDoorWindow(SingleUnionContext unionContext) {
        }
    }
}
