/*
 * Sets up one projection branch for an elevation view. It fits a box around the prepared meshes
 * and places a work plane 1000 units outside the face chosen by CutFaceIndex. It then limits the
 * range and clips at the underground level, and registers element and mesh filters plus cover and
 * union hooks. ViewCtx.ViewDef must be an LcElevationViewDef, otherwise the cast yields null and
 * reading CutFaceIndex throws.
 */
#nullable disable
using AlbeDor.Core;
using AlbeDor.MathLib;
using System.Linq;

namespace AlbeDor.Runtime {
    public class ElevationViewProjectionAppBuilder : ProjectionAppBuilder {

        public ElevationViewProjectionAppBuilder() {
        }
        public override void ConfigApplication(RootProjectionApplication rootApp) {
            var botomProjection = CreateBranch(rootApp);
            rootApp.ProjectionCtxs.Add(botomProjection);
        }

        private ProjectionContext CreateBranch(ProjectionApplication app) {
            var viewCtx = app.ViewCtx;
            var viewDef = app.ViewCtx.ViewDef as LcElevationViewDef;
            var cutFaceIndex = viewDef.CutFaceIndex;

            // 计算包围盒
            var bbox = new Box3(null, null);
            // The box grows by each mesh's geometry bounding box, taken from the second item of
            // every PrepareMeshes entry.
            foreach (var kv in viewCtx.PrepareMeshes) {
                kv.Item2.ForEach(m => {
                    bbox.Union(m.geometry.boundingBox);
                });
            }

            Vector3 center = null;
            Vector3 up = new Vector3(0, 0, 1);
            Vector3 right = null;
            int bboxJudge = 1000;
            // Indices 1 to 4 select front, back, left or right, putting the center 1000 past that
            // side of the box with right pointing outward. Example: case 1 with bbox.Min.Y = 200
            // gives center (0, -800, 0). Other indices leave center and right null.
            switch (cutFaceIndex) {
                case 1://前
                    center = new Vector3(0, bbox.Min.Y - bboxJudge, 0);
                    right = new Vector3(0, -1, 0);
                    break;
                case 2://后
                    center = new Vector3(0, bbox.Max.Y + bboxJudge, 0);
                    right = new Vector3(0, 1, 0);
                    break;
                case 3://左
                    center = new Vector3(bbox.Min.X - bboxJudge, 0, 0);
                    right = new Vector3(-1, 0, 0);
                    break;
                case 4://右
                    center = new Vector3(bbox.Max.X + bboxJudge, 0, 0);
                    right = new Vector3(1, 0, 0);
                    break;
            }

            // forward is up crossed with right; for case 1, (0,0,1) × (0,-1,0) = (1,0,0).
            var forward = up.Clone().Cross(right);

            var workPlane = new WorkPlane(center, forward, up, right);
            var prjCtx = new ProjectionContext() {
                ViewCtx = viewCtx,
                Name = "底部投影",
                PrjPlane = workPlane
            };

            //设置z值范围
            bbox.Min.Z = viewDef.Underground;
            // Min.Z was set to Underground just before this, so the range starts at the
            // underground level while the X and Y extents stay those of the meshes.
            prjCtx.Range3 = bbox.Clone();

            // 设置裁剪面
            var clip = new Plane(new Vector3(0, 0, 1), -viewDef.Underground);
            // The plane has normal +Z and constant -Underground, so it lies at z = Underground;
            // for example, Underground = -3000 gives constant 3000.
            prjCtx.ClipPlanes.Add(clip);

            ConfigBranchBL(prjCtx, app);

            return prjCtx;
        }

        private void ConfigBranchBL(ProjectionContext prjCtx, ProjectionApplication app) {
            // The element rules are added before the stair mesh rule, each wrapped as an
            // EleMeshFilter.
            prjCtx.FilterContext.EleMeshFilters.Add(new EleMeshFilter(GetElementFilterRuler(prjCtx.ViewCtx).Filter));
            prjCtx.FilterContext.EleMeshFilters.Add(new EleMeshFilter (GetMeshFilterRuler().Filter));

            prjCtx.CoverContext.PreNeedCover.Add(this.PreNeedCover);
            prjCtx.CoverContext.PostNeedCovers.Add(this.PostNeedCover);

            prjCtx.UnionContext.SingleUnionEnd.Add(UnionEnd);
        }

        private ElementFilterRuler GetElementFilterRuler(ViewBuildContext viewCtx) {
            ElementFilterRuler ruler = new ElementFilterRuler();

            // Rejects an element whose major code differs from every entry in ValidMajorCodes. An
            // empty ValidMajorCodes leaves this option without items, so it matches every element.
            ruler.AddFilterOptions(new EleFilterOption().AddOptionItems(viewCtx.ViewDef.ValidMajorCodes.Select(major => new EleFilterOptionItem() { Prop = OptionItmeProp.MajorCode, Mode = OptionItemMode.Isnt , PropVal = major }).ToArray()));

            ruler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.Category, OptionItemMode.Is,"房间"));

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
                        // Clearing the list makes ComplexMeshFilterRuler.Filter return Abort for
                        // any element whose category name contains 楼梯.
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
