/*
 * Creates and edits drawing frame elements. A modal window collects the frame settings, and point
 * picks in the viewport set either the frame rectangle or its base point. DrawingFrameManage then
 * builds the outline and the drawing from them. The building command and the site command share
 * one loop: a point pick shows the window again, while OK or a finished base-point pick creates
 * frames and ends the command. The fields insertPoint, firstPoint and inputer carry state between
 * the loop, the preview drawing and the create calls, and each command runs StartCreating first
 * and EndCreating last. A created drawing can be moved by one grip, and editing its projection
 * heights in the property panel changes which component instances are shown.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Handles drawing elements as a block reference action, adding frame creation, an insert-point
    /// grip and projection-height properties.
    /// </summary>
    public class DrawingFrameAction : BlockRefAction
    {
        #region Create

        /// <summary>
        /// Describes the create command to the base action: one method with two prompt steps.
        /// </summary>
        private static readonly LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {
                Name = "DrawingFrame",
                Description = "创建图框",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep() { Name = "Step0", Options = "指定定位点:" },
                    new LcCreateStep() { Name = "Step1", Options = "指定定位点或[放弃(U)]:" },
                }
            }
        };

        public LcDocument LcDocument { get; set; }

        private DrawingFrameAction() { }

        /// <summary>
        /// Lower-left corner where the next frame is placed; set by a two-point pick or a
        /// base-point pick, and moved sideways between site phases.
        /// </summary>
        private Vector2 insertPoint;
        /// <summary>
        /// First corner of the rectangle being picked, which DrawAuxLines reads to draw the
        /// preview.
        /// </summary>
        private Vector2 firstPoint;
        public PictureFrame pictureframetype;
        /// <summary>
        /// isSite only chooses which command name is written to the command line; both variants
        /// take LcDocument from the runtime document.
        /// </summary>
        public DrawingFrameAction(IDocumentEditor docEditor, bool isSite = false) : base(docEditor)
        {
            if (isSite)
            {
                commandCtrl.WriteInfo("命令：SiteDrawing");
            }
            else
            {
                commandCtrl.WriteInfo("命令：Drawing");
            }
            LcDocument = docRt.Document;
        }

        /// <summary>
        /// Registers a parameterless instance both as the shared block reference action and as the
        /// handler for drawing elements, so grips and properties of existing drawings go through
        /// this class.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.BlockRef = new DrawingFrameAction();
            LcDocument.ElementActions.Add(BuiltinElementType.Drawing, ElementActions.BlockRef);
        }

        private Vector2 point { get; set; }
        private PointInputer inputer { get; set; }
        /// <summary>
        /// Runs the building frame command. The window is shown again after each point pick so
        /// settings can be adjusted. The loop ends after OK, a base-point pick, a cancelled pick,
        /// Cancel or any other action.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            StartCreating();
            inputer = new PointInputer(docEditor, null);

            // The window receives this action when it is created and holds the box, frame name,
            // building and levels that the branches below read.
            var win = AppRuntime.UISystem.CreateWindow("DrawingFrameWindow", new object[] { this }) as IBuildFrameWindow;
            if (docRt.Action.SelectedElements.Count > 0)
            {
                win.Elements = new List<LcElement>();
            }
            // Any dialog result other than OK ends the command without creating a frame.
            while (AppRuntime.UISystem.ShowDialog(win) == LcDialogResult.OK)
            {
                if (win.CurrentAction == "SelectPoint")
                {
                    // Orthogonal mode is switched off while the two corners are picked, so the
                    // second corner is not constrained, and the earlier setting is restored on
                    // every path out of this branch.
                    var orth = ViewportRuntime.IsOrthogonality;
                    if (orth == true)
                    {
                        ViewportRuntime.IsOrthogonality = false;
                    }
                    var result = await inputer.Execute("选择第一个点：");
                    // A cancelled pick ends the whole command instead of returning to the window.
                    if (result.IsCancelled)
                    {
                        win.CurrentAction = "SelectionCompleted";
                        ViewportRuntime.IsOrthogonality = orth;
                        break;
                    }
                    // A pick with no point value shows the window again and leaves the box
                    // unchanged.
                    if (result.ValueX != null)
                    {
                        firstPoint = (Vector2)result.ValueX;
                        var result2 = await inputer.Execute("选择第二个点：");
                        if (result2.IsCancelled)
                        {
                            win.CurrentAction = "SelectionCompleted";
                            ViewportRuntime.IsOrthogonality = orth;
                            break;
                        }
                        if (result2.ValueX != null)
                        {
                            // SetFromPoints accepts the corners in any order; picks (10, 20) then
                            // (0, 5) give the box (0, 5)-(10, 20) and an insert point of (0, 5).
                            var box2D = new Box2().SetFromPoints(new Vector2[] { (Vector2)result.ValueX, (Vector2)result2.ValueX });
                            win.Box = box2D;
                            insertPoint = box2D.LeftBottom.Clone();
                        }
                    }
                    ViewportRuntime.IsOrthogonality = orth;
                }
                else if (win.CurrentAction == "OK")
                {
                    string frameName = win.FrameName;
                    var buding = win.LcBuilding;
                    var levels = win.LcLevels;
                    // The outline uses the window box at its picked size, and the drawing is
                    // placed at insertPoint with the chosen building and levels.
                    var outline = DrawingFrameManage.CreateOutLine(this.docRt.Document, win.Box, frameName);
                    DrawingFrameManage.CreateDrawing(this.docRt.Document, buding, levels, outline, insertPoint, frameName);
                    AppRuntime.ActiveMainUI.RefreshDockWindow(this.docRt.Document, true, true);
                    this.docRt.Action.CancelAll();
                    break;
                }
                else if (win.CurrentAction == "SelectionCompleted")
                {
                    // Base-point mode: the frame takes its size from the window box scaled by
                    // FrameScale and uses the picked point as its lower-left corner.
                    var pReulst = await inputer.Execute("选择基点：");
                    if (pReulst != null && pReulst.ValueX != null)
                    {
                        insertPoint = (Vector2)pReulst.ValueX;
                        // Only Box.Max is scaled and added to the base point; with Max (420, 297),
                        // FrameScale 100 and base point (1000, 500), p is (43000, 30200).
                        var p = win.Box.Max * win.FrameScale;
                        p += insertPoint;
                        var b2d = new Box2(insertPoint, p);
                        var f = win.FrameName;
                        var l = win.LcLevels;
                        var buding = win.LcBuilding;
                        List<LcElement> outline = DrawingFrameManage.CreateOutLine(this.docRt.Document, b2d, f);
                        DrawingFrameManage.CreateDrawing(this.docRt.Document, buding, l, outline, insertPoint, f);
                        AppRuntime.ActiveMainUI.RefreshDockWindow(this.docRt.Document, true, true);
                        this.docRt.Action.CancelAll();
                    }
                    // The command ends after this branch whether or not a base point was given.
                    break;
                }
                else if (win.CurrentAction == "Cancel")
                {
                    break;
                }
                else
                {
                    break;
                }
            }
            // With inputer cleared, DrawAuxLines draws no preview after the command.
            inputer = null;
            EndCreating();
        }

        /// <summary>
        /// Runs the site frame command with the same loop as ExecCreate, but creates one frame for
        /// each selected phase and places the frames side by side.
        /// </summary>
        public async void ExecSiteDrawing(string[] args = null)
        {
            StartCreating();
            inputer = new PointInputer(docEditor, null);

            var win = AppRuntime.UISystem.CreateWindow("SiteDrawingFrameWindow", new object[] { this }) as ISiteFrameWindow;
            if (docRt.Action.SelectedElements.Count > 0)
            {
                win.Elements = new List<LcElement>();
            }
            while (AppRuntime.UISystem.ShowDialog(win) == LcDialogResult.OK)
            {
                if (win.CurrentAction == "SelectPoint")
                {
                    var orth = ViewportRuntime.IsOrthogonality;
                    if (orth == true)
                    {
                        ViewportRuntime.IsOrthogonality = false;
                    }
                    var result = await inputer.Execute("选择第一个点：");
                    // The site variant checks for a null result where the building variant checks
                    // IsCancelled, and it also restores orthogonal mode on every exit.
                    if (result == null)
                    {
                        ViewportRuntime.IsOrthogonality = orth;
                        break;
                    }
                    if (result.ValueX != null)
                    {
                        firstPoint = (Vector2)result.ValueX;
                        var result2 = await inputer.Execute("选择第二个点：");
                        if (result2 == null)
                        {
                            ViewportRuntime.IsOrthogonality = orth;
                            break;
                        }
                        if (result2.ValueX != null)
                        {
                            var box2D = new Box2().SetFromPoints(new Vector2[] { (Vector2)result.ValueX, (Vector2)result2.ValueX });
                            win.Box = box2D;
                            insertPoint = box2D.LeftBottom.Clone();
                        }
                    }
                    ViewportRuntime.IsOrthogonality = orth;
                }
                else if (win.CurrentAction == "OK")
                {
                    // Every phase frame is named after the phase followed by the comma-joined type
                    // names; phase P1 with types A and B gives P1_A,B.
                    var siteList = win.SiteDrawingTypes.Select(o => o.TypeName).ToArray();
                    var siteStr = string.Join(",", siteList);
                    for (int i = 0; i < win.SitePhases.Count; i++)
                    {
                        var phase = win.SitePhases[i];
                        // Each phase maps to a building by name, and a missing building is created
                        // and added to the document, so running the command again reuses the
                        // earlier buildings.
                        var buding = docRt.Document.Buildings.FirstOrDefault(o => o.Name == phase.PhaseName);
                        if (buding == null)
                        {
                            buding = docRt.Document.CreateObject<LcBuilding>();
                            buding.Name = phase.PhaseName;
                            docRt.Document.Buildings.Add(buding);
                        }
                        // A building with no levels gets one site-type level with fixed defaults;
                        // only the building's first level is passed to CreateDrawing.
                        var firstLevel = buding.Levels.FirstOrDefault();
                        if (firstLevel == null)
                        {
                            var levels = new LcLevelCollection();
                            firstLevel = docRt.Document.CreateObject<LcLevel>();
                            firstLevel.Name = "1F";
                            firstLevel.Height = 200000;
                            firstLevel.Elevation = 0;
                            firstLevel.S_Height = 200000;
                            firstLevel.S_Elevation = 0;
                            firstLevel.Index = 1;
                            firstLevel.LevelType = LcLevelType.Site;
                            levels.Add(firstLevel);
                            buding.SetLevels(levels);
                        }
                        // The first phase uses the box from the point picks; each later phase uses
                        // the box moved at the end of the previous pass.
                        var newBox = win.Box.Clone();
                        var frameName = phase.PhaseName + "_" + siteStr;
                        var outline = DrawingFrameManage.CreateOutLine(this.docRt.Document, newBox, frameName);
                        List<LcLevel> lcLevels = new List<LcLevel>();
                        lcLevels.Add(firstLevel);
                        DrawingFrameManage.CreateDrawing(this.docRt.Document, buding, lcLevels, outline, insertPoint, frameName);
                        // After every phase except the last, the insert point and the box move
                        // right by the box width plus 2000; the box (0, 0)-(42000, 29700) becomes
                        // (44000, 0)-(86000, 29700).
                        if (i < win.SitePhases.Count - 1)
                        {
                            insertPoint.Add(newBox.Width + 2000, 0);
                            var DeltMax = newBox.Max.Clone();
                            DeltMax.Add(newBox.Width + 2000, 0);
                            win.Box = new Box2(insertPoint, DeltMax);
                        }
                    }
                    AppRuntime.ActiveMainUI.RefreshDockWindow(this.docRt.Document, true, true);
                    this.docRt.Action.CancelAll();
                    break;
                }
                else if (win.CurrentAction == "SelectionCompleted")
                {
                    // Site base-point mode: each phase frame is sized by the window box's Max
                    // scaled by FrameScale and starts from a base point that moves right after
                    // each phase.
                    var pReulst = await inputer.Execute("选择基点：");
                    if (pReulst != null && pReulst.ValueX != null)
                    {
                        insertPoint = (Vector2)pReulst.ValueX;
                        var siteList = win.SiteDrawingTypes.Select(o => o.TypeName).ToArray();
                        var siteStr = string.Join(",", siteList);
                        for (int i = 0; i < win.SitePhases.Count; i++)
                        {
                            var phase = win.SitePhases[i];
                            var buding = docRt.Document.Buildings.FirstOrDefault(o => o.Name == phase.PhaseName);
                            if (buding == null)
                            {
                                buding = docRt.Document.CreateObject<LcBuilding>();
                                buding.Name = phase.PhaseName;
                                docRt.Document.Buildings.Add(buding);
                            }
                            var firstLevel = buding.Levels.FirstOrDefault();
                            if (firstLevel == null)
                            {
                                var levels = new LcLevelCollection();
                                firstLevel = docRt.Document.CreateObject<LcLevel>();
                                firstLevel.Name = "1F";
                                firstLevel.Height = 200000;
                                firstLevel.Elevation = 0;
                                firstLevel.S_Height = 200000;
                                firstLevel.S_Elevation = 0;
                                firstLevel.Index = 1;
                                firstLevel.LevelType = LcLevelType.Site;
                                levels.Add(firstLevel);
                                buding.SetLevels(levels);
                            }

                            // win.Box is not reassigned in this loop, so every phase gets the same
                            // size and only insertPoint moves between passes.
                            var boxMax = win.Box.Max * win.FrameScale;
                            boxMax += insertPoint;

                            var newBox = new Box2(insertPoint, boxMax);
                            var frameName = phase.PhaseName + "_" + siteStr;
                            var outline = DrawingFrameManage.CreateOutLine(this.docRt.Document, newBox, frameName);
                            List<LcLevel> lcLevels = new List<LcLevel>();
                            lcLevels.Add(firstLevel);
                            DrawingFrameManage.CreateDrawing(this.docRt.Document, buding, lcLevels, outline, insertPoint, frameName);
                            if (i < win.SitePhases.Count - 1)
                            {
                                // The next pass starts from insertPoint moved right by the scaled
                                // frame width plus 2000.
                                insertPoint.Add(newBox.Width + 2000, 0);
                            }
                        }
                        AppRuntime.ActiveMainUI.RefreshDockWindow(this.docRt.Document, true, true);
                        this.docRt.Action.CancelAll();
                    }
                    break;
                }
                else if (win.CurrentAction == "Cancel")
                {
                    break;
                }
                else
                {
                    break;
                }
            }
            inputer = null;
            EndCreating();
        }

        /// <summary>
        /// Ends the creating state before the base class cancels, matching the EndCreating call at
        /// the end of each command.
        /// </summary>
        public override void Cancel()
        {
            EndCreating();
            base.Cancel();
        }

        #endregion

        #region Modify

        /// <summary>
        /// Expects an LcDrawing and gives it one grip, placed at the translation part of its
        /// matrix.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var lcDrawing = element as LcDrawing;
            var grips = new List<ControlGrip>();
            var grip = new ControlGrip()
            {
                Element = lcDrawing,
                Name = "InsertPoint",
                Position = lcDrawing.Matrix.GetTranslateVector()
            };
            grips.Add(grip);
            return grips.ToArray();
        }

        /// <summary>
        /// Creates a frame for one building level without user input. The window is created but
        /// never shown and only holds the box, building, level and name; building B1 with level 1F
        /// gives the name B1_1F.
        /// </summary>
        public void CreateDrawing(Box2 box2D, LcBuilding buding, LcLevel level)
        {
            var win = AppRuntime.UISystem.CreateWindow("DrawingFrameWindow", new object[] { this }) as IBuildFrameWindow;
            win.Box = box2D;
            win.LcBuilding = buding;
            win.FrameName = buding.Name + "_" + level.Name;
            var frameName = win.FrameName;
            win.LcLevels = new List<LcLevel>() { level };
            var lcBdg = buding;
            var levels = win.LcLevels;
            insertPoint = box2D.LeftBottom.Clone();
            var outline = DrawingFrameManage.CreateOutLine(this.docRt.Document, win.Box, frameName);
            DrawingFrameManage.CreateDrawing(this.docRt.Document, lcBdg, levels, outline, insertPoint, frameName);
            AppRuntime.ActiveMainUI.RefreshDockWindow(lcBdg.Document, true, true);
        }
        /// <summary>
        /// Drag state written by SetDragGrip; DrawDragGrip reads _lcDrawing.
        /// </summary>
        private string _gripName;
        private Vector2 _position;
        private LcDrawing _lcDrawing;
        /// <summary>
        /// While a drag is in progress, only the grip name and position are recorded. On release,
        /// the InsertPoint grip replaces the drawing's matrix with a pure translation to the final
        /// position, so any other transform in that matrix is not kept.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var lcDrawing = element as LcDrawing;
            _lcDrawing = lcDrawing;
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
            }
            else
            {
                if (grip.Name == "InsertPoint")
                {
                    lcDrawing.Matrix = Matrix3.GetTranslate(position);
                }
            }
        }

        /// <summary>
        /// Previews the drag by outlining the dragged drawing's bounding box in gray; nothing is
        /// drawn until a SetDragGrip call has set _lcDrawing.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (_lcDrawing == null)
            {
                return;
            }
            var box = _lcDrawing.BoundingBox;
            var leftTop = box.LeftTop;
            var rightTop = box.RightTop;
            var rightBotton = box.RightBottom;
            var leftBotton = box.LeftBottom;
            Vector2 p1 = leftTop;
            Vector2 p2 = rightTop;
            Vector2 p3 = rightBotton;
            Vector2 p4 = leftBotton;
            var paint = new LcPaint() { Color = Color.Gray, IsStroke = true };
            canvas.DrawLine(paint, p1, p2);
            canvas.DrawLine(paint, p2, p3);
            canvas.DrawLine(paint, p3, p4);
            canvas.DrawLine(paint, p4, p1);
        }

        /// <summary>
        /// Draws the preview rectangle between the first picked corner and the current input point;
        /// start (0, 0) and cursor (10, 5) give the other corners (0, 5) and (10, 0). Nothing is
        /// drawn while no inputer is active.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            if (firstPoint == null || inputer == null) return;
            var lastPoint = inputer.InputP;
            if (lastPoint == null) return;
            var start = firstPoint;
            var end = lastPoint;
            var p1 = new Vector2(start.X, end.Y);
            var p2 = new Vector2(end.X, start.Y);
            Vector2 p0 = start;
            Vector2 p11 = p1;
            Vector2 p12 = end;
            Vector2 p4 = p2;
            var paint = new LcPaint() { Color = Color.Gray, IsStroke = true };
            canvas.DrawLine(paint, p0, p11);
            canvas.DrawLine(paint, p11, p12);
            canvas.DrawLine(paint, p12, p4);
            canvas.DrawLine(paint, p4, p0);
        }



        /// <summary>
        /// Adds four drawing properties to the base list; each setter ignores input that does not
        /// parse as that property's numeric type.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return base.GetPropertyObservers().Concat(new List<PropertyObserver>()
           {
               new PropertyObserver()
               {
                   Name="CuttingHeight",
                   DisplayName = "剖切高度",
                   CategoryName = "Geometry",
                   CategoryDisplayName = "块",
                   Getter = ele => (ele as LcDrawing).CuttingHeight,
                   Setter = (ele, value) =>
                   {
                       if (double.TryParse(value.ToString(), out var cuttingHeight))
                       {
                           (ele as LcDrawing).CuttingHeight = cuttingHeight;
                       }
                   }
               },
               new PropertyObserver()
               {
                   Name="ViewScale",
                   DisplayName = "视图比例",
                   CategoryName = "Geometry",
                   CategoryDisplayName = "块",
                   Getter = ele => (ele as LcDrawing).ViewScale,
                   Setter = (ele, value) =>
                   {
                       // ViewScale must parse as an integer, so an input such as 1.5 leaves it
                       // unchanged.
                       if (int.TryParse(value.ToString(), out var viewScale))
                       {
                           (ele as LcDrawing).ViewScale = viewScale;
                       }
                   }
               },
               new PropertyObserver()
               {
                   Name="BottomProj",
                   DisplayName = "底部投影高度",
                   CategoryName = "Geometry",
                   CategoryDisplayName = "块",
                   Getter = ele => (ele as LcDrawing).BottomProj,
                   Setter = (ele, value) =>
                   {
                       var lcDrawing = ele as LcDrawing;
                       if (double.TryParse(value.ToString(), out var bottomProj))
                       {
                           // BottomProj is accepted only below the cutting height and TopProj only
                           // above it; with CuttingHeight 1200, a bottom of 1500 is ignored.
                           // Visibility is recomputed on every set, including a rejected one.
                           if(bottomProj < lcDrawing.CuttingHeight)
                           {
                               lcDrawing.BottomProj = bottomProj;
                           }
                       }
                       SetInstanceVisible(lcDrawing.CuttingHeight - lcDrawing.BottomProj, lcDrawing);
                   }
               },
               new PropertyObserver()
               {
                   Name="TopProj",
                   DisplayName = "顶部投影高度",
                   CategoryName = "Geometry",
                   CategoryDisplayName = "块",
                   Getter = ele => (ele as LcDrawing).TopProj,
                   Setter = (ele, value) =>
                   {
                       var lcDrawing = ele as LcDrawing;
                       if (double.TryParse(value.ToString(), out var topProj))
                       {
                           if(topProj > lcDrawing.CuttingHeight)
                           {
                               lcDrawing.TopProj = topProj;
                           }
                       }
                       SetInstanceVisible(lcDrawing.CuttingHeight - lcDrawing.BottomProj, lcDrawing);
                   }
               },
           }).ToList();
        }

        /// <summary>
        /// Shows the drawing's component instances whose model bounds lie fully inside the level's
        /// XY extent and the BottomProj to TopProj height range, and hides the others. Occlusion
        /// and fusion marking then run on the instances that are shown.
        /// </summary>
        void SetInstanceVisible(double height, LcDrawing lcDrawing)
        {
            var visibleInstances = new List<IComponentInstance>();
            var instances = lcDrawing.Elements.Select(x => x.Value).OfType<IComponentInstance>().ToList();
            var lcLevel = lcDrawing.LcBuilding;
            if (lcLevel == null) return;
            // The model building is found by name among the first area's sites; First requires at
            // least one area. A missing building, or no level holding this drawing, ends the
            // method with nothing changed.
            var modelBuilding = this.docRt.ModelSpace3d.Areas.First().Sites.FirstOrDefault(s => s is ModelBuilding  && s.Name == lcDrawing.LcBuilding?.Name) as ModelBuilding;
            var lcModelLevel = lcDrawing.LcBuilding.Levels.FirstOrDefault(x => x.DrawingFrames?.Count > 0 && x.DrawingFrames.Contains(lcDrawing));
            if (modelBuilding == null || lcModelLevel == null) return;
            var modelLevel = modelBuilding.GetLevel(lcModelLevel.Name);
            // The test box takes X and Y from the level's world bounds and Z from the drawing's
            // projection heights.
            var levelBBox = new Box3(new Vector3(modelLevel.WorldBBox.Min.X, modelLevel.WorldBBox.Min.Y, lcDrawing.BottomProj), new
            Vector3(modelLevel.WorldBBox.Max.X, modelLevel.WorldBBox.Max.Y, lcDrawing.TopProj));
            modelLevel.Traverse(mob =>
            {
                if (mob is ModelNode mn)
                {
                    var lcEle = mn.Component;
                    var lcElement = lcEle as LcElement;
                    // Only nodes whose component is one of this drawing's instances are changed; a
                    // node that lies partly outside the box is treated as outside and hidden.
                    if (instances.Contains(lcEle))
                    {
                        if (!levelBBox.ContainsBox(mn.WorldBBox))
                        {
                            lcElement.Visible = false;
                        }
                        else
                        {
                            lcElement.Visible = true;
                            visibleInstances.Add(lcEle);
                        }
                    }
                }
            }, true);
            // Marking runs after the traversal so it receives the complete list of shown
            // instances.
            var occlusionMatrking = new OcclusionMarkingAction(docEditor);
            occlusionMatrking.Execfusion(visibleInstances);
            var fusionMarkingAction = new FusionMarkingAction(docEditor);
            fusionMarkingAction.ExecuteFusion(visibleInstances);
        }


        #endregion
    }
}
