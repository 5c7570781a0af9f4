/*
 * Builds the projection setup for a plane detail view as a single projection branch. The branch's
 * work plane is placed 1000 units outside the building box on one of four sides, chosen by the
 * view's cut face index, with world Z as its X axis. The branch's range is the building box cut
 * off at the view's Underground height, with a matching clip plane. It is given an element filter,
 * a stair-clearing mesh filter, cover hooks and a union hook.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using Newtonsoft.Json;
using System;
using System.Linq;
using ThreeJs4Net;
using Material = ThreeJs4Net.Material;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 平面详图
    /// </summary>
    public class PlaneDetailViewProjectionAppBuilder : ProjectionAppBuilder
    {
        public PlaneDetailViewProjectionAppBuilder() : base()
        {

        }


        public override void ConfigApplication(RootProjectionApplication rootApp)
        {
            var prjCtx = CreateBranch(rootApp);
            rootApp.ProjectionCtxs.Add(prjCtx);
        }
        ProjectionContext CreateBranch(ProjectionApplication app)
        {
            var viewCtx = app.ViewCtx;
            // The definition is cast with as and then read for CutFaceIndex and Underground, so
            // the view has to carry an LcElevationViewDef.
            var viewDef = app.ViewCtx.ViewDef as LcElevationViewDef;
            var cutFaceIndex = viewDef.CutFaceIndex;

            // Cloned so that setting Min.Z below does not change the building group's own box.
            var box3 = viewCtx.BuildingGrp.LocalBBox.Clone();
            Vector3 viewPos = null;
            Vector3 xAxis=new Vector3(0,0,1);
            Vector3 yAxis =null;
            int offset = 1000;
            // Each case puts the plane origin 1000 units beyond one face of the box, at 0 on the
            // other axes, with yAxis pointing away from the building; only indices 1 to 4 set
            // viewPos and yAxis, and any other value leaves both null.
            switch (cutFaceIndex)
            {
                case 1://剖面
                    {                   
                        viewPos =new Vector3(0, box3.Min.Y-offset, 0);
                        yAxis = new Vector3(0, -1, 0);
                    }
                    break;
                case 2://剖面
                    {                     
                        viewPos = new Vector3(0, box3.Max.Y+ offset, 0);
                        yAxis = new Vector3(0, 1, 0);
                    }
                    break;
                case 3://剖面
                    {
                        viewPos = new Vector3(box3.Min.X- offset, 0, 0);
                        yAxis = new Vector3(-1, 0, 0);
                    }
                    break;
                case 4://剖面
                    {
                        viewPos = new Vector3(box3.Max.X+ offset, 0, 0);
                        yAxis = new Vector3(1, 0, 0);
                    }
                    break;
                default:
                   
                    break;
            }

            // zAxis = xAxis × yAxis: for case 1, (0,0,1) × (0,-1,0) = (1,0,0); for case 3, (0,0,1)
            // × (-1,0,0) = (0,-1,0).
            var zAxis = xAxis.Clone().Cross(yAxis);
            var prjPlane = new WorkPlane(viewPos, zAxis, xAxis, yAxis);
            var sectionPrjCtx = new ProjectionContext();
            sectionPrjCtx.ViewCtx = viewCtx;
            sectionPrjCtx.Name = "底部投影";
            sectionPrjCtx.PrjPlane = prjPlane;
            // The range starts at the Underground height, and box3 is cloned again so the context
            // holds its own copy.
            box3.Min.Z = viewDef.Underground;
            sectionPrjCtx.Range3 = box3.Clone();
            //剪切
            var plane = new Plane(new Vector3(0, 0, 1), -viewDef.Underground);
            sectionPrjCtx.ClipPlanes.Add(plane);

            ConfigBranchBL(sectionPrjCtx, app);
            return sectionPrjCtx;
        }

        /// <summary>
        /// Filters and hooks are appended to lists on the context, so they come after any already
        /// registered there.
        /// </summary>
        void ConfigBranchBL(ProjectionContext prjCtx, ProjectionApplication app)
        {

            prjCtx.FilterContext.EleMeshFilters.Add(new EleMeshFilter(GetElementFilterRuler(prjCtx.ViewCtx).Filter));
            prjCtx.FilterContext.EleMeshFilters.Add(new EleMeshFilter(GetMeshFilterRuler().Filter));
            prjCtx.CoverContext.PreNeedCover.Add(PreNeedCover);
            prjCtx.CoverContext.PostNeedCovers.Add(PostNeedCover);

            prjCtx.UnionContext.SingleUnionEnd.Add(UnionEnd);
        }
        ElementFilterRuler GetElementFilterRuler(ViewBuildContext viewCtx)
        {

            var filterRuler = new ElementFilterRuler()
               ;
            // Each AddFilterOptions call adds a separate option: this one holds an Isnt item for
            // each valid major code, and the five below each match one category or use type value.
            filterRuler.AddFilterOptions(new EleFilterOption()
                .AddOptionItems(viewCtx.ViewDef.ValidMajorCodes
                .Select(major => new EleFilterOptionItem
                {
                    Prop = OptionItmeProp.MajorCode,
                    Mode = OptionItemMode.Isnt,
                    PropVal = major
                }).ToArray()));
            filterRuler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.Category, OptionItemMode.Is, "房间"));
            filterRuler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.UseType, OptionItemMode.Is, "计算房间"));
            filterRuler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.UseType, OptionItemMode.Is, "PPTX"));
            filterRuler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.UseType, OptionItemMode.Is, "XPTX"));
            filterRuler.AddFilterOptions(new EleFilterOption().AddOptionItem(OptionItmeProp.UseType, OptionItemMode.Is, "PTX"));
            return filterRuler;
        }
        ComplexMeshFilterRuler GetMeshFilterRuler()
        {
            // Meshes are removed by clearing the list that is passed in, so the element's mesh
            // list ends up empty.
            var result = new ComplexMeshFilterRuler().AddComplexMeshFilter((ele, meshes) =>
            {
                // The category is matched by substring, so any category name containing the text
                // matches.
                var def = (ele.DocObj as IComponentInstance).Definition;
                if (def.CategoryName.Contains("楼梯"))//clear stair mesh
                {
                    meshes.Clear();
                }
            });
            return result;
        }

        /// <summary>
        /// Adds nothing beyond the base union step.
        /// </summary>
        public override void UnionEnd(SingleUnionContext context)
        {
            base.UnionEnd(context);
        }
    }
}
