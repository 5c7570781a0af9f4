/*
 * Implements the wipeout command and the behaviour of LcWipeOut elements. ExecCreate runs a
 * step-numbered prompt loop. Depending on the step, it collects polygon vertices one point at a
 * time, converts a selected closed polyline made only of lines, or changes the static borderStyle.
 * Each wipeout is added through the active element set's AddWipeOut. DrawTemp previews the outline
 * from the shared points list while points are being entered, and the two Draw overloads render a
 * stored polygon twice with paint built from the 2D background colour. Copy, mirror and scale
 * requests all go through AddTransformedWipeOut. Grip editing works in three stages:
 * GetControlGrips names each vertex "wipe_<index>", SetDragGrip records the drag, and DrawDragGrip
 * draws rubber lines from the dragged vertex and its neighbours.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using netDxf.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// 面域覆盖
    /// </summary>
    public class WipeOutAction : Curve2dAction
    {
        /// <summary>
        /// The static field initializer for CreateMethods runs before this body, so the six-slot
        /// array already exists when slot 0 is filled. The five steps are indexed by the step
        /// variable in ExecCreate: 0 asks for the first point, 1 for further points, 2 for a
        /// polyline to select, 3 whether to delete it, and 4 for the border mode.
        /// </summary>
        static WipeOutAction()
        {
            CreateMethods[0] = new LcCreateMethod
            {
                Name = "wp",
                Description = "绘制面域覆盖",
                Steps =
                [
                    new LcCreateStep
                    {
                        Name = "WipeOut",
                        Options = "WipeOut 指定第一个点或者[边框(F)多段线(P)]:",
                    },
                    new LcCreateStep
                    {
                        Name = "WipeSecond",
                        Options = "WipeOut 指定下一个点或者[闭合(C)放弃(U)]: ",
                    },
                    new LcCreateStep
                    {
                        Name = "WipeSelect",
                        Options = "WipeOut 选择闭合多段线: ",
                    },
                    new LcCreateStep
                    {
                        Name = "WipeDelete",
                        Options = "WipeOut 是否删除多段线[是(Y)否(N)] <否>: ",
                    },
                    new LcCreateStep
                    {
                        Name = "WipeStyle",
                        Options = "WipeOut 输入模式 [开(ON)/关(OFF)/显示但不打印(D)] <开>:",
                    }
                ],
            };
        }
        /// <summary>
        /// Creates the shared instance and registers it as the element action for
        /// BuiltinElementType.WipeOut.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.WipeOut = new WipeOutAction();
            LcDocument.ElementActions.Add(BuiltinElementType.WipeOut, ElementActions.WipeOut);
        }
        public static string CommandName = "WipeOut";
        PointInputer inputer { get; set; }
        private List<LcLine> li = new List<LcLine>();
        private List<LcLine> li1 = new List<LcLine>();
        ElementInputerOnce elementInputerOnce { get; set; }
        /// <summary>
        /// Static, so a mode chosen in step 4 carries over to every later wipeout created by any
        /// instance until it is changed again.
        /// </summary>
        public static LcWipeOut.BorderStyle borderStyle = LcWipeOut.BorderStyle.On;
        /// <summary>
        /// Only slot 0 is ever filled, so slots 1 to 5 stay null, and GetMethod uses m?.Name so
        /// that it skips them.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[6];

        public WipeOutAction()
        {

        }

        public WipeOutAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCenter.WriteInfo($"命令：{CommandName}", false);
        }

        public double radius = 5;
        public static double last_radius = 5;
        /// <summary>
        /// Vertices collected during point input. DrawTemp and the parameterless CreateWipeOut read
        /// this list, and ExecCreate resets it at start and end.
        /// </summary>
        List<Vector2> points;
        private Vector2 firstPoint;
        private Vector2 secondPoint;
        private Vector2 _point3;
        private Vector2 _point4;
        private Vector2 _point5;
        private Vector2 cd_center;
        private Vector2 cd_point;
        private bool temp11;
        private bool result;
        private Vector2 center;
        /// <summary>
        /// 获取指定名称的方法
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        private LcCreateMethod GetMethod(string method)
        {
            // 默认返回第一个方法
            if (method == null)
            {
                // SetCurMethod receives the array and the chosen index; a null name falls back to
                // slot 0.
                return SetCurMethod(CreateMethods, 0);
            }

            // 查找匹配的方法
            var methodIndex = CreateMethods.ToList().FindIndex(m => m?.Name == method);

            // 如果没找到，返回第一个方法
            if (methodIndex == -1)
            {
                // An unknown name also falls back to slot 0; for example, "xyz" gives index -1 and
                // so uses "wp".
                return SetCurMethod(CreateMethods, 0);
            }

            // 返回匹配的方法
            return SetCurMethod(CreateMethods, methodIndex);
        }
      
        public async void ExecCreate(string[] args = null)
        {
            // 初始化工具
            await StartCreating();

            points = new List<Vector2>();
            string method = "wp";
            // The first argument, when present, selects the method by name instead of the default
            // "wp".
            if (args != null && args.Length > 0)
            {
                method = args[0];
            }

            // 获取当前方法
            var curMethod = GetMethod(method);
            _methodName = curMethod.Name;
            inputer = new PointInputer(docEditor);
            elementInputerOnce = new ElementInputerOnce(docEditor);
            // Kept outside the loop so that step 3 can remove the polyline chosen in step 2.
            LcPolyLine polyLine = null;
            // Current state: 0 first point or option, 1 more points, 2 select polyline, 3 delete
            // question, any other value border mode.
            var step = 0;
            while (true)
            {
                if (step == 0)
                {
                    var createOperate = curMethod.Steps[0];
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();
                    // 使用inputer获取起点
                    var res1 = await inputer.Execute(createOperate.Options, false);
                    // Escape before any point is entered cancels without creating anything.
                    if (inputer.isCancelled)//ESC键退出
                    {
                        Cancel();
                        break;
                    }
                    if (res1 == null) // 退出
                    {
                        Cancel();
                        break;
                    }
                    // Both a typed coordinate (ValueX) and an Extent value are taken as the first
                    // vertex.
                    if (res1.ValueX != null)
                    {
                        firstPoint = (Vector2)res1.ValueX;
                        points.Add(firstPoint);
                        step = 1;
                    }
                    else if (res1.Extent != null)
                    {
                        firstPoint = (Vector2)res1.Extent;
                        points.Add(firstPoint);
                        step = 1;
                    }
                    else if (res1.Option?.ToUpper() == "F")
                    {
                        step = 4;
                    }
                    else if (res1.Option?.ToUpper() == "P")
                    {
                        step = 2;
                    }
                    else
                    {
                        // Any other input moves on to step 1 without adding a vertex.
                        step = 1;
                    }
                }
                else if (step == 1)
                {
                    var createOperate1 = curMethod.Steps[1];
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();
                    var res2 = await inputer.Execute(createOperate1.Options, false);
                    if (inputer.isCancelled)//ESC键退出
                    {
                        // Escape during point entry still creates a wipeout from the vertices
                        // gathered so far before cancelling.
                        CreateWipeOut();
                        Cancel();
                        break;
                    }
                    // A null result cancels without creating a wipeout.
                    if (res2 == null) // 退出
                    {
                        Cancel();
                        break;
                    }
                    if (res2.ValueX != null)
                    {
                        secondPoint = (Vector2)res2.ValueX;
                        points.Add(secondPoint);
                    }
                    else if (res2.Extent != null)
                    {
                        secondPoint = (Vector2)res2.Extent;
                        points.Add(secondPoint);
                    }
                    else if (res2.Option != null)
                    {
                        if (res2.Option.ToUpper() == "U")
                        {
                            // Undoing the only vertex clears it and returns to step 0. With more
                            // vertices only the last is dropped; for example, [A,B,C] becomes
                            // [A,B].
                            if (points.Count == 1)
                            {
                                points.Remove(points[points.Count - 1]);
                                firstPoint = null;
                                commandCenter.WriteInfo("已放弃所有线段。", false);
                                step = 0;
                            }
                            else if (points.Count > 1)
                            {
                                points.RemoveAt(points.Count - 1);
                            }
                        }
                        else if (res2.Option.ToUpper() == "C")
                        {
                            // Close with a single vertex acts like undo. Otherwise the collected
                            // vertices become the wipeout and the command ends.
                            if (points.Count == 1)
                            {
                                points.Remove(points[points.Count - 1]);
                                firstPoint = null;
                                commandCenter.WriteInfo("已放弃所有线段。", false);
                                step = 0;
                            }
                            else
                            {
                                CreateWipeOut();
                                break;
                            }
                        }
                        else if (res2.Option == " ")
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Input that carries neither a point nor an option finishes the polygon
                        // from the collected vertices.
                        CreateWipeOut();
                        break;
                    }
                }
                else if (step == 2)
                {
                    var createOperate2 = curMethod.Steps[2];
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();
                    // Selects one element; only an LcPolyLine that reports IsClosed goes on to
                    // conversion.
                    var res4 = await elementInputerOnce.Execute(createOperate2.Options);
                    if (elementInputerOnce.isCancelled)//ESC键退出
                    {
                        Cancel();
                        break;
                    }
                    if (res4.ValueX != null && res4.ValueX is LcPolyLine)
                    {
                        polyLine = (LcPolyLine)res4.ValueX;
                        if (polyLine.IsClosed)
                        {
                            // A false result leaves the step at 2, so the selection prompt repeats
                            // after the message. Any other element or an open polyline repeats the
                            // prompt silently.
                            bool temp11 = CreateWipeOut(polyLine);
                            if (temp11 == true)
                            {
                                step = 3;
                            }
                            else
                            {
                                commandCenter.WriteInfo("多段线必须闭合，并且只能由直线段构成。", false);
                            }
                        }
                    }
                }
                else if (step == 3)
                {
                    var createOperate3 = curMethod.Steps[3];
                    CmdTextInputer textInputer1 = new(this.docEditor);
                    textInputer1.InputSystem.DynamicInput.SetInputEditValue();
                    var res5 = await textInputer1.Execute(createOperate3.Options);
                    if (textInputer1.isCancelled)//ESC键退出
                    {
                        Cancel();
                        break;
                    }
                    // Only the exact text "Y" continues, with no case folding; any other answer
                    // ends the command and keeps the polyline.
                    if (res5.ToString() != "Y")
                    {
                        break;
                    }
                    if (polyLine != null)
                    {
                        // Removing the source polyline ends the command here. Step 4 is reached
                        // from this step only when polyLine is null.
                        bool result = vportRt.ActiveElementSet.Elements.Remove(polyLine);
                        break;
                    }
                    step = 4;
                }
                else
                {
                    var createOperate4 = curMethod.Steps[4];
                    CmdTextInputer textInputer = new(this.docEditor);
                    textInputer.InputSystem.DynamicInput.SetInputEditValue();
                    var res6 = await textInputer.Execute(createOperate4.Options);
                    if (textInputer.isCancelled)//ESC键退出
                    {
                        Cancel();
                        break;
                    }
                    // The answer must be exactly "ON", "OFF" or "D"; anything else leaves
                    // borderStyle unchanged.
                    if (res6.ToString() == "ON")
                    {
                        borderStyle = LcWipeOut.BorderStyle.On;
                    }
                    else if (res6.ToString() == "OFF")
                    {
                        borderStyle = LcWipeOut.BorderStyle.Off;
                    }
                    else if (res6.ToString() == "D")
                    {
                        borderStyle = LcWipeOut.BorderStyle.ShowNoPlot;
                    }
                    // After the mode is set, the loop returns to asking for a first point.
                    step = 0;
                }
            }
            // Emptying the list makes DrawTemp return early, so no preview lines remain after the
            // command.
            points = new List<Vector2>();
            inputer = null;
            EndCreating();
        }


        /// <summary>
        /// Builds the polygon from the vertices in input order and tags it with the current static
        /// borderStyle.
        /// </summary>
        public void CreateWipeOut()
        {
            Polygon2d polygon2d = new Polygon2d();
            polygon2d.Points = points.ToArray();
            vportRt.ActiveElementSet.AddWipeOut(polygon2d, borderStyle);
        }

        /// <summary>
        /// Collects each Line2d's start and end in segment order and skips a point already in the
        /// list. With segments A→B, B→C and C→A and equal shared endpoints, the result is [A,B,C].
        /// It returns false at the first segment that is not a Line2d, before anything is added.
        /// </summary>
        public bool CreateWipeOut(LcPolyLine polyLine)
        {
            List<Vector2> li22 = new List<Vector2>();
            foreach (var curve2d in polyLine.Curve2ds)
            {
                if (curve2d is Line2d)
                {
                    if (!li22.Contains((curve2d as Line2d).Start))
                    {
                        li22.Add((curve2d as Line2d).Start);
                    }
                    if (!li22.Contains((curve2d as Line2d).End))
                    {
                        li22.Add((curve2d as Line2d).End);
                    }
                   

                }
                else
                {
                    return false;
                }
                
            }
            Polygon2d polygon2d = new Polygon2d();
            polygon2d.Points = li22.ToArray();
            vportRt.ActiveElementSet.AddWipeOut(polygon2d, borderStyle);
            return true;
        }


        public override void Cancel()
        {
            base.Cancel();
            commandCtrl.DeletePrompt();
        }

        public override void DrawTemp(LcCanvas2d canvas)
        {   
            // Returns early when there are no vertices yet, such as before the first point or
            // after the command ends.
            if (points == null || points.Count <= 0)
                return;
            var paint = LcPaint.Default;
            var p = inputer?.InputP;
            if (points.Count == 1)
            {
                // With one vertex, a single rubber line follows the cursor position InputP.
                canvas.DrawLine(paint, points[0], p);
            }
            else
            {
                for (int i = 1; i < points.Count; i++)
                {
                    var p1 = points[i - 1];
                    var p2 = points[i];
                    canvas.DrawLine(paint, p1, p2);
                }
                // With two or more vertices, the placed edges are drawn, plus lines from the first
                // and the last vertex to the cursor, which previews the closed outline.
                canvas.DrawLine(paint, points[0], p); // 起点至追踪线
                canvas.DrawLine(paint, points[points.Count - 1], p);
            }
        }

       
        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            var pl = (element as LcWipeOut).Polygon2d;
            // A polygon with fewer than three vertices is not drawn at all.
            if(pl.Points.Length>=3)
            {
                // Drawn once with the default paint and once with isStroke set, both using the
                // background-colour paint from GetWipeOutPen.
                canvas.DrawCurve(GetWipeOutPen(), pl, offset);
                canvas.DrawCurve(GetWipeOutPen(true), pl, offset);
            }
        }

        /// <summary>
        /// Same as the offset overload, but it places the polygon with a matrix.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var pl = (element as LcWipeOut).Polygon2d;
            if (pl.Points.Length >= 3)
            {
                canvas.DrawCurve(GetWipeOutPen(), pl, matrix);
                canvas.DrawCurve(GetWipeOutPen(true), pl, matrix);
            }
        }
        LcPaint GetWipeOutPen(bool isStroke = false)
        {
            // Uses the display preference for the 2D background colour; isStroke is passed through
            // to GetPaint.
            return GetPaint(docRt, (uint)AppRuntime.Preferences.Display.BackGround2dColor, 0, "", 1, isStroke);
        }

        public override void CreateElement(LcElement element, Matrix3 matrix)
        {
            AddTransformedWipeOut(element, matrix);
        }

        /// <summary>
        /// Mirroring uses only the matrix, and mirrAngel is not read.
        /// </summary>
        public override void CreateMirrorElement(LcElement element, Matrix3 matrix, double mirrAngel)
        {
            AddTransformedWipeOut(element, matrix);
        }
        public override void CreateElement(LcElement element, Vector2 basePoint, double scaleFactor)
        {
            // Builds a scale about basePoint; a factor of 2 doubles each vertex's distance from
            // basePoint.
            Matrix3 matrix = Matrix3.GetScale(scaleFactor, basePoint);
            AddTransformedWipeOut(element, matrix);

        }

        /// <summary>
        /// The scale factor is ignored here; only matrix3 is applied.
        /// </summary>
        public override void CreateElement(LcElement element, double scaleFactor, Matrix3 matrix3)
        {
            AddTransformedWipeOut(element, matrix3);
        }

        public override void CreateElement(LcElement element, Vector2 basePoint, Vector2 scaleVector)
        {
            // Passes the base point, the per-axis scale vector and the element's bounding box to
            // Matrix3.GetScale.
            Matrix3 matrix = Matrix3.GetScale(basePoint, scaleVector, element.BoundingBox);
            AddTransformedWipeOut(element, matrix);
        }

        /// <summary>
        /// Adds a new wipeout built from the multiplied polygon and the source element's own border
        /// style, not the static one.
        /// </summary>
        private void AddTransformedWipeOut(LcElement element, Matrix3 matrix)
        {
            var wipeOut = element as LcWipeOut;
            vportRt.ActiveElementSet.AddWipeOut(wipeOut.Polygon2d.Multiply(matrix), wipeOut.borderStyle);
        }

        public override void DrawAuxLines(LcCanvas2d canvas)
        {

        }

        public override List<PropertyObserver> GetPropertyObservers()
        {
            return [
             new()
            {
                Name = "StartX",
                DisplayName = "位置 X 坐标",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = ele => (ele as LcWipeOut).Location.X,
                Setter = (ele, value) =>
                {
                    var wipeOut = ele as LcWipeOut;
                    var x = Convert.ToDouble(value);
                    var newStart = new Vector2(x, wipeOut.Location.Y);
                    // Moves the whole element by the difference; with Location.X at 10, setting 25
                    // translates it by 15 in x.
                    ele.Translate(x - wipeOut.Location.X, 0);
                },
            },
            new()
            {
                Name = "StartY",
                DisplayName = "位置 Y 坐标",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = ele => (ele as LcWipeOut).Location.Y,
                Setter = (ele, value) =>
                {
                    var wipeOut = ele as LcWipeOut;
                    var x = Convert.ToDouble(value);
                    var newStart = new Vector2(wipeOut.Location.X, x);
                    // Moves the element by the same kind of difference along y only.
                    ele.Translate(0, x - wipeOut.Location.Y);
                },
            },
            new()
            {
                Name = "Angle",
                DisplayName = "角度",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = ele => 0,
            },
        ];
        }

        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var wipeout = element as LcWipeOut;
            var grips = new List<ControlGrip>();
            var polygon2d=wipeout.Curve as Polygon2d;
            // For each vertex it offers a grip at the vertex and one at the next vertex, with the
            // last wrapping to index 0. Grip names carry the vertex index that DrawDragGrip and
            // SetDragGrip parse.
            for (int i = 0; i < polygon2d.Points.Count(); i++)
            {
                var start = polygon2d.Points[i];
                var end = new Vector2();
                var index1 = i + 1;
                if (i + 1 < polygon2d.Points.Count())
                {
                    end = polygon2d.Points[i + 1];
                    index1 = i + 1;
                }
                else
                {
                    end = polygon2d.Points[0];
                    index1 = 0;
                }
                var grip = new ControlGrip
                {
                    Element = wipeout,
                    Name = "wipe_" + i,
                    Position = start
                };
                // A grip is skipped when an existing grip's position compares equal with ==. So
                // with four distinct vertices, wipe_0 to wipe_3 each appear once, and a repeated
                // position keeps only its first grip.
                if (grips.Where(x => x.Position == start).Count() == 0)
                {
                    grips.Add(grip);
                }
                var grip1 = new ControlGrip
                {
                    Element = wipeout,
                    Name = "wipe_" + index1,
                    Position = end
                };
                if (grips.Where(x => x.Position == end).Count() == 0)
                {
                    grips.Add(grip1);
                }

            }
            return grips.ToArray();
        }

        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            // Nothing is drawn until SetDragGrip has stored the element being dragged.
            if (_wipeOut == null)
                return;
            var curve2d = _wipeOut.Curve;
            var lyingPolyline = (curve2d as Polygon2d);
            var points = lyingPolyline.Points;
            // Takes the text after "_" in the stored grip name as the vertex index.
            var index = Convert.ToInt32(JsString.split(_gripName, "_")[1]);
            int index1;//要移动点的前一个索引
            // Neighbours wrap around the polygon; with four vertices, index 0 has neighbours 3 and
            // 1, and index 3 has neighbours 2 and 0.
            if (index - 1 >= 0)
            {
                index1 = index - 1;
            }
            else
            {
                var left = points.Length - 1;
                index1 = left;

            }
            int index2;//要移动点的后一个索引
            if (index + 1 <= points.Length - 1)
            {
                index2 = index + 1;

            }
            else
            {
                var left = 0;
                index2 = left;
            }
            // Draws an auxiliary line from the original vertex to the drag position, and
            // element-pen lines from both neighbours to that position.
            canvas.DrawLine(Constants.AuxOrangePaint, points[index], _position);
            canvas.DrawLine(GetDrawPen(_wipeOut, true), points[index1], _position);
            canvas.DrawLine(GetDrawPen(_wipeOut, true), points[index2], _position);
        }

        LcWipeOut _wipeOut;
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
           
            var wipeout = element as LcWipeOut;
            _wipeOut = wipeout;
            // Calls made during the drag only record the grip name and position, so one of them
            // must come before the final call, which reads _gripName.
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
            }
            else
            {
                var position1 = position;               
                var curve2d = new Polygon2d();
                // Edits a Polygon2d filled by Copy from the current curve rather than the
                // element's curve object itself.
                curve2d.Copy(_wipeOut.Curve);
                var index = Convert.ToInt32(JsString.split(_gripName, "_")[1]);
                curve2d.Points[index] =position1;              
                // Replaces the element's geometry with the edited copy, passing BorderStyle.On and
                // true.
                _wipeOut.Set(LcWipeOut.BorderStyle.On, true, curve2d);               
            }
        }
        /// <summary>
        /// Set in ExecCreate from the chosen method's name.
        /// </summary>
        private string _methodName;
        private string _methodArg;
        /// <summary>
        /// Holds a name of the form "wipe_&lt;index&gt;", as produced by GetControlGrips.
        /// </summary>
        private string _gripName; // 添加字段保存当前夹点
        /// <summary>
        /// Latest drag position, read by DrawDragGrip.
        /// </summary>
        private Vector2 _position;
    }
}
