using AlbeDor.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// Rebuilds the 2D views (section, elevation, plan, detail) of one document runtime from its
    /// 3D model, building by building, through ViewBuilder.
    /// </summary>
    public class ViewBuildManager : IDisposable
    {
        private readonly DocumentRuntime docRt;

        public ViewBuildManager(DocumentRuntime docRt)
        {
            this.docRt = docRt;
        }

        /// <summary>
        /// Rebuilds the given views now, each with the building that lists it and that building's
        /// model site (matched by name, as ProjectionUtils does).
        /// </summary>
        public void ForceBatchBuildViews(List<LcViewDef> viewDefs)
        {
            var sites = docRt.ModelSpace3d.Areas.First().Sites;
            foreach (var building in docRt.Document.Buildings)
            {
                var ofBuilding = viewDefs.Where(v => building.ViewDefineIds.Contains(v.Id)).ToList();
                if (ofBuilding.Count == 0)
                    continue;
                var site = sites.FirstOrDefault(s => s is ModelBuilding b && b.Name == building.Name);
                ViewBuilder.BatchBuild(building, site, true, ofBuilding);
            }
        }

        public void Dispose()
        {
        }
    }
}
