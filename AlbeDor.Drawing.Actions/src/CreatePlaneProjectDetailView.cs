/*
 * Creates a plane projection detail view definition from the selected detail view frames. After a
 * settings dialog returns OK, it builds a LcPlaneProjectDetailViewDef for the first selected frame
 * and names it from the frame, cut height and scale. It links the definition to the level that
 * owns the drawing containing the frame, then registers it in the building's view definitions and
 * the document blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Drawing;
using AlbeDor.Core;
using AlbeDor.Core.Elements;

namespace AlbeDor.Drawing.Actions
{
    public class CreatePlaneProjectDetailView : ViewPortRtAction
    {
        public CreatePlaneProjectDetailView(IDocumentEditor docEditor) : base(docEditor) { }

        internal async Task CreatePlaneDetailView(string[] args)
        {
            var d = docRt;
            // Only frames[0] is used later; every selected local frame is passed along.
            var frames = d.Action.SelectedElements.OfType<DetailViewFrame>().ToArray();
            var localFrames = d.Action.SelectedElements.OfType<LocalDetailViewFrame>().ToList();
            if (frames.Length == 0)
            {
                // Tells the user to first select a detail view frame and the local projection
                // frames it needs.
                commandCenter.WriteInfo("请先选中一个详图框及所需的局部投影框:");
                return;
            }
            currExcuteName = "CreatePlaneDetailView";
            StartAction();

            var doc = docRt.Document;
            var fm = new PlaneProjectDetailViewManager(docRt.Document, false);
            // The definition is only built when the dialog closes with OK; EndAction runs either
            // way.
            if (fm.ShowControl() == LcDialogResult.OK)
            {
                CreatePlaneDetailView(frames[0], localFrames, fm.LevelName, fm.Cut, fm.Scale, fm.Bot, fm.Top, fm.BotLevelName);
            }

            EndAction();
        }

        private bool CreatePlaneDetailView(DetailViewFrame frame, List<LocalDetailViewFrame> detailViewFrames,
    string levelName, double cutHeight, int scale, double botHeight, double topHeight, string botLevelName)
        {
            var doc = docRt.Document;
            var building = doc.CurrentBuilding;

            //创建平面图详图；
            {
                var area = new LcPlaneProjectDetailViewDef();
                area.Initilize(doc);

                area.CutElevation = cutHeight;
                area.BotElevation = botHeight;
                area.TopElevation = topHeight;
                area.ViewScale = scale;

                // Frame "F1" with cut height 1.5 and scale 100 gives "F1_1.5_100".
                area.Name = frame.FrameName + $"_{cutHeight}_{scale}";
                area.Frame = frame;
                area.LocalDetailViewFrames = detailViewFrames;
                //找到所属的图纸
                var drawings = doc.ModelSpace.Elements.OfType<LcDrawing>().ToList();
                // The owning drawing is the first one in model space whose box fully contains the
                // frame's box; with none, nothing is registered.
                var interDrawing =
                     drawings.FirstOrDefault(x => x.BoundingBox.ContainsBox(frame.BoundingBox));
                if (interDrawing == null) return false;
                // The base level is the first building level whose DrawingFrames list holds that
                // drawing; a null name aborts before any registration.
                area.BaseLevelName = building.Levels.FirstOrDefault(x => x.DrawingFrames.Contains(interDrawing))?.Name;
                if (area.BaseLevelName == null) return false;
                area.ValidMajorCodes = new List<string>() { "A", "S" };
                // Registration happens only after both lookups succeed, so a false result leaves
                // the building and the block table unchanged.
                building.ViewDefineIds.Add(area.Id);
                doc.Blocks.Add(area);
            }
            return true;
        }


    }
}
