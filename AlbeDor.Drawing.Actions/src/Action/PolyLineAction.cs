/*
 * Holds the create-method prompt tables and shared state for the polyline command, registers a
 * shared action instance, and edits existing polylines by inserting or deleting vertices at
 * hovered grips. ExecCreate resets CurrentPoly, then awaits StartCreating, CreatePoly and
 * EndCreating in that order. ExecAddPoint and ExecRemovePoint read the viewport's hovered grips
 * and rewrite the polyline's Curve2ds list in place. Adding a vertex splits a line segment at a
 * picked point or extends the polyline at an end. Removing a vertex replaces the two segments
 * around it with one straight line. The grip's Name (Start, Mid or End) and its Index choose which
 * segment is touched.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AlbeDor.Drawing.Actions.Action
{
    /// <summary>
    /// 创建多段线
    /// </summary>
    public partial class PolyLineAction : Curve2dAction
    {
        #region PLINE
        Vector2 fpUcs;//W坐标系点
        //控制量是否转高级图元绘制true否则false
        public static bool AddPoint = false;
        /// <summary>
        /// Static, so the value is shared by every PolyLineAction instance; it is empty until
        /// assigned.
        /// </summary>
        public static string CommandName = "";
        bool isCtrl = false;
        private string _gripName;
        private Vector2 _position;
        private string _methodName;
        private string _methodArg;
        /// <summary>
        /// Static table of three create methods (polyline, rectangle, polygon), where each step
        /// pairs a step name with the prompt shown for it. Rectangle and polygon step names carry a
        /// prefix matching the option letter in the prompts: A_ steps follow the area option (A),
        /// D_ the size option (D), R_ the rotation option (R), and E_ the polygon edge option (E).
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {
                // Step1 and Step2 differ only in the close option (C), which Step2 adds. Step3
                // lists the arc-mode options, and the later steps ask for the arc values those
                // options need. The last four ask for start and end width or half width, with 0
                // shown as the default.
                Name = "CreatePolyLine",
                Description = "创建多段线",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){ Name = "Step0", Options = "PLINE指定起点:" },
                    new LcCreateStep(){ Name = "Step1", Options = "PLINE下一个点或[圆弧(A)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：" },
                    new LcCreateStep(){ Name = "Step2", Options = "PLINE下一个点或[圆弧(A)/闭合(C)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：" },
                    new LcCreateStep(){ Name = "Step3", Options = "PLINE[角度(A)/圆心(CE)/闭合(CL)/方向(D)/半宽(H)/直线(L)/半径(R)/第二个点(S)/放弃(U)/宽度(W)]：" },
                    new LcCreateStep(){ Name = "Step4", Options = "PLINE指定圆弧上的第二个点：" },
                    new LcCreateStep(){ Name = "Step5", Options = "PLINE指定圆弧的端点：" },
                    new LcCreateStep(){ Name = "Step6", Options = "PLINE指定圆弧的圆心：" },
                    new LcCreateStep(){ Name = "Step7", Options = "PLINE指定圆弧的端点(按住Ctrl键以切换方向)或[角度(A)长度(L)]："},
                    new LcCreateStep(){ Name = "Step8", Options = "PLINE指定圆弧的半径："},
                    new LcCreateStep(){ Name = "Step9", Options = "PLINE指定圆弧的端点(按住Ctrl键以切换方向)或[角度(A)]：" },
                    new LcCreateStep(){ Name = "Step10", Options = "PLINE指定夹角：" },
                    new LcCreateStep(){ Name = "Step11", Options = "PLINE指定圆弧的端点(按住Ctrl键以切换方向)或[圆心(CE)半径(R)]："},
                    new LcCreateStep(){ Name = "Step12", Options = "PLINE指定圆弧的起点切向："},
                    new LcCreateStep(){ Name = "Step13", Options = "PLINE指定圆弧的端点(按住Ctrl键以切换方向)：" },
                    new LcCreateStep(){ Name = "Step14", Options = "PLINE指定夹角(按住Ctrl键以切换方向)：" },
                    new LcCreateStep(){ Name = "Step15", Options = "PLINE指定弦长(按住Ctrl键以切换方向)：" },
                    new LcCreateStep(){ Name = "Step16", Options = "PLINE指定夹角：" },
                    new LcCreateStep(){ Name = "Step17", Options = "PLINE指定圆弧的弦方向(按住Ctrl键以切换方向)："},
                    new LcCreateStep(){ Name = "Step18", Options = "PLINE指定圆弧的圆心："},
                    new LcCreateStep(){ Name = "Step19", Options = "PLINE指定圆弧的半径："},
                    new LcCreateStep(){ Name = "Step20", Options = "PLINE指定直线的长度："},
                    new LcCreateStep(){ Name = "Step20", Options = "PLINE指定起点宽度<0>："},
                    new LcCreateStep(){ Name = "Step21", Options = "PLINE指定端点宽度<0>：" },
                    new LcCreateStep(){ Name = "Step22", Options = "PLINE指定起点半宽<0>："},
                    new LcCreateStep(){ Name = "Step23", Options = "PLINE指定端点半宽<0>："}
                },
            },
            new LcCreateMethod()
            {
                Name = "CreateRectang",
                Description = "创建矩形",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){ Name = "Step0", Options = "RECTANG 指定第一个角点:" },
                    new LcCreateStep(){ Name = "C_Step0", Options = "RECTANG 指定矩形的第一个倒角距离:" },
                    new LcCreateStep(){ Name = "C_Step1", Options = "RECTANG 指定矩形的第二个倒角距离:" },
                    new LcCreateStep(){ Name = "E_Step0", Options = "RECTANG 指定矩形的标高:" },
                    new LcCreateStep(){ Name = "F_Step0", Options = "RECTANG 指定矩形的圆角半径:"},
                    new LcCreateStep(){ Name = "T_Step0", Options = "RECTANG 指定矩形的厚度:"},
                    new LcCreateStep(){ Name = "W_Step0", Options = "RECTANG 指定矩形的线宽:"},
                    new LcCreateStep(){ Name = "Step1", Options = "RECTANG 指定另一个角点或[面积(A)/尺寸(D)/旋转(R)]:"},
                    new LcCreateStep(){ Name = "A_Step0", Options = "RECTANG 输入以当前单位计算的矩形面积:"},
                    new LcCreateStep(){ Name = "A_Step1", Options = "RECTANG 计算矩形标注时依据[长度(L)/宽度(W)]:"},
                    new LcCreateStep(){ Name = "A_Step2", Options = "RECTANG 输入矩形长度:" },
                    new LcCreateStep(){ Name = "A_Step3", Options = "RECTANG 输入矩形宽度:" },
                    new LcCreateStep(){ Name = "D_Step0", Options = "RECTANG 指定矩形的长度:" },
                    new LcCreateStep(){ Name = "D_Step1", Options = "RECTANG 指定矩形的宽度:" },
                    new LcCreateStep(){ Name = "R_Step0", Options = "RECTANG 指定旋转角度或[拾取点(P)]:" },
                    new LcCreateStep(){ Name = "R_Step1", Options = "RECTANG 指定第一个点:" },
                    new LcCreateStep(){ Name = "R_Step2", Options = "RECTANG 指定第二个点:" },
                },
            },
            new LcCreateMethod()
            {
                Name = "CreatePolygon",
                Description = "创建多边形",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){ Name = "Step0", Options = "POLYGON _polygon 输入侧面数" },
                    new LcCreateStep(){ Name = "Step1", Options = "POLYGON 指定多边形的中心点或[边(E)]:" },
                    new LcCreateStep(){ Name = "E_Step0", Options = "POLYGON 指定边的第一个端点:" },
                    new LcCreateStep(){ Name = "E_Step1", Options = "POLYGON 指定边的第二个端点:" },
                    new LcCreateStep(){ Name = "C_Step0", Options = "POLYGON 输入选项[内接于圆(I) 外切于圆(C)]" },
                    new LcCreateStep(){ Name = "C_Step1", Options = "REXTANG 指定半径:" },
                },
            }
        };

        #endregion

        /// <summary>
        /// Builds one shared instance with the parameterless constructor, which writes no command
        /// echo. It registers that instance both as ElementActions.PolyLine and in
        /// LcDocument.ElementActions under BuiltinElementType.PloyLine.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.PolyLine = new PolyLineAction();
            LcDocument.ElementActions.Add(BuiltinElementType.PloyLine, ElementActions.PolyLine);
        }

        private CmdTextInputer CmdTextInputer { get; set; }

        /// <summary>
        /// Replaced with a new PointInputer each time ExecAddPoint handles a grip; its isCancelled
        /// flag is read after each prompt.
        /// </summary>
        private PointInputer PointInputer { get; set; }

        private List<ControlGrip> grips = new List<ControlGrip>();

        private List<Vector2> vertexes = new List<Vector2>();

        private LcPolyLine.PlineSegmentType polyLineType { get; set; }

        //元素
        public int PolyLine { get; set; }

        //起点
        private Vector2 startPoint { get; set; }

        private Vector2 firstPoint { get; set; }

        private Vector2 secondPoint { get; set; }

        private Vector2 threePoint { get; set; }

        private double radius { get; set; }

        private double Angle { get; set; }

        private double Angle1 { get; set; }

        private double Length { get; set; }

        private double chordAngle { get; set; }

        private Vector2 fourthpoint { get; set; }

        //判断矩形是否旋转
        private int Rectang { get; set; }

        private double Area { get; set; }
        private double Width { get; set; }

        //判断多边形，positive为内接，circumscribed为外切
        private int Polygon { get; set; }
        private Vector2 Center { get; set; }

        /// <summary>
        /// Backed by a static field, so the side count is shared by all instances and starts at 5.
        /// </summary>
        public static int Sides { get => sides; set => sides = value; }
        private static int sides = 5;

        //内接或外切判断
        public static string InCircle { get => inCircle; set => inCircle = value; }
        private static string inCircle = "";

        private Matrix3 Matrix3 { get; set; }

        private Matrix3 FMatrix3 { get; set; }
        private int R { get; set; }
        private int r { get; set; }
        private LcList<Curve2d> Segments;

        private LcList<(double, double)> LineWidths;
        private double startWidth;
        private double endWidth;
        private bool isWidth;
        /// <summary>
        /// Public, and reset to null by ExecCreate before each creation run.
        /// </summary>
        public LcPolyLine CurrentPoly;
        private Vector2 RecRotateP;
        private bool isRecBySize;
        /// <summary>
        /// insertBaseP, insertBaseSP and insertBaseEP are set by ExecAddPoint before its point
        /// prompt and set back to null after the edit. insertBaseP holds the grip's point; for a
        /// Mid grip, the other two also hold the segment's start and end.
        /// </summary>
        private Vector2 insertBaseP;
        private Vector2 insertBaseSP;
        private Vector2 insertBaseEP;
        /// <summary>
        /// 无参构造函数
        /// </summary>
        public PolyLineAction() : base()
        {

        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="docEditor"></param>
        public PolyLineAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // Only this editor-bound constructor writes the PLINE command line to the command
            // output.
            commandCtrl.WriteInfo("命令：PLINE");
        }

        /// <summary>
        /// 通用命令
        /// </summary>
        /// <param name="args"></param>
        public async void ExecCreate(string[] args = null)
        {
            // Cleared first so the run does not start from a polyline kept from an earlier run.
            // The three awaited steps then run strictly in order, but as async void the method
            // itself cannot be awaited by its caller.
            CurrentPoly = null;
            PolyLine = 1;
            await StartCreating();
            await CreatePoly();
            EndCreating();
        }

        /// <summary>
        /// 添加顶点
        /// </summary>
        public async void ExecAddPoint()
        {
            // Only grips under the cursor are considered; with none hovered, nothing happens.
            var hoveredGrips = vportRt.HoveredGrips;
            if (hoveredGrips?.Count > 0)
            {
                // Each hovered grip on an LcPolyLine runs its own StartCreating, prompt and
                // EndCreating cycle; grips on other elements are skipped.
                foreach (var hoveredGrip in hoveredGrips)
                {
                    if (hoveredGrip != null && hoveredGrip.Element is LcPolyLine pl)
                    {
                        await StartCreating();
                        this.PointInputer = new PointInputer(docEditor, null);
                        //添加中点
                        if (hoveredGrip.Name.Contains("Mid"))
                        {
                            // Only line segments are split. If the segment at the grip index is an
                            // arc, the cast gives null and the polyline is left unchanged, though
                            // EndCreating and reselection still run.
                            var line = pl.Curve2ds[hoveredGrip.Index] as Line2d;
                            if (line != null)
                            {
                                insertBaseP = line.Mid.Clone();
                                insertBaseSP = line.Start.Clone();
                                insertBaseEP = line.End.Clone();
                                var insertRes = await this.PointInputer.Execute("指定新顶点：", false);
                                // On cancel the method returns at once, so EndCreating, the
                                // reselection and any further hovered grips are skipped.
                                if (this.PointInputer.isCancelled)
                                {
                                    this.Cancel();
                                    return;
                                }
                                if (insertRes?.ValueX != null)
                                {
                                    // Splits the segment at the picked point: the segment keeps
                                    // its start and now ends at v, and a new segment from v to the
                                    // old end is inserted right after it. For example, segment 2
                                    // from (0,0) to (10,0) with v = (5,3) becomes (0,0)-(5,3), and
                                    // the new segment 3 is (5,3)-(10,0).
                                    var v = (Vector2)insertRes.ValueX;
                                    var cuLine = new Line2d(v.Clone(), insertBaseEP);
                                    (pl.Curve2ds[hoveredGrip.Index] as Line2d).End = v.Clone();
                                    pl.Curve2ds.Insert(hoveredGrip.Index + 1, cuLine);
                                }
                            }
                        }

                        else if (hoveredGrip.Name.Contains("Start"))
                        {
                            var line = pl.Curve2ds[hoveredGrip.Index] as Line2d;
                            if (line != null)
                            {
                                insertBaseP = line.Start.Clone();
                                var insertRes = await this.PointInputer.Execute("指定新顶点：", false);
                                if (this.PointInputer.isCancelled)
                                {
                                    this.Cancel();
                                    return;
                                }
                                if (insertRes != null && insertRes.ValueX != null)
                                {
                                    var v = (Vector2)insertRes.ValueX;
                                    Line2d cuLine;
                                    // Past the first segment, the new segment from the old start
                                    // to v is inserted before the grip's segment, whose Start
                                    // moves to v. For example, (0,0)-(10,0) with v = (4,2) becomes
                                    // (0,0)-(4,2) followed by (4,2)-(10,0). On segment 0 the
                                    // segment is kept, and a new segment from v to the old start
                                    // is prepended, extending the polyline backwards.
                                    if (hoveredGrip.Index != 0)
                                    {
                                        cuLine = new Line2d(insertBaseP, v.Clone());
                                        (pl.Curve2ds[hoveredGrip.Index] as Line2d).Start = v.Clone();
                                    }
                                    else
                                    {
                                        cuLine = new Line2d(v.Clone(), insertBaseP);
                                    }
                                    pl.Curve2ds.Insert(hoveredGrip.Index, cuLine);
                                }
                            }
                        }
                        else if (hoveredGrip.Name.Contains("End"))
                        {
                            var line = pl.Curve2ds[hoveredGrip.Index] as Line2d;
                            if (line != null)
                            {
                                // For an End grip the new segment runs from the grip's end point
                                // to v. If the following segment is a line, it then starts at v,
                                // so A-B, B-C becomes A-B, B-v, v-C.
                                insertBaseP = line.End.Clone();
                                var insertRes = await this.PointInputer.Execute("指定新顶点：", false);
                                if (this.PointInputer.isCancelled)
                                {
                                    this.Cancel();
                                    return;
                                }
                                if (insertRes != null && insertRes.ValueX != null)
                                {
                                    var v = (Vector2)insertRes.ValueX;
                                    var cuLine = new Line2d(insertBaseP, v.Clone());
                                    int index = hoveredGrip.Index + 1;
                                    // On the last segment of a closed polyline the index wraps to 0,
                                    // so the closing vertex is moved on segment 0's Start; an open
                                    // polyline is extended at its end. An arc that follows is left as is.
                                    if (index >= pl.Curve2ds.Count && pl.IsClosed) index = 0;
                                    if (index >= pl.Curve2ds.Count)
                                        pl.Curve2ds.Insert(index, cuLine);
                                    else if (pl.Curve2ds[index] is Line2d nextLine)
                                    {
                                        nextLine.Start = v.Clone();
                                        pl.Curve2ds.Insert(index, cuLine);
                                    }
                                }
                            }
                        }
                        insertBaseP = null;
                        insertBaseSP = null;
                        insertBaseEP = null;
                        // EndCreating closes the cycle opened for this grip, and the edited
                        // polyline is then selected again.
                        this.EndCreating();
                        this.docRt.Action.SelectElements(docEditor, new List<LcElement>(1) { hoveredGrip.Element });
                    }
                }
            }
        }

        /// <summary>
        /// Removes the vertex under each hovered grip from an LcPolyLine. Only Start and End grips
        /// are handled; Mid grips and other elements are ignored.
        /// </summary>
        public async void ExecRemovePoint()
        {
            var hoveredGrips = vportRt.HoveredGrips;
            if (hoveredGrips?.Count > 0)
            {
                for (int i = 0; i < hoveredGrips.Length; i++)
                {
                    var hoveredGrip = hoveredGrips[i];
                    if (hoveredGrip != null)
                    {
                        if (hoveredGrip.Element is LcPolyLine pl)
                        {
                            // A one-segment polyline is left alone, and this return also skips
                            // every remaining hovered grip.
                            if (pl.Curve2ds.Count == 1) return;
                            if (hoveredGrip.Name.Contains("Start") || hoveredGrip.Name.Contains("End"))
                            {
                                // On an open polyline, any grip on segment 0, or the End grip of
                                // the last segment, deletes that whole segment, shortening the
                                // polyline at that end.
                                if (hoveredGrip.Index == 0 && !pl.IsClosed ||
                                    hoveredGrip.Index == pl.Curve2ds.Count - 1 && !pl.IsClosed && hoveredGrip.Name.Contains("End"))
                                {
                                    pl.Curve2ds.RemoveAt(hoveredGrip.Index);
                                }
                                else
                                {
                                    // Otherwise segments Index-1 and Index are merged into one
                                    // line at Index-1, removing the vertex they share. The names
                                    // are crossed: secondIndex holds the earlier segment and
                                    // firstIndex the later one.
                                    int firstIndex = hoveredGrip.Index;
                                    int secondIndex = hoveredGrip.Index - 1;
                                    int insertIndex = secondIndex;
                                    // On a closed polyline, the End grip of the last segment and
                                    // any grip on segment 0 both merge the last segment with
                                    // segment 0 across the closing vertex. The merged line goes at
                                    // index 0.
                                    if (hoveredGrip.Index == pl.Curve2ds.Count - 1 && pl.IsClosed && hoveredGrip.Name.Contains("End"))
                                    {
                                        firstIndex = 0;
                                        secondIndex = hoveredGrip.Index;
                                        insertIndex = firstIndex;
                                    }
                                    else if (hoveredGrip.Index == 0 && pl.IsClosed)
                                    {
                                        firstIndex = hoveredGrip.Index;
                                        secondIndex = pl.Curve2ds.Count - 1;
                                        insertIndex = firstIndex;
                                    }
                                    var first = pl.Curve2ds[secondIndex];
                                    var second = pl.Curve2ds[firstIndex];
                                    // p1 is the first point GetPoints(1) returns for the earlier
                                    // segment, and p2 the last point for the later one. For
                                    // example, (0,0)-(5,0) and (5,0)-(5,5) give the line
                                    // (0,0)-(5,5), dropping vertex (5,0). An arc in either place
                                    // is replaced by this straight line.
                                    var p1 = first.GetPoints(1).FirstOrDefault();
                                    var p2 = second.GetPoints(1).LastOrDefault();
                                    // Both segments are removed by reference before the merged
                                    // line is inserted, so insertIndex counts positions in the
                                    // shortened list.
                                    pl.Curve2ds.Remove(first);
                                    pl.Curve2ds.Remove(second);
                                    // If only one segment remains and SEPEquals reports it
                                    // matching the merged line, the merged line is not added,
                                    // leaving a single segment rather than two matching ones.
                                    if (!(pl.Curve2ds.Count == 1 && pl.Curve2ds[0].SEPEquals(new Line2d(p1, p2))))
                                        pl.Curve2ds.Insert(insertIndex, new Line2d(p1, p2));
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
