/*
 * Prints the active drawing's elements through System.Drawing.Printing, after an interactive
 * printer setup in which the user may pick a rectangular or polygonal print area. ExecCreate shows
 * the setup dialog in a loop and collects picked points into ContourPoints, which DrawTemp
 * previews, then hands the area to the dialog; on OK it starts a progress window and returns. The
 * constructor ties print_doc's PrintPage event to print_page, which asks the dialog for one stored
 * setting per page and calls DrawElements to clip the page and send every element touching the
 * print window to a type-specific draw method. Every draw method brackets its work with BeginDraw
 * and EndDraw, which map world coordinates to page units through current_print_space, wcs_scale
 * and the offset fields. Each takes its pen from make_pen, which converts millimetre widths and
 * line-type dashes to page units. The window, scale and offset fields are read on every page but
 * are not assigned anywhere in this class.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// A single instance serves both the interactive pick and the later page rendering, so the
    /// ContourPoints and polyline_contour left by ExecCreate are exactly what DrawElements clips
    /// to.
    /// </summary>
    public class PrintAction : ElementAction
    {


        /// <summary>
        /// Each instance owns its own PrintDocument, and the constructor subscribes print_page to
        /// it, so every page requested from this document is rendered by this instance with its
        /// current field values.
        /// </summary>
        public PrintDocument print_doc = new System.Drawing.Printing.PrintDocument();
        /// <summary>
        /// Counts the pages already rendered in this print run. print_page compares it with
        /// FetchSettingsNum to decide whether a page gets drawn, and in this class it is only ever
        /// incremented.
        /// </summary>
        public int current_print_space_index = 0; //打印窗口打印数目
        /// <summary>
        /// The print window in world coordinates. Its X and Y are subtracted from every world point
        /// before scaling, in BeginDraw and in cal_clip_region, so that corner lands at the page
        /// origin; DrawElements also uses the window to decide which elements print.
        /// </summary>
        public RectangleF current_print_space = new RectangleF(0,0, 220, 307);//当前打印窗口
        /// <summary>
        /// Multiplies every world length into page units: coordinates in BeginDraw, cal_clip_region
        /// and the draw methods, font sizes in DrawText, and dash lengths in make_pen.
        /// </summary>
        public double wcs_scale ; // 绘图单位与世界坐标的缩放比 
        /// <summary>
        /// Added in page units after scaling, together with printable_offset_x, both in BeginDraw
        /// and in cal_clip_region, so drawing and clipping shift together.
        /// </summary>
        public double offset_x ; //偏移量x
        public double offset_y ; // //偏移量y
        /// <summary>
        /// Also added after scaling. cal_clip_region subtracts the Y sums from its already flipped
        /// points, while BeginDraw adds them inside its flipped system, so positive values move
        /// both the drawing and the clip up the page.
        /// </summary>
        public double printable_offset_x;//可打印区域的偏移量
        public double printable_offset_y;
        /// <summary>
        /// Read by ExecCreate when the dialog returns Yes: an area pick starts only while this is
        /// true. ExecCreate clears it after each pick, so another pick needs it set again before
        /// the dialog closes with Yes.
        /// </summary>
        public bool need_print_area;
        /// <summary>
        /// Chooses the pick mode in ExecCreate (polygon when true, two-corner rectangle when
        /// false), the preview style in DrawTemp, and whether DrawElements intersects the page clip
        /// with ContourPoints.
        /// </summary>
        public bool polyline_contour; // 多边形打印

        /// <summary>
        /// Kept in a field because print_page, make_pen and DrawText query it on every page for
        /// settings and styled pens, long after ExecCreate created it.
        /// </summary>
        IPrinterSetup print_dialog;
        /// <summary>
        /// Null until ExecCreate starts printing; DrawElements reports per-element progress only
        /// when it is set.
        /// </summary>
        IPrinterProgress print_progress;

        /// <summary>
        /// Static and replaced by every constructor call. Index 0 holds the prompts for the
        /// rectangle pick and index 1 those for the polygon pick; ExecCreate selects them by index,
        /// since both share one Name.
        /// </summary>
        public static LcCreateMethod[] CreateMethods;

        /// <summary>
        /// Bounds of the polygon picked so far. It is reset together with the contour at each
        /// first-point prompt, grown with every accepted point, and then turned into the rectangle
        /// sent to the dialog.
        /// </summary>
        Box2 polyline_bound = new Box2(null,null);

        /// <summary>
        /// World-space points of the current pick. ExecCreate fills it, DrawTemp previews it, and
        /// DrawElements clips to it in polygon mode when it holds at least three points.
        /// </summary>
        List<Vector2> ContourPoints = new List<Vector2>();
        Region ClipPrintable = new Region();
        Region ClipViewport = new Region();
        Region ClipBlock = new Region();
        Region ClipCurrent = new Region();
        Region ClipSave = new Region();

        public static string CommandName = "";

        protected PrintAction()
        {
            
        }
        /// <summary>
        /// Besides subscribing the page handler, this rebuilds the shared static CreateMethods, so
        /// every new instance resets the prompts used by all instances.
        /// </summary>
        public PrintAction(IDocumentEditor docEditor) : base(docEditor)
        {
            
            print_doc.PrintPage += new PrintPageEventHandler(print_page);

            this.commandCtrl.WriteInfo("命令：Plot");

            CreateMethods = new LcCreateMethod[2];
            CreateMethods[0] = new LcCreateMethod()
            {
                Name = "CreatePrintArea",
                Description = "选取打印区域",
                Steps = new[] {
                    new LcCreateStep(){Name="Step0", Options="PLOT指定起点:"},
                    new LcCreateStep(){Name="Step1", Options="PLOT下一个点:"},
                }
            };
            CreateMethods[1] = new LcCreateMethod()
            {
                Name = "CreatePrintArea",
                Description = "选取打印区域多边形",
                Steps = new[] {
                    new LcCreateStep(){Name="Step0", Options="PLOT指定起点:"},
                    new LcCreateStep(){Name="Step1", Options="PLOT下一个点，输入G结束:"},
                }
            };

        }

        #region initilize

        internal static void Initilize()
        {
        }
        
        /// <summary>
        /// Both inputers are replaced at the start of every area pick. DrawTemp reads PointInputer
        /// for the cursor position and uses the null-conditional operator, because no inputer
        /// exists before the first pick.
        /// </summary>
        CmdTextInputer CmdTextInputer { get; set; }
        PointInputer PointInputer { get; set; }
        #endregion

        #region 打印

        // 多边形打印边框
        private GraphicsPath cal_clip_region(PrintPageEventArgs e, List<Vector2> points)
        {
            // Builds a closed outline in page units for a world-space polygon, using the same
            // mapping as BeginDraw with the Y axis already flipped, so the resulting Region lines
            // up with drawn elements when no transform is active, as after EndDraw.
            GraphicsPath pressPath = new GraphicsPath();
            // Fewer than three points cannot enclose an area, so null is returned. Callers pass
            // the result straight into the Region constructor.
            if (points.Count < 3)
            {
                return null;
            }
            // Only the printable height is used, to flip Y; GetPrintableArea swaps width and
            // height in landscape, so this height matches the one BeginDraw uses.
            var rf = GetPrintableArea(e);
            pressPath.StartFigure();
            for (int i = 0; i < points.Count; i++)
            {

                Vector2 v0 = points[i];
                // The modulo wraps the last point back to the first, so n points give n edges and
                // the outline is already closed before CloseFigure.
                Vector2 v1 = points[(i + 1) % points.Count];

                // Maps world points to page points the same way BeginDraw does, then flips Y by
                // subtracting from the printable height. The X offset is added as in BeginDraw,
                // and the Y offset is subtracted because Y is flipped.
                var p0 = new PointF((float)((v0.X - current_print_space.X) * wcs_scale)
                    , rf.Height - (float)((v0.Y - current_print_space.Y) * wcs_scale));
                var p1 = new PointF((float)((v1.X - current_print_space.X) * wcs_scale)
                    , rf.Height - (float)((v1.Y - current_print_space.Y) * wcs_scale));

                // Example: world point (10, 20), print window origin (0, 0), wcs_scale 2,
                // printable height 800 and both offset sums 5 give (20, 760) before the offsets
                // and (25, 755) after them.
                var ox = (float)(offset_x + printable_offset_x);
                var oy = (float)(offset_y + printable_offset_y);
                p0.X += ox;
                p0.Y -= oy;
                p1.X += ox;
                p1.Y -= oy;
                pressPath.AddLine(p0, p1);

            }
            pressPath.CloseFigure();
            return pressPath;

        }
        // 以选定窗口作为打印边框
        public RectangleF set_print_window(Vector2 p0, Vector2 p1)
        {
            // Orders the two corners by axis so the rectangle has non-negative width and height
            // whatever order they were picked in. Example: (5, 8) and (1, 2) give X 1, Y 2, width
            // 4 and height 6.
            var xmax = (float)Math.Max(p0.X, p1.X);
            var ymax = (float)Math.Max(p0.Y, p1.Y);
            var xmin = (float)Math.Min(p0.X, p1.X);
            var ymin = (float)Math.Min(p0.Y, p1.Y);

            return new RectangleF(xmin, ymin, xmax - xmin, ymax - ymin);
        }

        /// <summary>
        /// Being async void, this hands control back to its caller at the first awaited point pick
        /// and offers no task to wait on; the rest of the dialog loop continues as the user's input
        /// arrives.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            // 启动设置
            print_dialog = (IPrinterSetup)AppRuntime.UISystem.CreateWindow("PrinterDlg", new[] { this });
            // The dialog is created once per command with this action as an argument, and its
            // result drives the loop below.
            var dlgRes = AppRuntime.UISystem.ShowDialog(print_dialog, null);

            // The dialog reopens after each area pick. OK prints and leaves, Yes with
            // need_print_area picks an area, and any other result ends the command.
            while (true)
            {
                // 直接打印
                if (dlgRes == LcDialogResult.OK)
                {
                    // 打印进度框
                    print_progress = (IPrinterProgress)AppRuntime.UISystem.CreateWindow("PrinterProgress", new[] { this });
                    // This method does not call print_doc.Print itself; after starting the
                    // progress window it returns, which ends the command loop.
                    print_progress.Start();
                    return;
                }
                // 添加打印区域
                if (dlgRes == LcDialogResult.Yes && need_print_area)
                {
                    // StartCreating is matched by the EndCreating below on every path, including a
                    // right-click cancel, because a cancel only breaks out of the inner loops.
                    this.StartCreating();
                    // Fresh inputers are made for every pick round, and DrawTemp picks up the new
                    // PointInputer at once.
                    this.CmdTextInputer = new CmdTextInputer(docEditor);
                    this.PointInputer =
                        new PointInputer(docEditor);

                    // 两个坐标记录
                    Vector2 p0 = null, p1 = null;
                    LcCreateMethod curMethod;
                    bool cancelled = false;
                    if (this.polyline_contour)
                    {
                        curMethod = CreateMethods[1];
                        #region 初始化打印区域

                        while (true)
                        {
                            //开始
                            var curStep = curMethod.Steps[0];
                            // Each prompt awaits one input. A picked point arrives in ValueX and
                            // typed text in Option; a null result or the inputer's cancel flag is
                            // treated as a right-click.
                            InputResult step0Result = await this.PointInputer.Execute(curStep.Options);
                            // The contour and its bounds are reset on every first-point attempt,
                            // so an earlier pick does not leak into the new polygon.
                            ContourPoints.Clear();
                            polyline_bound.MakeEmpty();

                            if (this.PointInputer.isCancelled || step0Result == null) // 右击 
                            {
                                // After a cancel, the cancelled flag skips all later steps of this
                                // branch, but flow still reaches EndCreating and the dialog is
                                // shown again rather than the command ending.
                                Cancel();
                                cancelled = true;
                                break;
                            }
                            if (step0Result.ValueX != null)
                            {
                                p0 = (Vector2)step0Result.ValueX;
                                break;
                            }
                            // Numeric option text is accepted without a message, and the prompt
                            // repeats.
                            if (!Int32.TryParse(step0Result.Option, out _))
                            {
                                commandCenter.WriteInfo("点无效。");
                            }
                        }

                        if (!cancelled)
                        {
                            ContourPoints.Add(p0);
                            polyline_bound.ExpandByPoint(p0);

                            // Points are accepted until the user types G or cancels. Every point
                            // is appended to ContourPoints and folded into polyline_bound, which
                            // lets DrawTemp show the growing outline.
                            while (true)
                            {
                                var curStep2 = curMethod.Steps[1];
                                InputResult step1Result = await this.PointInputer.Execute(curStep2.Options);

                                if (this.PointInputer.isCancelled || step1Result == null)
                                {
                                    Cancel();
                                    cancelled = true;
                                    break;
                                }
                                if (step1Result.ValueX != null)
                                {
                                    p1 = (Vector2)step1Result.ValueX;
                                    ContourPoints.Add(p1);
                                    polyline_bound.ExpandByPoint(p1);
                                    continue;
                                }
                                //多段线添加结束标志
                                if (step1Result.Option != null && step1Result.Option.ToUpper() == "G")
                                {
                                    break;
                                }
                                if (!Int32.TryParse(step1Result.Option, out _))
                                {
                                    commandCenter.WriteInfo("点无效。");
                                }
                            }

                            if (!cancelled)
                            {
                                // The polygon is sent to the dialog as its bounding rectangle. The
                                // polygon itself is still used later for clipping through
                                // ContourPoints.
                                var printarea = set_print_window(polyline_bound.LeftBottom, polyline_bound.RightTop);
                                print_dialog.SetPrintWindow(printarea);
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        // Rectangle mode takes exactly two points with the same prompts, but stops
                        // after the second point instead of waiting for G.
                        curMethod = CreateMethods[0];
                        #region 矩形框

                        while (true)
                        {
                            //开始
                            var curStep3 = curMethod.Steps[0];
                            InputResult step0Result2 = await this.PointInputer.Execute(curStep3.Options);
                            // polyline_bound is not reset here because this branch never reads it.
                            ContourPoints.Clear();

                            if (this.PointInputer.isCancelled || step0Result2 == null) // 右击 
                            {
                                Cancel();
                                cancelled = true;
                                break;
                            }
                            if (step0Result2.ValueX != null)
                            {
                                p0 = (Vector2)step0Result2.ValueX;
                                break;
                            }
                            if (!Int32.TryParse(step0Result2.Option, out _))
                            {
                                commandCenter.WriteInfo("点无效。");
                            }
                        }

                        if (!cancelled)
                        {
                            // Storing the first corner lets DrawTemp preview the rubber-band
                            // rectangle while the second corner is awaited.
                            ContourPoints.Add(p0);

                            while (true)
                            {
                                var curStep4 = curMethod.Steps[1];
                                InputResult step1Result2 = await this.PointInputer.Execute(curStep4.Options);

                                if (this.PointInputer.isCancelled || step1Result2 == null)
                                {
                                    Cancel();
                                    cancelled = true;
                                    break;
                                }
                                if (step1Result2.ValueX != null)
                                {
                                    p1 = (Vector2)step1Result2.ValueX;
                                    break;
                                }
                                if (!Int32.TryParse(step1Result2.Option, out _))
                                {
                                    commandCenter.WriteInfo("点无效。");
                                }
                            }

                            if (!cancelled)
                            {
                                // After the second corner ContourPoints holds two points; DrawTemp
                                // then shows nothing in rectangle mode, and DrawElements ignores
                                // ContourPoints outside polygon mode.
                                ContourPoints.Add(p1);
                                var printarea2 = set_print_window(p0, p1);
                                print_dialog.SetPrintWindow(printarea2);
                            }
                        }
                        #endregion
                    }

                    // Runs after both branches, whether the pick finished or was cancelled.
                    this.EndCreating();
                    
                    // The flag is cleared so that another Yes result without a new request ends
                    // the loop instead of picking again.
                    need_print_area = false;
                    curMethod = null;
                    p0 = null;
                }
                else
                {
                    // Any result other than OK, or Yes while need_print_area is false, ends the
                    // command without printing.
                    return;
                }
                // The same dialog object is shown again, so any window set by SetPrintWindow above
                // has been handed to it before it reappears.
                dlgRes = AppRuntime.UISystem.ShowDialog(print_dialog, null);
            }

        }
        /// <summary>
        /// Draws the live preview during an area pick, reading ContourPoints and the current cursor
        /// position from PointInputer.
        /// </summary>
        public override void DrawTemp(ThreeJs4Net.LcCanvas2d canvas)
        {
            if (polyline_contour)
            {
                // Nothing is previewed before the first point has been picked.
                if (ContourPoints.Count == 0) return;
                ThreeJs4Net.LcPaint contourPaint = ThreeJs4Net.LcPaint.Default;

                var mousePos = this.PointInputer?.InputP;

                if (ContourPoints.Count == 1)
                {
                    // With one point, only a rubber-band line from that point to the cursor is
                    // shown.
                    canvas.DrawLine(contourPaint, ContourPoints[0], mousePos);
                }
                else
                {
                    // Consecutive picked points are joined in order, so n points give n - 1 fixed
                    // edges plus the two edges to the cursor drawn below.
                    for (int i = 1; i < ContourPoints.Count; i++)
                    {
                        var p0 = ContourPoints[i - 1];
                        var p1 = ContourPoints[i];
                        canvas.DrawLine(contourPaint, p0, p1);
                    }
                    // While picking, both the first and the last point are joined to the cursor,
                    // so the outline previews as closed.
                    canvas.DrawLine(contourPaint, ContourPoints[0], mousePos);
                    canvas.DrawLine(contourPaint, ContourPoints.Last(), mousePos);
                }

            }
            else
            {
                // The rectangle preview runs only while exactly one corner is stored; after the
                // second pick the list holds two points and nothing is drawn.
                if (ContourPoints.Count == 1)
                {
                    var p0 = ContourPoints.First();
                    var p1 = this.PointInputer?.InputP;
                    // A rectangle is previewed from the first pick and the cursor. Corners are
                    // ordered by min and max, so it works in any drag direction.
                    var pl = new Vector2(Math.Min(p0.X, p1.X), Math.Max(p0.Y, p1.Y));
                    var pr = new Vector2(Math.Max(p0.X, p1.X), Math.Min(p0.Y, p1.Y));
                    // pm0 and pm1 are the remaining two corners, so the four lines trace pl, pm0,
                    // pr, pm1 and back to pl.
                    var pm0 = new Vector2(pr.X, pl.Y);
                    var pm1 = new Vector2(pl.X, pr.Y);
                    canvas.DrawLine(Constants.DraggingPen, pl, pm0);
                    canvas.DrawLine(Constants.DraggingPen, pm0, pr);
                    canvas.DrawLine(Constants.DraggingPen, pr, pm1);
                    canvas.DrawLine(Constants.DraggingPen, pm1, pl);

                }
            }
        }
        /// <summary>
        /// Color.FromArgb(int) reads the value as 0xAARRGGBB, so the top byte of the element's
        /// colour value becomes the alpha channel of the printed colour.
        /// </summary>
        private System.Drawing.Color get_print_color(LcElement ele)
        {
            return System.Drawing.Color.FromArgb((int)ele.GetColorValue());
        }
        /// <summary>
        /// The weight stays in millimetres here; make_pen and DrawText convert it to page units
        /// with MMtoDots after the dialog has styled the pen.
        /// </summary>
        private float get_print_line_width(LcElement ele)
        {
            return GetLineType(ele.LineWeight);// 毫米单位
        }
        /// <summary>
        /// Registered on print_doc.PrintPage, so it runs once for every page the print system asks
        /// for, with HasMorePages deciding whether another call follows.
        /// </summary>
        private void print_page(object sender, PrintPageEventArgs e)
        {
            // Each PrintPage call prints one stored setting by index. FetchSettings returns a
            // negative value to abort, zero when this is the last page, and a positive value when
            // more pages follow.
            var print_num = print_dialog.FetchSettingsNum();
            // Once every stored setting has been used, the index is no longer below the count, and
            // the page ends without drawing and without requesting more.
            if (current_print_space_index < print_num)
            {
                // Called before any drawing, with the index of the page about to print, so
                // HasMorePages is settled first.
                var hasmore = print_dialog.FetchSettings(current_print_space_index);
                if (hasmore < 0)
                {
                    // On an abort nothing is drawn, and HasMorePages keeps the false value a
                    // PrintPageEventArgs starts with, so no further page is requested; the index
                    // is not advanced either.
                    return;
                }
                else if (hasmore == 0)
                {
                    e.HasMorePages = false;
                }
                else
                {
                    e.HasMorePages = true;
                }

                var g = e.Graphics;
                var page_settings = e.PageSettings;
                var argspagebound = e.PageBounds;
                var argsmarginbound = e.MarginBounds;
                var argsprintarea = e.PageSettings.PrintableArea;
                var vph = vportRt.Viewport.Height;
                var vpw = vportRt.Viewport.Width;
                Console.WriteLine("args page bounds: " + argspagebound);
                Console.WriteLine("args printable area: " + page_settings.PrintableArea);

                // The index is advanced before drawing, so the page percentage passed to
                // DrawElements reports this page as done. For example, page 2 of 4 reports 50.
                current_print_space_index++;
                // Integer division: page 1 of 3 reports 100 / 3 = 33, and the last page reports
                // 100.
                this.DrawElements(e, current_print_space_index * 100 / print_num);
            }
            else
            {
                e.HasMorePages = false;
            }

        }
        /// <summary>
        /// Both cal_clip_region and BeginDraw take the page height from here, so clip outlines and
        /// drawn elements use the same flip line in either orientation.
        /// </summary>
        private RectangleF GetPrintableArea(PrintPageEventArgs e)
        {
            var draw_rt = e.PageSettings.PrintableArea;

            if (e.PageSettings.Landscape)
            {
                // In landscape the printable area is still reported in portrait orientation, so
                // width and height are swapped here. The X and Y margins are kept as they are.
                draw_rt = new RectangleF(draw_rt.X, draw_rt.Y, draw_rt.Height, draw_rt.Width);
            }

            return draw_rt;
        }
        /// <summary>
        /// Clips the page to the print window, then draws every active element whose bounds touch
        /// it, reporting progress per element. The task argument is the page percentage passed
        /// through to the progress window.
        /// </summary>
        private void DrawElements(PrintPageEventArgs e, int task)
        {
            var page_settings = e.PageSettings;
            var g = e.Graphics;
        
            // The corners come from the RectangleF's Top and Bottom, which are Y and Y + Height,
            // so they form the world-space window that cal_clip_region flips to page space. With
            // four points, this list never gets a null path back.
            List<Vector2> box_print = new List<Vector2>()
            {
                new Vector2(current_print_space.Left, current_print_space.Top),
                new Vector2(current_print_space.Right, current_print_space.Top),
                new Vector2(current_print_space.Right, current_print_space.Bottom),
                new Vector2(current_print_space.Left, current_print_space.Bottom)
            };
            // The page is always clipped to the print window. In polygon mode it is also
            // intersected with the picked contour, so elements outside the polygon are cut away.
            var clippath = new Region(cal_clip_region(e, box_print));
            // The count check keeps cal_clip_region from returning null for a contour too small to
            // enclose an area, so a short polygon pick falls back to clipping by the window alone.
            if(polyline_contour && ContourPoints.Count >= 3)
            {
                var clippath2 = new Region(cal_clip_region(e, ContourPoints));
                clippath.Intersect(clippath2);
            }
        
            // The clip stays on the Graphics for the rest of the page; DrawBlockRef narrows a copy
            // of it and restores it afterwards.
            g.Clip = clippath;

            // 计算有效图元数量

            Box2 print_area_wcs = new Box2(new Vector2(current_print_space.X, current_print_space.Y) , current_print_space.Width, current_print_space.Height);
            int valid_num = 0;
            // The first pass counts only elements that touch the window, so progress percentages
            // have a denominator. With no such elements nothing is drawn, and the clip is left
            // set.
            foreach (var ele in vportRt.ActiveElementSet.Elements)
            {
                // The drawing loop below repeats exactly this test, so cur_curve never exceeds
                // valid_num.
                if (print_area_wcs.ContainsBox(ele.BoundingBox) || ele.BoundingBox.IntersectsBox(print_area_wcs))
                {
                    valid_num++;
                }
            }
            if (valid_num == 0)
            {
                return;
            }
            var cur_curve = 0;
            foreach (var ele in vportRt.ActiveElementSet.Elements)
            {
                if (print_area_wcs.ContainsBox(ele.BoundingBox) || ele.BoundingBox.IntersectsBox(print_area_wcs))
                {
                    // Each element takes the first branch whose type test matches, so if one
                    // listed type derives from another, the branch listed earlier wins. LcPoint
                    // elements draw nothing but still count for progress, and unmatched types fall
                    // through to DrawDefaultCurve2ds.
                    if(ele is LcPoint)
                    {
                        // nothing to do
                    }
                    else if(ele is LcBlockRef)
                    {
                        var blockRef = ele as LcBlockRef;
                        if (blockRef == null)
                        {
                            continue;
                        }
                        // Block references are expanded member by member through DrawBlockRef,
                        // which also handles nested references and the block's clip boundary.
                        DrawBlockRef(e, blockRef);
                    }
                    else if (ele is LcHatch)
                    {
                        var hatchEle = ele as LcHatch;
                        if (hatchEle == null)
                        {
                            continue;
                        }
                        DrawHatch(e, hatchEle);
                    }
                    else if (ele is LcLine)
                    {
                        var line = ele as LcLine;
                        if (line == null)
                        {
                            continue;
                        }
                        DrawLine(e, line);
                    }
                    else if (ele is LcPolyLine)
                    {
                        var polyline = ele as LcPolyLine;
                        if (polyline == null)
                        {
                            continue;
                        }
                        DrawPolyline(e, polyline);
                    }
                    else if (ele is LcCircle)
                    {
                        var curve = ele as LcCircle;
                        if (curve == null)
                        {
                            continue;
                        }
                        DrawCircle(e, curve);
                    }
                    else if (ele is LcArc)
                    {
                        var arc = ele as LcArc;
                        if (arc == null)
                        {
                            continue;
                        }
        
                        DrawArc(e, arc);
                    }
                    else if (ele is LcEllipse)
                    {
                        var ellipse = ele as LcEllipse;
                        if (ellipse == null)
                        {
                            continue;
                        }
        
                        DrawEllipse(e, ellipse);
                    }
                    else if (ele is LcText)
                    {
                        var text = ele as LcText;
                        if (text == null)
                        {
                            continue;
                        }
        
                        DrawText(e, text);
                    }
                    else if (ele is DimRotated)
                    {
                        var dimRotated = ele as DimRotated;
                        if (dimRotated == null)
                        {
                            continue;
                        }
        
                        DrawDimrotate(e, dimRotated);
        
                    }
                    else if (ele is DimAngular)
                    {
                        var dimangle = ele as DimAngular;
                        if (dimangle == null)
                        {
                            continue;
                        }
                        DrawDimAngularArc(e, dimangle);
                    }
                    else if (ele is DimAligned)
                    {
                        var dim = ele as DimAligned;
                        if (dim == null)
                        {
                            continue;
                        }
        
                        DrawDimAligned(e, dim);
                    }
                    else if (ele is DimArc)
                    {
                        var dimArc = ele as DimArc;
                        if (dimArc == null)
                        {
                            continue;
                        }
                        DrawDimArc(e, dimArc);
                    }
                    else if (ele is DimDiametric)
                    {
                        var dimDiameter = ele as DimDiametric;
                        if (dimDiameter == null)
                        {
                            continue;
                        }
                        DrawDimDiametric(e, dimDiameter);
                    }
                    else if (ele is DimRadial)
                    {
                        var dimRadial = ele as DimRadial;
                        if (dimRadial == null)
                        {
                            continue;
                        }
                        DrawDimRadial(e, dimRadial);
                    }
                    else if (ele is DimRadialLarge)
                    {
                        var dimRadialLarge = ele as DimRadialLarge;
                        if (dimRadialLarge == null)
                        {
                            continue;
                        }
                        DrawDimRadialLarge(e, dimRadialLarge);
                    }
                    else if (ele is DimOrdinate)
                    {
                        var dim = ele as DimOrdinate;
                        if (dim == null)
                        {
                            continue;
                        }
                        DrawDimOrdinate(e, dim);
                    }
                    else if (ele is IComponentInstance)
                    {
                        var comp_ins = ele as IComponentInstance;
                        if (comp_ins == null)
                        {
                            continue;
                        }
                        // The element is passed along with its component view, so every shape is
                        // drawn with the element's own colour, weight and line type.
                        DrawDirectComponents(e, comp_ins, ele);
                    }
                    else
                    {
                        // Any other element prints through its generic curve representation.
                        DrawDefaultCurve2ds(e, ele);
                        
                    }

                    if(print_progress != null)
                    {
                        // Progress is taken before cur_curve is incremented, so it runs from 0 up
                        // to (n-1)/n and never reports 100 for an element.
                        var t1 = 100 * cur_curve / valid_num;
                        print_progress.Report(t1, task);
                    }
                    cur_curve++;

                }
            }
        
        }

        
        //draw element type
        private void BeginDraw(PrintPageEventArgs e, double originx, double originy)
        {
            // Example: element origin (110, 50), window origin (100, 40), wcs_scale 2, zero
            // offsets and printable height 1000 put the local origin at (20, 20) in flipped space,
            // which is page point (20, 980).
            var g = e.Graphics;
            // Puts the origin at the bottom of the printable area and inverts Y, so drawing Y runs
            // upward as it does in world coordinates. The last translate then moves to the element
            // origin, measured relative to the print window, scaled, and offset.
            g.TranslateTransform(0,  GetPrintableArea(e).Height);
            g.ScaleTransform(1, -1);
            // Each element draws relative to this origin, so its own coordinates stay small in
            // float precision. EndDraw resets the whole transform, so every BeginDraw needs a
            // matching EndDraw.
            g.TranslateTransform((float)((originx - current_print_space.X) * wcs_scale + offset_x + printable_offset_x)
                                        ,  (float)((originy - current_print_space.Y) * wcs_scale + offset_y + printable_offset_y));
        }
        /// <summary>
        /// ResetTransform restores the identity, not whatever transform was active before
        /// BeginDraw, so BeginDraw calls cannot be nested.
        /// </summary>
        private void EndDraw(PrintPageEventArgs e)
        {
            var g = e.Graphics;
            g.ResetTransform();
        }

        /// <summary>
        /// Divides by 0.254 because one hundredth of an inch, the default GDI+ printer page unit,
        /// is 0.254 mm. Example: a 0.5 mm weight becomes about 1.97 units. The result depends only
        /// on mm.
        /// </summary>
        private float MMtoDots(PrintPageEventArgs e, float mm)
        {
            return mm / 0.254f;
        }

        /// <summary>
        /// Returns dash and gap lengths as positive numbers in line-type units, or an empty list
        /// when the element has no line type or its pattern contains a bracketed part. Example:
        /// descriptors A, 0.5 and -0.25 give [0.5, 0.25].
        /// </summary>
        private List<float> get_dash_pattern(LcElement ele)
        {
            List<float> res = new List<float>();
            var cur_linetype = ele.GetLineType();
            if (cur_linetype != null)
            {
                Console.WriteLine(cur_linetype.Name);
                var rets = cur_linetype.Definition.Descriptors;
                // The bracket scan runs over all descriptors before any parsing, so a bracket
                // anywhere in the pattern empties it.
                foreach (var ret in rets)
                {
                    // A descriptor containing "[" is treated as an embedded shape or text. Such
                    // line types get an empty pattern, so they print solid rather than reading
                    // only part of the pattern.
                    if (ret.Contains("["))
                    {
                        return res;
                    }
                }
                foreach (var ret in rets)
                {
                
                    // "A" is an alignment flag, not a length, so it is skipped. Every other
                    // descriptor must parse as a float, or float.Parse throws.
                    if (ret == "A")
                    {
                        continue;
                    }
                    var val = float.Parse(ret);
                    // Gaps are stored as negative numbers. Only the magnitudes are kept here, and
                    // the sign is dropped because the pattern alternates dash and gap.
                    res.Add(val > 0 ? val : -val);
                }
                return res;
            }
            return res;

        }

        /// <summary>
        /// Builds the pen for one element. It takes colour and millimetre weight from the element,
        /// sets join and caps only where a value is given (null keeps the Pen default), adds the
        /// line-type dashes, then applies the dialog's styling and converts to page units.
        /// </summary>
        private Pen make_pen(PrintPageEventArgs e, LcElement ele, LineJoin? linejoin, LineCap? startcap, LineCap? endcap, DashCap? dashcap)
        {
            Pen rawpen = new Pen(get_print_color(ele), get_print_line_width(ele));

            if (linejoin.HasValue)
            {
                rawpen.LineJoin = linejoin.Value;
            }
            if (startcap.HasValue)
            {
                rawpen.StartCap = startcap.Value;
            }
            if (endcap.HasValue)
            {
                rawpen.EndCap = endcap.Value;
            }
            if (dashcap.HasValue)
            {
                rawpen.DashCap = dashcap.Value;
            }

            var dash_pattern = get_dash_pattern(ele);
            // An empty pattern leaves the pen solid. Assigning a DashPattern also switches a GDI+
            // pen to DashStyle.Custom, which the check below looks for.
            if (dash_pattern != null && dash_pattern.Count > 0)
            {
                rawpen.DashPattern = dash_pattern.ToArray();
            }

            // The dialog may replace colour, width or dash style, so the conversion to dots below
            // acts on the styled width, not the element's own width.
            Pen pen = print_dialog.GetStyledPen(rawpen);
            //mm to dot
            pen.Width = MMtoDots(e, pen.Width); 
            // A width of zero means the thinnest possible pen. It is forced to 1 so that
            // zero-weight lines still print and the dash division below never divides by zero.
            if (pen.Width == 0)
            {
                pen.Width = 1;
            }
            if (pen.DashStyle == DashStyle.Custom && pen.DashPattern != null
                && pen.DashPattern.Count() > 0)
            {

                //预定义
                float[] origin_settings = pen.DashPattern;
                //坐标轴参考  page unit mm
                if (pen.DashStyle == DashStyle.Dash)
                {
                    origin_settings = new float[] { 0.5f, -0.25f };
                }
                else if (pen.DashStyle == DashStyle.DashDot)
                {
                    origin_settings = new float[] { 0.5f, -0.25f, 0.0f, -0.25f };
                }
                else if (pen.DashStyle == DashStyle.Dot)
                {
                    origin_settings = new float[] { 0.0f, -0.25f };
                }

                // Built in pairs, so the final pattern always has an even number of entries.
                List<float> page_dash_setting = new List<float>();
                // Dash entries are taken in pairs of dash and gap. An odd-length pattern reuses
                // its last dash as the final gap, so {4, -2, 1} becomes dash 4, gap 2, dash 1, gap
                // 1.
                for (int settings = 0; settings < origin_settings.Count(); settings += 2)
                {
                    var dash = origin_settings[settings];
                    var gap = 0.0f;
                    if (settings + 1 == origin_settings.Count())
                    {
                        gap = dash;
                    }
                    else
                    {
                        gap = origin_settings[settings + 1] > 0.0f ? origin_settings[settings + 1] : -origin_settings[settings + 1];
                    }
                    // GDI+ scales a DashPattern by the pen width, so dividing by the width first
                    // keeps the printed dash length independent of line weight. With a width of 2
                    // dots, a wcs_scale of 3 and a dash of 4, the result is 4 / 2 * 3 = 6.
                    dash = dash / pen.Width;
                    gap = gap / pen.Width;
                    // Zero or negative entries are raised to 0.1, because zero-length dashes or
                    // gaps are not accepted by a GDI+ dash pattern. A zero-length dot from the
                    // line type becomes a short dash.
                    if (dash <= 1e-6)
                    {
                        dash = 0.1f;
                    }
                    if (gap <= 1e-6)
                    {
                        gap = 0.1f;
                    }
                    // Scaling by wcs_scale makes dash lengths follow the drawing scale, like the
                    // geometry they decorate.
                    page_dash_setting.Add(dash * (float)this.wcs_scale);
                    page_dash_setting.Add(gap * (float)this.wcs_scale);
                }
                pen.DashPattern = page_dash_setting.ToArray();
            }


            return pen;
        }

        
        //draw
        private void DrawDefaultCurve2ds(PrintPageEventArgs e,LcElement ele)
        {

            // Prefers the element's list of curves; an empty list falls back to its single curve,
            // and a null list prints nothing.
            var borders = ele.GetCurves();
            if (borders == null)
            {
                return;
            }
            if (borders.Count() == 0)
            {
                var border = ele.GetCurve();
                if (border != null)
                {
                    DrawCurve2d(e, border,ele);
                    return;
                }
            }
            else
            {
                foreach (var border in borders)
                {
                    DrawCurve2d(e, border, ele);
                }
            }
        }
        private void DrawDirectComponents(PrintPageEventArgs e, IComponentInstance ele,LcElement lcele)
        {
            // Every curve of every shape group is drawn in order, each as its own separate path.
            foreach (var curve_group in ele.GetShapesToDraw())
            {
                foreach (var border in curve_group.Curve2ds)
                {

                    DrawCurve2d(e, border,lcele);
                }
            }

        }

        private void DrawCurve2d(PrintPageEventArgs e, Curve2d curve,LcElement ele)
        {
            // Only lines, polylines, arcs and circles are recognised; any other curve type prints
            // nothing.
            if (curve is Line2d line)
            {
                DrawLine(e, line.Start, line.End, ele);
            }
            else if (curve is Polyline2d polyline)
            {
                DrawPolyline(e, polyline.Curve2ds,polyline.IsClosed,ele);
            }
            else if (curve is Arc2d arc)
            {
                // Radians are converted to GDI+ degrees. The sweep is the arc's signed MoveAngle, so
                // an arc crossing zero keeps its own span; there is no sign flip as for LcArc.
                var sa = arc.StartAngle * 180/Math.PI;
                var ma = arc.MoveAngle * 180 / Math.PI;
                var sp = arc.Startp;
                var mp = arc.Endp;
                var cp = arc.Midp;
                // Passes the centre, the radius and both angles in degrees to the angle-based
                // DrawArc overload.
                DrawArc(e, arc.Center, arc.Radius,  sa, ma, ele);
            }
            else if (curve is Circle2d circle)
            {
                DrawCircle(e, circle.Center, circle.Radius, ele);
            }
        }
        /// <summary>
        /// The line is drawn from the local origin at its start point to its scaled delta. Example:
        /// start (110, 50), end (113, 54) and wcs_scale 2 give a line from (0, 0) to (6, 8).
        /// </summary>
        private void DrawLine(PrintPageEventArgs e, Vector2 start, Vector2 end, LcElement ele)
        {
            var g = e.Graphics;
            var start_pt_in_draw_unit = start;
            var moveDelta = (end - start);

            this.BeginDraw(e, start_pt_in_draw_unit.X, start_pt_in_draw_unit.Y);
            Pen pen = this.make_pen(e, ele, LineJoin.Round, LineCap.Round, LineCap.Round, DashCap.Round);
            g.DrawLine(pen, 0.0f, 0.0f, (float)((moveDelta.X) * wcs_scale), (float)((moveDelta.Y) * wcs_scale));
            pen.Dispose();
            this.EndDraw(e);
        }
        /// <summary>
        /// Draws one member of a block with the block reference's matrix applied.
        /// </summary>
        private void DrawLcElement(PrintPageEventArgs e, LcElement rawele, Matrix3 mat)
        {
            // Block members are cloned before the matrix is applied, so the block definition
            // shared by other references is not modified.
            var ele = rawele.Clone();

            if(ele is LcBlockRef)
            {
                var blk = (LcBlockRef)ele;
                // For nested references the outer matrix is composed with the inner one rather
                // than applied to the clone, so transforms accumulate down the nesting levels.
                var mat_new = mat * blk.Matrix;
                blk.Matrix = mat_new;
                DrawBlockRef(e, blk);
                return;
            }
            // Only lines, circles, arcs and text are drawn inside blocks. Other element types in a
            // block do not print.
            ele.ApplyMatrix(mat);

            if (ele is LcLine)
            {
                DrawLine(e, ele as LcLine);
            }
            else if (ele is LcCircle)
            {
                DrawCircle(e, ele as LcCircle);
            }
            else if (ele is LcArc)
            {
                DrawArc(e, ele as LcArc);
            }
            else if (ele is LcText)
            {
                DrawText(e, ele as LcText);
            }
        }

        /// <summary>
        /// Draws a block reference's members, clipped by its boundary when that boundary has more
        /// than two segments; the boundary itself is also drawn with the reference's pen.
        /// </summary>
        private void DrawBlockRef(PrintPageEventArgs e, LcBlockRef br)
        {
            var g = e.Graphics;
            bool zip = false;
            // Block clipping applies only when the boundary has more than two segments. Each
            // segment is cast to Line2d, and its start point becomes a polygon vertex.
            if (br.ClipRegion != null && br.ClipRegion.Region != null 
                && br.ClipRegion.Region.Curve2ds != null && br.ClipRegion.Region.Curve2ds.Count() > 2)
            {
                zip = true;
            }

            if (zip)
            {
                var vps = br.ClipRegion.Region.Curve2ds;
                List<Vector2> clip_poi = new List<Vector2>();
                foreach (var line in vps)
                {
                    // The boundary must consist of Line2d segments, since each cast result is used
                    // directly; a closed boundary of n lines gives n polygon vertices.
                    clip_poi.Add((line as Line2d).Start);
                    // Boundary lines are drawn before the clip is narrowed, so the outline is
                    // limited only by the page clip.
                    DrawLine(e, (line as Line2d).Start, (line as Line2d).End, br);
                    
                }

                
                // The boundary has at least three segments here, so the path is never null; it is
                // built in page units like the page clip.
                var iscontinue = new Region(cal_clip_region(e, clip_poi));
                // The page clip is saved and restored around the block, so a clipped block does
                // not limit the elements drawn after it.
                var oldregion = g.Clip.Clone();
                Region reg = g.Clip.Clone();
                // IsOpposite inverts the clip: the boundary interior is removed instead of kept.
                if (br.ClipRegion.IsOpposite)
                {
                    reg.Exclude(iscontinue);
                }
                else
                {
                    reg.Intersect(iscontinue);
                }
                g.Clip = reg;
                foreach (var ele in br.Block.Elements)
                {
                    DrawLcElement(e, ele, br.Matrix);
                }
                //恢复
                g.Clip = oldregion;

            }
            else
            {
                foreach (var ele in br.Block.Elements)
                {
                    DrawLcElement(e, ele, br.Matrix);
                }
            }
        }
        /// <summary>
        /// Draws the same way as the Vector2 overload, taking its points and pen from the line
        /// element.
        /// </summary>
        private void DrawLine(PrintPageEventArgs e, LcLine lineEle)
        {
            var g = e.Graphics;
            var start_pt_in_draw_unit = lineEle.Start;
            var moveDelta = (lineEle.End - lineEle.Start);

            this.BeginDraw(e, start_pt_in_draw_unit.X, start_pt_in_draw_unit.Y);
            Pen pen = this.make_pen(e, lineEle, LineJoin.Round, LineCap.Round, LineCap.Round, DashCap.Round);
            g.DrawLine(pen, 0.0f, 0.0f, (float)((moveDelta.X) * wcs_scale), (float)((moveDelta.Y) * wcs_scale));
            pen.Dispose();
            this.EndDraw(e);
        }

        /// <summary>
        /// Draws a page-unit path relative to a world origin with a fixed blue pen, ignoring the
        /// element's colour, weight and line type.
        /// </summary>
        private void DrawAuxPath(PrintPageEventArgs e, GraphicsPath path, Vector2 origin)
        {
            var g = e.Graphics;
            var start_pt_in_draw_unit = origin;
            this.BeginDraw(e, start_pt_in_draw_unit.X, start_pt_in_draw_unit.Y);

            Pen pen = new Pen(System.Drawing.Color.Blue);
            g.DrawPath(pen, path);
            pen.Dispose();
            this.EndDraw(e);
        }
        /// <summary>
        /// Collects segment start points relative to the first one, so eles must hold at least one
        /// segment. Only segment end points are used, so each segment prints as a straight line
        /// between them.
        /// </summary>
        private void DrawPolyline(PrintPageEventArgs e, List<Curve2d> eles, bool isclose, LcElement ele)
        {

            var g = e.Graphics;
            List<PointF> points = new List<PointF>();
            //实际点从线最起始点偏移，绘图比例缩放
            var first_p_wcs = LcPolyLine.GetStart(eles[0]);
            int max = eles.Count - 1;
            // Example: an open polyline of three segments gives four points drawn by DrawLines;
            // closed, it gives three, and DrawPolygon adds the closing edge.
            for (int i = 0; i < eles.Count; i++)
            {
                var st = LcPolyLine.GetStart(eles[i]);
                st -= first_p_wcs;
                points.Add(new PointF((float)(st.X * wcs_scale), (float)(st.Y * wcs_scale)));
                // An open polyline also needs the last segment's end point. A closed one is closed
                // by DrawPolygon instead.
                if (i == max && !isclose)
                {
                    var end = LcPolyLine.GetEnd(eles[i]);
                    end -= first_p_wcs;
                    points.Add(new PointF((float)(end.X * wcs_scale), (float)(end.Y * wcs_scale)));
                }
            }

            //偏移线从最起始点开始
            BeginDraw(e, first_p_wcs.X, first_p_wcs.Y);
            // Miter joins keep polyline corners sharp; the caps are left at the Pen defaults.
            Pen pen = make_pen(e, ele, LineJoin.Miter, null, null, null);
            if (isclose)
            {
                g.DrawPolygon(pen, points.ToArray());
            }
            else
            {
                g.DrawLines(pen, points.ToArray());
            }
            pen.Dispose();

            EndDraw(e);
        }
        /// <summary>
        /// Works like the Curve2d overload, reading the segments and the closed flag from the
        /// polyline element.
        /// </summary>
        private void DrawPolyline(PrintPageEventArgs e, LcPolyLine lineEle)
        {
            var g = e.Graphics;
            List<Curve2d> eles = lineEle.Curve2ds.ToList();
            List<PointF> points = new List<PointF>();
            //实际点从线最起始点偏移，绘图比例缩放
            var first_p_wcs = LcPolyLine.GetStart(eles[0]);
            int max = eles.Count - 1;
            for (int i = 0; i < eles.Count; i++)
            {
                var st = LcPolyLine.GetStart(eles[i]);
                st -= first_p_wcs;
                points.Add(new PointF((float)(st.X * wcs_scale), (float)(st.Y * wcs_scale)));
                if (i == max && !lineEle.IsClosed)
                {
                    var end = LcPolyLine.GetEnd(eles[i]);
                    end -= first_p_wcs;
                    points.Add(new PointF((float)(end.X * wcs_scale), (float)(end.Y * wcs_scale)));
                }
            }

            //偏移线从最起始点开始
            BeginDraw(e, first_p_wcs.X, first_p_wcs.Y);
            Pen pen = make_pen(e, lineEle, LineJoin.Miter, null, null, null);
            if (lineEle.IsClosed)
            {
                g.DrawPolygon(pen, points.ToArray());
            }
            else
            {
                g.DrawLines(pen, points.ToArray());
            }
            pen.Dispose();

            EndDraw(e);
        }

        /// <summary>
        /// Prints a hatch as its pattern lines, all drawn relative to the pattern origin with one
        /// pen.
        /// </summary>
        private void DrawHatch(PrintPageEventArgs e, LcHatch hatchEle)
        {
            List<Curve2d> lines = new List<Curve2d>();
            var issolid = hatchEle.Pattern.Fill == HatchFillType.SolidFill ? true:false;
            // EvalHatch may change issolid and fills lines with segments relative to the pattern
            // origin. Solid hatches print nothing here.
            hatchEle.EvalHatch(ref issolid, ref lines);

            var g = e.Graphics;
            var o_pt = new Vector2(hatchEle.Pattern.Origin.X, hatchEle.Pattern.Origin.Y);
            // BeginDraw and EndDraw run even when nothing is drawn for a solid hatch.
            BeginDraw(e, o_pt.X, o_pt.Y);
            if (!issolid)
            {
                Pen pen = make_pen(e, hatchEle, LineJoin.Round, LineCap.Round, LineCap.Round, DashCap.Round);
                foreach (var line in lines)
                {
                    // Each evaluated segment must be a Line2d. Its end points are only scaled,
                    // with nothing subtracted, because they are offsets from the origin set by
                    // BeginDraw.
                    Line2d drawing_line = (line as Line2d);
                    g.DrawLine(pen, (float)(drawing_line.Start.X * wcs_scale),
                        (float)(drawing_line.Start.Y * wcs_scale),
                        (float)(drawing_line.End.X * wcs_scale),
                        (float)(drawing_line.End.Y * wcs_scale));
                }
                pen.Dispose();
            }

            EndDraw(e);


        }
        /// <summary>
        /// A circle is drawn as an ellipse inside its bounding box, with the local origin at the
        /// box's lower-left corner. Example: centre (5, 5), radius 2 and wcs_scale 10 put the
        /// origin at (3, 3) and draw a 40 by 40 ellipse.
        /// </summary>
        private void DrawCircle(PrintPageEventArgs e, LcCircle circleEle)
        {
            var g = e.Graphics;
            var box = circleEle.GetBoundingBox();
            var st_point = box.LeftBottom;
            //偏移线从最起始点开始
            BeginDraw(e, st_point.X, st_point.Y);
            Pen pen = make_pen(e, circleEle, LineJoin.Round, LineCap.Round, LineCap.Round, DashCap.Round);
            // Because BeginDraw flips Y, the rectangle grows upward from the lower-left corner,
            // matching world orientation.
            g.DrawEllipse(pen, 0.0f, 0.0f, (float)(box.Width * wcs_scale), (float)((box.Height) * wcs_scale));
            pen.Dispose();
            EndDraw(e);

        }

        /// <summary>
        /// Works like the element overload, with the bounding box built from the centre and radius.
        /// </summary>
        private void DrawCircle(PrintPageEventArgs e, Vector2 center, double radius, LcElement ele)
        {
            var g = e.Graphics;
            var box = new Box2(new Vector2(center.X - radius, center.Y - radius), new Vector2(center.X + radius, center.Y + radius));
            var st_point = box.LeftBottom;
            //偏移线从最起始点开始
            BeginDraw(e, st_point.X, st_point.Y);
            Pen pen = make_pen(e, ele, LineJoin.Round, LineCap.Round, LineCap.Round, DashCap.Round);
            g.DrawEllipse(pen, 0.0f, 0.0f, (float)(box.Width * wcs_scale), (float)((box.Height) * wcs_scale));
            pen.Dispose();
            EndDraw(e);
        }
        /// <summary>
        /// Draws an arc on its circle's bounding box. Both angles are expected in degrees and are
        /// passed to Graphics.DrawArc unchanged.
        /// </summary>
        private void DrawArc(PrintPageEventArgs e, Vector2 Centerp, double Radius, double StartAngle, double MoveAngle, LcElement ele)
        {
            var g = e.Graphics;
            var box = new Box2(new Vector2(Centerp.X - Radius, Centerp.Y - Radius), new Vector2(Centerp.X + Radius, Centerp.Y + Radius));
            var st_point = box.LeftBottom;
            //偏移线从最起始点开始
            BeginDraw(e, st_point.X, st_point.Y);
            Pen pen = make_pen(e, ele, LineJoin.Round, LineCap.Round, LineCap.Round, DashCap.Round);
            //same as ellipse
            float moveAng = (float)StartAngle;
            // The names are swapped: moveAng holds the start angle and StartAng holds the sweep,
            // matching DrawArc's (startAngle, sweepAngle) order. Both are in degrees.
            float StartAng = (float)MoveAngle;
            g.DrawArc(pen, 0.0f, 0.0f, (float)(box.Width * wcs_scale), (float)((box.Height) * wcs_scale), moveAng, StartAng);
            pen.Dispose();
            EndDraw(e);
        }
        /// <summary>
        /// Derives the angles from three points on the arc. The start angle runs from the positive
        /// X axis to the start vector, and the sweep is the turn to the midpoint plus the turn from
        /// there to the end, so the sweep passes through the midpoint.
        /// </summary>
        private void DrawArc(PrintPageEventArgs e, Vector2 Centerp, double Radius, Vector2 startp, Vector2 endp, Vector2 midp, LcElement ele)
        {
            var g = e.Graphics;
            var box = new Box2(new Vector2(Centerp.X - Radius, Centerp.Y - Radius), new Vector2(Centerp.X + Radius, Centerp.Y + Radius));
            var st_point = box.LeftBottom;
            //偏移线从最起始点开始
            BeginDraw(e, st_point.X, st_point.Y);
            Pen pen = make_pen(e, ele, LineJoin.Round, LineCap.Round, LineCap.Round, DashCap.Round);
            //same as ellipse
            var sp = startp - Centerp;
            var mp = midp - Centerp;
            var ep = endp - Centerp;
            float moveAng = (float)Vector2.SignedAngle(new Vector2(1, 0), sp);
            float StartAng = (float)(Vector2.SignedAngle(sp, mp) + Vector2.SignedAngle(mp, ep));
            g.DrawArc(pen, 0.0f, 0.0f, (float)(box.Width * wcs_scale), (float)((box.Height) * wcs_scale), moveAng, StartAng);
            pen.Dispose();
            EndDraw(e);
        }
        /// <summary>
        /// Draws an arc element on the bounding box of its full circle, with the local origin at
        /// the box's lower-left corner.
        /// </summary>
        private void DrawArc(PrintPageEventArgs e, LcArc arcEle)
        {
            var g = e.Graphics;
            var box = new Box2(new Vector2(arcEle.Center.X - arcEle.Radius, arcEle.Center.Y - arcEle.Radius), new Vector2(arcEle.Center.X + arcEle.Radius, arcEle.Center.Y + arcEle.Radius));
            var st_point = box.LeftBottom;
            //偏移线从最起始点开始
            BeginDraw(e, st_point.X, st_point.Y);
            Pen pen = make_pen(e, arcEle, LineJoin.Round, LineCap.Round, LineCap.Round, DashCap.Round);
            //same as ellipse
            float moveAng = (float)arcEle.StartAngle;
            // The sweep is negated because BeginDraw flips the Y axis, which reverses the rotation
            // direction.
            float StartAng = (float)-arcEle.Arc.MoveAngle;
            // A zero sweep falls back to computing the angles from the start, mid and end points.
            // The direction is taken from the winding of those three points.
            if (StartAng == 0)
            {
                var sp = arcEle.Startp - arcEle.Center;
                var mp = arcEle.Midp - arcEle.Center;
                var ep = arcEle.Endp - arcEle.Center;
                moveAng = (float)Vector2.SignedAngle(new Vector2(1, 0), sp);
                StartAng = (float)(Vector2.SignedAngle(sp, mp) + Vector2.SignedAngle(mp, ep));
                if (Vector2.Clockwise(sp, mp, ep))
                {
                    StartAng = -StartAng;
                }
                
            }

            g.DrawArc(pen, 0.0f, 0.0f, (float)(box.Width * wcs_scale), (float)((box.Height) * wcs_scale), moveAng, StartAng);
            pen.Dispose();
            EndDraw(e);
        }
        /// <summary>
        /// Draws an ellipse or an elliptical arc about its centre, with its rotation applied in the
        /// local frame.
        /// </summary>
        private void DrawEllipse(PrintPageEventArgs e, LcEllipse ellipse)
        {
            var g = e.Graphics;
            var box = new Box2(new Vector2(ellipse.Center.X - ellipse.RadiusX, ellipse.Center.Y - ellipse.RadiusY),
                new Vector2(ellipse.Center.X + ellipse.RadiusX, ellipse.Center.Y + ellipse.RadiusY));
            var st_point = box.Center;
            //偏移线从最起始点开始
            BeginDraw(e, st_point.X, st_point.Y);
            // The rotation is applied after BeginDraw has placed the origin at the centre, so the
            // ellipse turns about its own centre. That is why the rectangle starts at minus the
            // radii.
            g.RotateTransform((float)(ellipse.Rotation * 180 / Math.PI));
            Pen pen = make_pen(e, ellipse, LineJoin.Round, LineCap.Round, LineCap.Round, DashCap.Round);
            float start_X = (float)(-ellipse.RadiusX * wcs_scale);
            float start_Y = (float)(-ellipse.RadiusY * wcs_scale);
            float w = (float)(box.Width * wcs_scale);
            float h = (float)(box.Height * wcs_scale);
            double ang_diff = ellipse.EndAngle - ellipse.StartAngle;
            // Wraps a negative span into range. Example: start 3π/2 and end π/2 give -π, which
            // becomes π, a 180-degree sweep starting at 270 degrees.
            if (ang_diff < 0)
            {
                ang_diff += 2 * Math.PI;
            }
            // Only an exact full turn draws a closed ellipse. Any other span is drawn as an arc
            // from the start angle to the end angle, wrapped so the sweep is never negative.
            if (Math.Abs(ang_diff - 2*Math.PI) <= double.Epsilon)
            {
                g.DrawEllipse(pen, start_X, start_Y, w, h);
            }
            else
            {
                float startAngle = (float)(ellipse.StartAngle * 180 / Math.PI);
                float moveAngle = (float)(ang_diff * 180 / Math.PI);

                g.DrawArc(pen, start_X, start_Y, w, h, startAngle, moveAngle);
            }
            pen.Dispose();
            
            EndDraw(e);
        }

        /// <summary>
        /// Prints a text element at its location; dimtype marks dimension text, which is drawn
        /// smaller and shifted less. The pen built here supplies only its brush.
        /// </summary>
        private void DrawText(PrintPageEventArgs e, LcText textEle, bool dimtype = false)
        {
            var g = e.Graphics;
            var first = textEle.Location;
            
            Pen rawpen = new Pen(get_print_color(textEle), get_print_line_width(textEle));
            rawpen.LineJoin = LineJoin.Round;
            rawpen.StartCap = LineCap.Round;
            rawpen.EndCap = LineCap.Round;
            // Styling the pen through the dialog lets print colour settings reach text as well,
            // since the brush comes from the styled pen.
            Pen pen = print_dialog.GetStyledPen(rawpen);
            pen.Width = MMtoDots(e, pen.Width);
            // The font size is the element height in world units times wcs_scale. Dimension text
            // is drawn at 0.7 of that height.
            Font font = new Font(textEle.TextStyleName, (float)((dimtype ? textEle.Height * 0.7 : textEle.Height) * wcs_scale));
            BeginDraw(e, first.X, first.Y);

            // The rotation is about the text location, because BeginDraw has already moved the
            // origin there; RotateTransform reads the value as degrees.
            g.RotateTransform((float)(textEle.Rotation));
            // Flips Y back because BeginDraw inverted it. Without this, glyphs would print upside
            // down.
            g.ScaleTransform(1, -1);
            
            // The measured size only sets the layout rectangle; the text is drawn from its left
            // edge.
            SizeF sz_f = e.Graphics.MeasureString(textEle.TextString, font);
            // Shifts text up by 1.2 font sizes, or 0.2 for dimension text, so the location acts
            // roughly as the baseline rather than the top-left of the box.
            float mov_fy = (float)(dimtype ? -((font.Size) * 0.2) : -(font.Size) * 1.2);
            RectangleF rec_f = new RectangleF(0, mov_fy, sz_f.Width, sz_f.Height);
            // GenericTypographic drops the padding GDI+ adds around a string by default, so the
            // text starts at the layout origin.
            g.DrawString(textEle.TextString, font, pen.Brush, rec_f, StringFormat.GenericTypographic);
            pen.Dispose();
            EndDraw(e);
        }

        private void DrawDimrotate(PrintPageEventArgs e, DimRotated dimRotated)
        {
        }

        /// <summary>
        /// Prints an ordinate dimension as its leader lines, a short extension and its text. A
        /// leader parallel to an axis is drawn straight from Start to End; otherwise it runs
        /// through Second as a dog-leg.
        /// </summary>
        private void DrawDimOrdinate(PrintPageEventArgs e, DimOrdinate dim)
        {
            Vector2 p = new Vector2();
            Vector2 endp = new Vector2();
            ThreeJs4Net.LcPaint baselinePaint = new ThreeJs4Net.LcPaint();
            baselinePaint.Color = AlbeDor.MathLib.Color.White;
            baselinePaint.IsStroke = true;
            baselinePaint.IsScrDashLine = false;
            AlbeDor.MathLib.Line2d Linex = new AlbeDor.MathLib.Line2d();
            AlbeDor.MathLib.Line2d Liney = new AlbeDor.MathLib.Line2d();
            double dx = Math.Abs(dim.End.X - dim.Start.X);
            double dy = Math.Abs(dim.End.Y - dim.Start.Y);

            ThreeJs4Net.LcTextPaint textPaint = new ThreeJs4Net.LcTextPaint();
            textPaint.Color = new AlbeDor.MathLib.Color(0xFFFFFF, -1d, -1d, 1.0);
            textPaint.FontName = "仿宋";
            textPaint.FontName2 = "仿宋";
            textPaint.Size = 3;
            textPaint.WordSpace = 3;
            ThreeJs4Net.LcTextPaint t = textPaint;
            t.WidthFactor = 1.0;
            // Example of the straight case: Start (0, 0) and End (30, 0) give dy 0, so the leader
            // runs to (30, 0) and the extension continues 10 units in the same direction to (40,
            // 0).
            if (dy == 0 || dx == 0)
            {
                if (dy == 0)
                {


                    Linex.Start = dim.Start;
                    Linex.End = dim.End;

                    p = Linex.End;
                    var dispOffset = dim.End - dim.Start;
                    dispOffset = dispOffset.Normalize() * 10;
                    endp = dispOffset + Linex.End;
                    t.Position = p;
                    t.Rotation = Math.Atan2(endp.Y - p.Y, endp.X - p.X) * (180 / Math.PI);
                    

                    DrawText(e, dim.DimText, true);

                    DrawLine(e, Linex.Start, Linex.End, dim);
                    DrawLine(e, p, endp, dim);
                }
                else if (dx == 0)
                {

                    Liney.Start = dim.Start;
                    Liney.End = dim.End;

                    p = Liney.End;
                    var dispOffset = dim.End - dim.Start;
                    dispOffset = dispOffset.Normalize() * 10;
                    endp = dispOffset + Liney.End;
                    t.Position = p;
                    t.Rotation = Math.Atan2(endp.Y - p.Y, endp.X - p.X) * (180 / Math.PI);

                    DrawText(e, dim.DimText, true);
                    DrawLine(e, Liney.Start, Liney.End, dim);
                    DrawLine(e, p, endp, dim);
                }
            }
            else
            {
                // In both orders the extension takes the direction from Start to Second and is
                // appended at End; the branches differ only in which named line holds which leg.
                // Example: Start (0, 0), Second (0, 20) and End (15, 25) give an extension from
                // (15, 25) to (15, 35).
                if (dim.Start.X == dim.Second.X)
                {
               
                    Linex.Start = dim.Second;
                    Linex.End = dim.End;
                    Liney.Start = dim.Start;
                    Liney.End = dim.Second;

                    var dispOffset = Liney.End - Liney.Start;
                    dispOffset = dispOffset.Normalize() * 10;
                    endp = dispOffset + Linex.End;

                }
                else
                {
         
                    Linex.Start = dim.Start;
                    Linex.End = dim.Second;
                    Liney.Start = dim.Second;
                    Liney.End = dim.End;

                    var dispOffset = Linex.End - Linex.Start;
                    dispOffset = dispOffset.Normalize() * 10;
                    endp = dispOffset + Liney.End;
                }
                p = dim.End;
                t.Position = dim.DimText.Location;
                t.Rotation = Math.Atan2(endp.Y - p.Y, endp.X - p.X) * (180 / Math.PI);
                // A half-turn rotation is shown as 0 so the text stays upright.
                if (t.Rotation == 180)
                {
                    t.Rotation = 0;
                }

                DrawText(e, dim.DimText, true);
                DrawLine(e, Liney.Start, Liney.End, dim);
                DrawLine(e, Linex.Start, Linex.End, dim);
                DrawLine(e, p, endp, dim);
            }
        }
        private void DrawDimAligned(PrintPageEventArgs e, DimAligned dimAligned)
        {
        }
        private void DrawDimAngularArc(PrintPageEventArgs e, DimAngular dimangle)
        {
        }
        private void DrawDimArc(PrintPageEventArgs e, DimArc dimarc)
        {
        }
        /// <summary>
        /// Only the dimension text is printed for a diametric dimension, at the reduced dimension
        /// size.
        /// </summary>
        private void DrawDimDiametric(PrintPageEventArgs e, DimDiametric dim)
        {

            var doc_draw = this.docRt.Document;

            ThreeJs4Net.LcPaint textPaint = new ThreeJs4Net.LcPaint();
            textPaint.Color = new AlbeDor.MathLib.Color(0xFFFFFF, -1d, -1d, 1.0);
            textPaint.IsStroke = false;
            textPaint.IsScrDashLine = false;

            ThreeJs4Net.LcPaint baselinePaint = new ThreeJs4Net.LcPaint();
            baselinePaint.Color = AlbeDor.MathLib.Color.White;
            baselinePaint.IsStroke = true;
            baselinePaint.IsScrDashLine = false;

            GetDrawPen(dim, true);

            var text = TextAction.GetPaint(dim.DimText);

            ThreeJs4Net.LcTextPaint textPaint1 = new ThreeJs4Net.LcTextPaint();
            textPaint1.Color = new AlbeDor.MathLib.Color(0xFFFFFF, -1d, -1d, 1.0);
            textPaint1.FontName = "仿宋";
            textPaint1.FontName2 = "仿宋";
            textPaint1.Size = 10;
            textPaint1.WordSpace = 5;
            var t = textPaint1;
            t.Position = dim.DimText.Location;
            t.Rotation = dim.DimText.Rotation * (180 / Math.PI);
            // Text rotated between 90 and 180 degrees, in either sign, is turned a half turn so it
            // does not read upside down.
            if ((t.Rotation < 180 && t.Rotation > 90) || (t.Rotation < -90 && t.Rotation > -180)) // + local x align global
            {
                t.Rotation += 180;
            }
            t.WidthFactor = 1;

            if (dim.Situation == 1)
            {
                DrawText(e, dim.DimText, true);
            }
            else
            {
                DrawText(e, dim.DimText, true);
            }

        }


        /// <summary>
        /// Prints a radial dimension as one leader line and its text. Without a centre the leader
        /// runs between the text location and the chord point; with one, it runs from the centre to
        /// the text location.
        /// </summary>
        private void DrawDimRadial(PrintPageEventArgs e, DimRadial dim)
        {


            ThreeJs4Net.LcPaint textPaint = new ThreeJs4Net.LcPaint();
            textPaint.Color = new AlbeDor.MathLib.Color(0xFFFFFF, -1d, -1d, 1.0);
            textPaint.IsStroke = false;
            textPaint.IsScrDashLine = false;

            ThreeJs4Net.LcPaint baselinePaint = new ThreeJs4Net.LcPaint();
            baselinePaint.Color = AlbeDor.MathLib.Color.White;
            baselinePaint.IsStroke = true;
            baselinePaint.IsScrDashLine = false;

            ThreeJs4Net.LcTextPaint textPaint1 = new ThreeJs4Net.LcTextPaint();
            textPaint1.Color = new AlbeDor.MathLib.Color(0xFFFFFF, -1d, -1d, 1.0);
            textPaint1.FontName = "仿宋";
            textPaint1.FontName2 = "仿宋";
            textPaint1.Size = 10;
            textPaint1.WordSpace = 5;
            var t = textPaint1;
            t.Position = dim.DimText.Location;
            t.Rotation = dim.DimText.Rotation * (180 / Math.PI);
            if ((t.Rotation < 180 && t.Rotation > 90) || (t.Rotation < -90 && t.Rotation > -180)) // + local x align global
            {
                t.Rotation += 180;
            }
            t.WidthFactor = 1;

            if (dim.Center == null)
            {
                CreateTriangle(dim.ChordPoint, dim.RadialData.TextLocation, 50, true);
                DrawLine(e, dim.RadialData.TextLocation, dim.ChordPoint, dim);
                DrawText(e, dim.DimText, true);
            }
            else
            {
                CreateTriangle(dim.ChordPoint, dim.Center, 50, false);
                DrawLine(e, dim.Center, dim.RadialData.TextLocation, dim);
                DrawText(e, dim.DimText, true);
            }

        }

        private void DrawDimRadialLarge(PrintPageEventArgs e, DimRadialLarge dim)
        {
        }
        
        #region test
        /// <summary>
        /// Renders a string into a bitmap sized to its measured extent, with the Y axis inverted
        /// and the text placed at minus its measured size.
        /// </summary>
        private System.Drawing.Image BulidImage(PrintPageEventArgs e,string text, System.Drawing.Font font, Brush brush)
        {
            var sz_f = e.Graphics.MeasureString(text, font);
            System.Drawing.Bitmap map = new System.Drawing.Bitmap((int)Math.Ceiling(sz_f.Width), (int)Math.Ceiling(sz_f.Height));
            //绘制文字  
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(map);
            g.Clear(System.Drawing.Color.Transparent);
            g.ScaleTransform(1, -1);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.DrawString(text, font, brush, -sz_f.Width, -sz_f.Height);
            return map;
            
        }
        /// <summary>
        /// Renders a string centred in a fixed 50 by 50 bitmap, with the origin moved to the middle
        /// and the Y axis inverted.
        /// </summary>
        private System.Drawing.Image BulidImageOri(string text, System.Drawing.Font font, Brush brush)
        {
            System.Drawing.Image map = new System.Drawing.Bitmap(50, 50);
            //绘制文字  
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(map);
            g.Clear(System.Drawing.Color.Transparent);
            g.TranslateTransform(map.Height / 2, map.Width / 2);
            g.ScaleTransform(1, -1);

            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            var sz_f = g.MeasureString(text, font);
            g.DrawString(text, font, brush, -sz_f.Width / 2, -sz_f.Height / 2);
            return map;

        }
        #endregion

        /// <summary>
        /// Builds a text paint from the element and its named text style. The style must exist in
        /// the document's text style table, because its font files are read without a check.
        /// WordSpace is a tenth of the height, so height 5 gives 0.5.
        /// </summary>
        public static ThreeJs4Net.LcTextPaint GetPaint(LcText txtEle)
        {
            var tableNames = txtEle.Document;
            var styleSet = tableNames.TextStyles;
            var textStyle = styleSet.GetTextStyleByName(txtEle.TextStyleName);
        
            ThreeJs4Net.LcTextPaint textPaint = new ThreeJs4Net.LcTextPaint();
            textPaint.Color = new AlbeDor.MathLib.Color(0xFFFFFF, -1d, -1d, 1.0);
            textPaint.FontName = textStyle.FontFileName;
            textPaint.FontName2 = textStyle.BigFontFileName;
            textPaint.Size = txtEle.Height;
            textPaint.WordSpace = txtEle.Height / 10;
            var t = textPaint;
            t.Position = txtEle.Location;
            t.Rotation = txtEle.Rotation;
            t.Oblique = txtEle.Oblique;
            t.WidthFactor = txtEle.WidthFactor;
            return t;
        }
        #endregion

        #region override
        public override void DrawDragGrip(ThreeJs4Net.LcCanvas2d canvas)
        {
            base.DrawDragGrip(canvas);
        }

        /// <summary>
        /// Offers a single Location grip. The element must be an LcText, because the cast result is
        /// used without a check.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            LcText text = element as LcText;

            var loc = text.Location.Clone();

            ControlGrip[] gripPoints = new[]
            {
                new ControlGrip()
                {
                    Name = "Location",
                    Position = loc,
                    Element = element,
                }
            };
            return gripPoints;
        }

        #endregion
    }
}
