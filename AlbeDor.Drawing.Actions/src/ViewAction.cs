/*
 * Implements the editor commands that create, edit, generate and place view definitions (global
 * top, plane detail, section, detail section and elevation views), and that jump between placed
 * views and the section symbols they come from. Commands that get past their selection checks
 * bracket their work with StartAction and EndAction and set currExcuteName first. Their parameters
 * come from dialogs made through AppRuntime.UISystem or from command-line input. A new definition
 * is initialized against the document, added to doc.Blocks, and has its Id registered in a
 * building's ViewDefineIds. Generation goes through ViewBuilder.Build with the model site that
 * matches the building. Insertion places LcViewRef elements at picked points, and
 * CalculateViewPositions lays out several views at once.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Elements.Dim;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlbeDor.Drawing.Actions
{
    public class ViewAction : ViewPortRtAction
    {
        /// <summary>
        /// Passes the editor to the base action and adds no state of its own.
        /// </summary>
        public ViewAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        /// <summary>
        /// Shows the plane project dialog and, only when it returns OK with a bottom level other
        /// than "-1", builds a global top view from the dialog's elevation, scale and cut.
        /// EndAction runs whether the dialog was confirmed or not.
        /// </summary>
        internal void CreateGlobalTopView(string[] args)
        {
            var docRt = this.docRt;
            currExcuteName = "CreatePlaneDetailView";
            StartAction();

            var doc = docRt.Document;

            var wnd = new PlaneProjectDetailViewManager(this.docRt.Document, true);

            if (wnd.ShowControl() == LcDialogResult.OK)
            {
                var building = doc.CurrentBuilding;

                if (wnd.BotLevelName != "-1") //分割
                {
                    var topView = new LcGlobalTopViewDef();
                    topView.Initilize(doc);
                    topView.BotElevation = wnd.GlobalBot;
                    topView.ViewScale = wnd.Scale;
                    // The name joins the dialog's cut value and the scale with underscores,
                    // followed by a fixed suffix.
                    topView.Name = $"{wnd.Cut}_{topView.ViewScale}" + "_全局";
                    topView.BottomCutLevelName = wnd.BotLevelName;//基层为-1

                    topView.ValidMajorCodes = new List<string>() { "A", "S" };
                    // The definition is registered in two places: its Id in the current building's
                    // view list, and the definition itself among the document blocks.
                    building.ViewDefineIds.Add(topView.Id);
                    doc.Blocks.Add(topView);
                }

            }

            EndAction();
        }
        /// <summary>
        /// Returns before StartAction when no DetailViewFrame is selected, so no action is opened
        /// in that case. Otherwise it prompts for a plane height and a scale, then builds the view
        /// from the first selected frame.
        /// </summary>
        internal async Task CreatePlaneDetailView(string[] args)
        {
            //如果需要剖切平面图，选中剖切面
            var docRt = this.docRt;
            var frames = docRt.Action.SelectedElements.OfType<DetailViewFrame>().ToArray();
            if (frames.Length == 0)
            {
                commandCenter.WriteInfo("请先选中一个详图框");
                return;
            }


            currExcuteName = "CreatePlaneDetailView";
            StartAction();

            var doc = docRt.Document;

            var cmdInput = new CmdTextInputer(this.docEditor);
            double height;
            CmdTextInputer.InputText rs;
            // Each pass first resets height to 1200, because a failed TryParse leaves it at 0.
            // Empty input keeps 1200 and ends the loop. Input like "abc" fails to parse and
            // prompts again. "1500" parses and exits with 1500.
            do
            {
                rs = await cmdInput.Execute("输入平面高度<1200>");
                if (cmdInput.isCancelled)
                {
                    // Cancelling jumps to _exit so that EndAction still closes the action that
                    // StartAction opened.
                    Cancel();
                    goto _exit;
                }
                height = (double)1200;
            } while (!string.IsNullOrEmpty(rs.ValueX) && !double.TryParse(rs.ValueX, out height));
            int scale;
            do
            {
                rs = await cmdInput.Execute("输入详图比例<100>");
                if (cmdInput.isCancelled)
                {
                    Cancel();
                    goto _exit;
                }
                // Same pattern as the height loop: empty input keeps 100, unparsable input prompts
                // again.
                scale = 100;
            } while (!string.IsNullOrEmpty(rs.ValueX) && !int.TryParse(rs.ValueX, out scale));

            // Only the first selected frame is used, even when several are selected.
            CreatePlaneDetailView(frames[0], height, scale);


        _exit:
            EndAction();
        }
        /// <summary>
        /// Builds and registers a plane detail view bound to the frame. For a frame named "F1", a
        /// height of 1200 and a scale of 100, the name becomes "F1_1200_100". It always returns
        /// true.
        /// </summary>
        private bool CreatePlaneDetailView(DetailViewFrame frame, double height, int scale)
        {
            //再新建平面图
            var doc = this.docRt.Document;
            var building = doc.CurrentBuilding;

            var planeDetailView = new LcPlaneDetailViewDef();
            planeDetailView.Initilize(doc);
            planeDetailView.SectionElevation = height;
            planeDetailView.ViewScale = scale;
            planeDetailView.Name = frame.FrameName + $"_{height}_{scale}";

            // Assigns a fresh two-entry list of major codes, so later changes to it do not affect
            // other views.
            planeDetailView.ValidMajorCodes = new List<string>() { "A", "S" };
            planeDetailView.Frame = frame;

            building.ViewDefineIds.Add(planeDetailView.Id);
            doc.Blocks.Add(planeDetailView);

            return true;
        }

        /// <summary>
        /// Opens one section dialog for each selected DimSectIon. The overload's result is ignored,
        /// so cancelling one dialog skips only that symbol and the loop goes on to the next.
        /// </summary>
        internal void CreateSection(string[] args)
        {
            //如果需要剖切平面图，选中剖切面
            var docRt = this.docRt;
            var secDims = docRt.Action.SelectedElements.FindAll(e => e is DimSectIon).Cast<DimSectIon>().ToArray();
            if (secDims.Length == 0)
            {
                commandCenter.WriteInfo("请先选中一个或多个剖切符号");
                return;
            }


            currExcuteName = "CreateSection";
            StartAction();

            var doc = docRt.Document;

            foreach (var secDim in secDims)
            {
                CreateSection(secDim);
            }


            EndAction();
        }
        /// <summary>
        /// Presets the dialog with the symbol's IndexNumber. On OK, it takes the dialog's
        /// definition as a section view, binds the symbol before calling Initilize, and registers
        /// the view. It returns false when the dialog is not confirmed.
        /// </summary>
        private bool CreateSection(DimSectIon secDim)
        {
            var doc = this.docRt.Document;
            var building = doc.CurrentBuilding;

            var wnd = AppRuntime.UISystem.CreateWindow<ISectionViewControl>();
            wnd.Set(doc, null, secDim.IndexNumber, "剖面图");

            if (AppRuntime.UISystem.ShowDialog(wnd, docEditor.EidtorControl as IWindow) == LcDialogResult.OK)
            {
                var sectView = wnd.ViewDef as LcSectionViewDef;
                sectView.DimSection = secDim;
                sectView.Initilize(doc);
                doc.Blocks.Add(sectView);
                building.ViewDefineIds.Add(sectView.Id);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Treats args[0] as a view name and takes the first definition with that name across all
        /// buildings. With no match, nothing happens and no action is started.
        /// </summary>
        internal void EditSection(string[] args)
        {
            string viewName = args[0];
            var sectView = docRt.Document.Buildings.SelectMany(b => b.ViewDefs).FirstOrDefault(v => v.Name == viewName);
            if (sectView != null)
            {
                var sectionView = sectView as LcSectionViewDef;
                var doc = this.docRt.Document;


                currExcuteName = "CreateSection";
                StartAction();
                var wnd = AppRuntime.UISystem.CreateWindow<ISectionViewControl>();
                // The existing definition is handed to the dialog with "-1" as the index number.
                // Afterwards only the handrail flag is copied back.
                wnd.Set(doc, sectView, "-1", "剖面图");

                if (AppRuntime.UISystem.ShowDialog(wnd, docEditor.EidtorControl as IWindow) == LcDialogResult.OK)
                {
                    // The matched definition may be some other view type; in that case the cast
                    // yields null and the flag is not written.
                    if (sectionView != null)
                        sectionView.IsShowHandrail = wnd.IsShowHandrail;
                }
                EndAction();
            }
        }


        /// <summary>
        /// The elevation dialog can return several definitions. Each one is initialized, added to
        /// the blocks and, when there is a current building, registered with it.
        /// </summary>
        internal void CreateElevation(string[] args)
        {
            var doc = docEditor.DocRt.Document;

            currExcuteName = "CreateElevation";
            StartAction();

            var wnd = AppRuntime.UISystem.CreateWindow<IElevationViewControl>();
            wnd.Set(doc);

            if (AppRuntime.UISystem.ShowDialog(wnd) == LcDialogResult.OK)
            {
                // The null-conditional comparison is false when ViewDefs is null, so a null list
                // adds nothing.
                if (wnd.ViewDefs?.Count > 0)
                {
                    foreach (var viewDef in wnd.ViewDefs)
                    {
                        viewDef.Initilize(doc);
                        doc.Blocks.Add(viewDef);
                        doc.CurrentBuilding?.ViewDefineIds.Add(viewDef.Id);
                    }
                }
            }
            EndAction();
        }

        /// <summary>
        /// Wraps the private picker-driven generation in an action.
        /// </summary>
        internal void GenView(string[] args)
        {
            currExcuteName = "GenView";
            StartAction();
            GenView();
            EndAction();
        }
        /// <summary>
        /// Lets the user pick a building and a view definition, then generates that view. A
        /// cancelled picker generates nothing.
        /// </summary>
        private void GenView()
        {
            var doc = this.docRt.Document;

            var picker = AppRuntime.UISystem.CreateWindow<IViewDefManagerControl>();
            picker.Load(doc);

            if (AppRuntime.UISystem.ShowDialog(picker) == LcDialogResult.OK)
            {
                var viewDef = picker.ViewDef;
                var building = picker.Building;
                GenView(building, viewDef);
            }
        }
        /// <summary>
        /// Collects the definitions behind the selected view references. Distinct makes a
        /// definition referenced several times get built once, then all of them are force-rebuilt
        /// as a batch.
        /// </summary>
        internal void GenerateSelectedView(string[] args)
        {
            currExcuteName = "GenerateSelectedView";
            StartAction();

            var viewRefs = this.docRt.Action.SelectedElements.OfType<LcViewRef>().ToArray();
            this.docRt.ViewBuildManager.ForceBatchBuildViews(viewRefs.Select(v => v.ViewDef).Distinct().ToList());

            EndAction();

        }
        private bool GenView(LcBuilding building, LcViewDef viewDef)
        {
            // Searches the first area of the 3D model space for a ModelBuilding whose Name equals
            // the building's name. If none matches, FirstOrDefault passes null to the builder.
            // First throws when there are no areas at all.
            ViewBuilder.Build(building, docRt.ModelSpace3d.Areas.First().Sites.FirstOrDefault(s => s is ModelBuilding b && b.Name == building.Name), viewDef);
            // Reports success unconditionally; callers' checks on this result always pass.
            return true;
        }

        /// <summary>
        /// Inserts one detail view at a picked point after generating it. A definition that is not
        /// a detail view, or one with no bound section index, gets the same message and ends the
        /// action.
        /// </summary>
        internal async void InsertDetailView(string[] args)
        {
            var doc = this.docRt.Document;


            currExcuteName = "InsertView";
            StartAction();

            var picker = AppRuntime.UISystem.CreateWindow<IViewDefManagerControl>();
            picker.Load(doc);

            if (AppRuntime.UISystem.ShowDialog(picker) == LcDialogResult.OK)
            {
                var viewDef = picker.ViewDef;
                // The as-cast yields null for non-detail definitions, so this one test covers both
                // the wrong type and a missing index.
                if ((viewDef as LcDetailViewDef)?.DimSectIndex == null)
                {
                    commandCtrl.WriteInfo("未绑定索引符号");
                    goto _exit;
                }
                var building = picker.Building;

                Vector2 basePosition;


                var pointInputer = new PointInputer(docEditor);
                var inputResult = await pointInputer.Execute("选择位置插入视图");
                // A cancelled pick or a null value both cancel the insertion.
                if (inputResult.IsCancelled || inputResult.ValueX == null)
                {
                    Cancel();
                    goto _exit;
                }
                basePosition = inputResult.ValueX as Vector2;

                if (GenView(building, viewDef))
                {

                    // If generation produced no elements, nothing is inserted and the action just
                    // ends.
                    if (viewDef.Elements.Count == 0)
                        goto _exit;
                    var viewRef = new LcViewRef(viewDef);
                    viewRef.InsertPoint = basePosition;
                    // The reference carries the picked position, and the definition's base point
                    // is reset to the origin before insertion.
                    viewDef.BasePoint = Vector2.Zero;
                    vportRt.ActiveElementSet.InsertElement(viewRef);
                }

            }
        _exit:
            EndAction();
        }

        /// <summary>
        /// Inserts one or several picked views. Proxy definitions skip point picking and use the
        /// origin as the base. When more than one definition is selected, only the empty ones are
        /// generated and all of them are laid out from the base point. Otherwise the single
        /// definition is always regenerated and inserted at the base point.
        /// </summary>
        internal async void InsertView(string[] args)
        {
            var doc = this.docRt.Document;
            currExcuteName = "InsertView";
            StartAction();

            var picker = AppRuntime.UISystem.CreateWindow<IViewDefManagerControl>();
            picker.Load(doc);

            if (AppRuntime.UISystem.ShowDialog(picker) == LcDialogResult.OK)
            {
                var viewDefList = picker.SelectedViewDefs;
                var viewDef = picker.ViewDef;
                var building = picker.Building;

                var layoutType = picker.LayoutType;    // 获取布局类型
                var horizontalSpacing = picker.HorizontalSpacing; // 获取横向间距
                var verticalSpacing = picker.VerticalSpacing;    // 获取纵向间距

                Vector2 basePosition = Vector2.Zero;


                if (!(viewDef is LcSViewProxyDef))
                {
                    var pointInputer = new PointInputer(docEditor);
                    var inputResult = await pointInputer.Execute("选择位置插入视图：");
                    if (inputResult.IsCancelled || inputResult.ValueX == null)
                    {
                        Cancel();
                        goto _exit;
                    }
                    basePosition = inputResult.ValueX as Vector2;
                }

                // The multi-view branch needs at least two selected definitions. A single
                // selection falls through to the single-view path below.
                if (viewDefList != null && viewDefList.Count > 1)//插入多视图
                {
                    var ungeneratedViews = viewDefList.Count > 0 ? viewDefList : new List<LcViewDef> { viewDef };
                    foreach (var viewItem in ungeneratedViews)
                    {
                        // Definitions that already have elements are placed as they are, without
                        // rebuilding.
                        if (viewItem.Elements.Count == 0)
                            GenView(building, viewItem);
                    }
                    // Positions come back relative to basePosition and in the order the layout
                    // produced them.
                    var viewPositions = CalculateViewPositions(ungeneratedViews, layoutType, basePosition, horizontalSpacing, verticalSpacing);
                    for (int i = 0; i < viewPositions.Count; i++)
                    {
                        var viewDef_ = viewPositions[i].view;
                        var position = viewPositions[i].position;

                        var viewRef_ = new LcViewRef(viewDef_);
                        viewRef_.InsertPoint = position;
                        viewDef_.BasePoint = Vector2.Zero;
                        vportRt.ActiveElementSet.InsertElement(viewRef_);
                    }
                    goto _exit;
                }
                if (GenView(building, viewDef))
                {
                    var viewRef = new LcViewRef(viewDef);
                    viewRef.InsertPoint = basePosition;
                    viewDef.BasePoint = Vector2.Zero;
                    vportRt.ActiveElementSet.InsertElement(viewRef);
                    goto _exit;
                }

            }
            else
            {
                // A cancelled picker still calls Cancel before EndAction.
                Cancel();
            }
        _exit:
            EndAction();
        }
        /// <summary>
        /// Computes insert points with a cursor relative to the origin, walking definitions grouped
        /// by ViewTypeName. LINQ GroupBy keeps groups in the order of their first appearance. In
        /// Horizontal layout each view moves the cursor right by its width plus spacing, and each
        /// group starts a new row below. In Vertical layout views stack downward and each group
        /// starts a new column. For example, widths of 100 and 200 with a spacing of 10 give
        /// cursors 0 and 110; the next group then starts at X 0, with Y lowered by the tallest
        /// height plus 10.
        /// </summary>
        private List<(LcViewDef view, Vector2 position)> CalculateViewPositions(
            List<LcViewDef> viewDefs,
            ViewInsertLayoutType layoutType,
            Vector2 basePosition,
            double horizontalSpacing,
            double verticalSpacing)
        {
            var viewPositions = new List<(LcViewDef, Vector2)>();
            // A null or empty input yields an empty list, not an exception.
            if (viewDefs == null || viewDefs.Count == 0)
                return viewPositions;

            // 起始位置
            double currentX = 0;
            double currentY = 0;

            foreach (var group in viewDefs.GroupBy(v => v.ViewTypeName))
            {
                foreach (var viewDef in group)
                {
                    // 计算当前视口的包围盒
                    var boundingBox = viewDef.GetBoundingBox();

                    // 宽和高
                    double width = boundingBox.Width;
                    double height = boundingBox.Height;

                    // 新插入点位置
                    Vector2 position = new Vector2(currentX, currentY);
                    // In vertical layout the cursor marks the view's top-left corner.
                    if (layoutType == ViewInsertLayoutType.Vertical)
                        position = new Vector2(currentX, currentY - height);
                    // Subtracting the bounding box minimum moves the view's lower-left corner onto
                    // that point, so every view is anchored by its extent rather than by
                    // its own origin. For example, with a cursor of (0,0), a min of (-200,-100)
                    // and a base of (1000,1000), the insert point is (1200,1100).
                    position = position.Sub(boundingBox.Min).Add(basePosition);

                    // 添加到列表
                    viewPositions.Add((viewDef, position));

                    // 更新位置
                    if (layoutType == ViewInsertLayoutType.Horizontal)
                    {
                        currentX += width + horizontalSpacing;
                    }
                    else if (layoutType == ViewInsertLayoutType.Vertical)
                    {
                        currentY = currentY - height - verticalSpacing;
                    }
                    else if (layoutType == ViewInsertLayoutType.FourGrid)
                    {
                        // The wrap test compares the relative currentX with two widths, so
                        // whether a row wraps does not depend on where the base point lies.
                        if (currentX >= 2 * width) // 假设两列
                        {
                            currentX = 0;
                            currentY = currentY + height + verticalSpacing;

                        }
                        else
                        {
                            currentX += width + horizontalSpacing;
                        }
                    }

                }
                // These maxima read the BoundingBox property of each definition, and only the
                // Horizontal and Vertical group wraps use them.
                double width_ = group.Max(v=>v.BoundingBox.Width);
                double height_ = group.Max(v=>v.BoundingBox.Height);
                //换行备用
                if (layoutType == ViewInsertLayoutType.Horizontal)
                {
                    currentX = 0;
                    currentY = currentY - height_ - verticalSpacing;
                }
                else if (layoutType == ViewInsertLayoutType.Vertical)
                {
                    currentX += width_ + horizontalSpacing;
                    currentY = 0;
                }

            }

            return viewPositions;
        }


        #region 剖切索引
        /// <summary>
        /// Works like the section overload but for section indexes. A DimSectIndex supplies its
        /// number, and any other IDimSect supplies "-1". It returns false when the dialog is
        /// cancelled or its result is not a detail view.
        /// </summary>
        private bool CreateDetailSection(IDimSect dimSectIndex)
        {
            var doc = this.docRt.Document;
            var building = doc.CurrentBuilding;

            var wnd = AppRuntime.UISystem.CreateWindow<ISectionViewControl>();
            wnd.Set(doc, null, (dimSectIndex as DimSectIndex)?.IndexNumber ?? "-1", "剖面详图");

            if (AppRuntime.UISystem.ShowDialog(wnd, docEditor.EidtorControl as IWindow) == LcDialogResult.OK)
            {
                var detailView = wnd.ViewDef as LcDetailViewDef;
                if (detailView == null)
                {
                    return false;
                }
                // The index is bound before Initilize, in the same order as for section views.
                detailView.DimSectIndex = dimSectIndex;
                detailView.Initilize(doc);
                doc.Blocks.Add(detailView);
                building.ViewDefineIds.Add(detailView.Id);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Opens one detail-section dialog for each selected IDimSect and ignores the individual
        /// results. It returns before StartAction when nothing suitable is selected.
        /// </summary>
        public async void RelateSecDim(string[] args)
        {
            //如果需要剖切平面图，选中剖切面
            var docRt = this.docRt;
            var dimSects = docRt.Action.SelectedElements.FindAll(e => e is IDimSect).Cast<IDimSect>().ToArray();
            if (dimSects.Length == 0)
            {
                commandCenter.WriteInfo("请先选中一个或多个剖切索引");
                return;
            }


            currExcuteName = "CreateDetailSection";
            StartAction();

            var doc = docRt.Document;

            foreach (var dimSect in dimSects)
            {
                CreateDetailSection(dimSect);
            }


            EndAction();
        }

        #endregion

        internal void ViewToSec(string[] args)
        {
            currExcuteName = "ViewToSec";
            StartAction();
            var viewRefs = this.docRt.Action.SelectedElements.OfType<LcViewRef>().ToArray();
            // Navigation needs exactly one selected view reference. With any other count,
            // the action ends without navigating.
            if (viewRefs.Count() == 1)
            {
                var view = viewRefs.FirstOrDefault();
                var detailView = view.Block as LcDetailViewDef;
                if (detailView != null) //在平立面上CTRL+F
                {
                    // The zoom box is a copy of the index's box, grown by 10 divided by the
                    // viewport scale; a scale of 2 adds 5 on each side. The index is then marked
                    // selected and changed so the refresh shows it.
                    vportRt.ResetZoom((detailView.DimSectIndex as LcElement).BoundingBox.Clone().ExpandByScalar(10 / vportRt.Viewport.Scale));
                    (detailView.DimSectIndex as LcElement).IsSelected = true;
                    (detailView.DimSectIndex as LcElement).IsSelectChange = true;
                }
                else
                {
                    // For a non-detail block, only a section view definition leads to its section
                    // symbol. Other block types just refresh.
                    var sectView = view.Block as LcSectionViewDef;
                    if (sectView != null)
                    {
                        vportRt.ResetZoom(sectView.DimSection.BoundingBox.Clone().ExpandByScalar(10 / vportRt.Viewport.Scale));
                        sectView.DimSection.IsSelected = true;
                        sectView.DimSection.IsSelectChange = true;
                    }
                }
                (docEditor as DrawingEditRuntime).RefreshControl();
            }
            EndAction();
        }


        /// <summary>
        /// Zooms from a single selected section index or section symbol to the one placed view
        /// reference that uses it. No match, or more than one, shows a warning. Other element types
        /// only trigger the refresh.
        /// </summary>
        public void SectToView(string[] args)
        {
            currExcuteName = "SectToView";
            StartAction();
            // The query is lazy, so each Where below enumerates the model space elements again.
            var list = this.docRt.Document.ModelSpace.Elements.OfType<LcViewRef>();
            // Only a single selected element is handled. Otherwise the action ends without
            // navigating, just as in ViewToSec.
            if (this.docRt.Action.SelectedElements.Count == 1)
            {

                var ele = this.docRt.Action.SelectedElements.FirstOrDefault();
                if (ele is DimSectIndex idm)//从剖切符号到视图
                {
                    // Matches detail-view references whose bound index equals the selected element
                    // under ==.
                    var Vie = list.Where(r => r.Block is LcDetailViewDef detailView && detailView.DimSectIndex == idm);
                    if (Vie.Count() == 1)
                        vportRt.ResetZoom(Vie.FirstOrDefault().BoundingBox.Clone().ExpandByScalar(10 / vportRt.Viewport.Scale));
                    else
                    {
                        AppRuntime.UISystem.ShowMessageBox("找不到视图或存在多个视图", "视图 - 无法定位", LcMessageBoxButtons.OK, LcMessageBoxIcon.Warning);
                    }
                }
                else //剖切符号
                {
                    // Reads the same single selected element again, this time testing it as a
                    // section symbol.
                    ele = this.docRt.Action.SelectedElements.FirstOrDefault();
                    if (ele is DimSectIon sec)//从剖切符号到视图
                    {
                        var Vie = list.Where(r => r.Block is LcSectionViewDef detailView && detailView.DimSection == sec);
                        if (Vie.Count() == 1)
                            vportRt.ResetZoom(Vie.FirstOrDefault().BoundingBox.Clone().ExpandByScalar(10 / vportRt.Viewport.Scale));
                        else
                            AppRuntime.UISystem.ShowMessageBox("找不到视图或存在多个视图", "视图 - 无法定位", LcMessageBoxButtons.OK, LcMessageBoxIcon.Warning);
                    }
                }
                (docEditor as DrawingEditRuntime).RefreshControl();
            }
            EndAction();
        }
    }
}
