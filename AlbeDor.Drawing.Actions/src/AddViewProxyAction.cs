/*
 * Builds section-view proxy block definitions in the current document for each building drawing
 * frame whose level index is matched in linked documents. Linked documents are first reduced to
 * one per file path. Each building's frames are then mapped to their owning level. A proxy is
 * created only where a linked building's matching levels hold exactly one drawing frame in total.
 * The proxy is registered both in the building's view list and in the document's blocks, unless a
 * block of that name already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions
{
	public class AddViewProxyAction : ViewPortRtAction
	{

		public AddViewProxyAction(IDocumentEditor docEditor) : base(docEditor)
		{
			
		}

		///<command name="VP">
		///插入视图代理
		///</command>
		public async void ExecCreate(string[] args)
		{
			BuildingCollection buildings = docRt.Document.Buildings;
			// Groups linked documents by FilePath and keeps the first of each group, so three
			// links where two share a path become two entries.
			List<LcDocument> linkDocs = docRt.Document.LinkDocs
					.GroupBy(x => x.FilePath)
					.ToList().Select(x => x.FirstOrDefault())
					.ToList();

            // The message box does not stop execution; with an empty list the inner loop over
            // linked documents has nothing to visit, so no proxy is created.
            if (linkDocs.Count == 0)
            {
                AppRuntime.UISystem.ShowMessageBox("没有代理文档", "视图代理");
            }

            foreach (var building in buildings)
            {
                var drawFrames = building.Drawings;
                for (int i = 0; i < drawFrames.Count; i++)
                {
                    var frame = drawFrames[i];

                    // A frame that no level of this building lists is skipped entirely.
                    var level = building.Levels.FirstOrDefault(x => x.DrawingFrames.Contains(frame));

                    if (level != null)
                    {
                        foreach (var doc in linkDocs)
                        {
                            // Keeps linked buildings having at least one level with the same Index
                            // as the frame's level and a non-empty DrawingFrames list.
                            var s = doc.Buildings.Where(x => x.Levels.Count(y => y.Index.Equals(level.Index) && y.DrawingFrames?.Count > 0) > 0).ToList();
                            foreach (var linkBuilding in s)
                            {
                                // Sums frames across all matching levels; for example one matching
                                // level holding two frames gives 2 and no proxy is made.
                                if (linkBuilding.Levels.Where(y => y.Index.Equals(level.Index) && y.DrawingFrames?.Count > 0)
                                        .Cast<LcLevel>().ToList().SelectMany(x => x.DrawingFrames).Cast<LcDrawing>().ToList().Count == 1)
                                {
                                    LcSViewProxyDef sViewProxy = new LcSViewProxyDef();
                                    sViewProxy.Initilize(docRt.Document);
                                    //代理块名称与图框名称关联
                                    sViewProxy.Name = $"{frame.Name}_{building.Name}_S";
                                    sViewProxy.Drawing = frame;
                                    sViewProxy.ValidMajorCodes = new List<string>() { "A","S"};
                                    //注： 代理块名称与图框名称关联后，应该只插入，不新建
                                    if (docRt.Document.Blocks[sViewProxy.Name] == null)
                                    {

                                        building.ViewDefineIds.Add(sViewProxy.Id);
                                        docRt.Document.Blocks.Add(sViewProxy);
                                    }

                                    // Sets the frame's building only when it has none, so an
                                    // existing link is kept.
                                    if (frame.LcBuilding == null)
                                    {
                                        frame.LcBuilding = building;
                                    }

                                    sViewProxy.ViewScale = frame.ViewScale;
                                }
                            }


                        }

                    }
                }
            }
        }
	}
}
