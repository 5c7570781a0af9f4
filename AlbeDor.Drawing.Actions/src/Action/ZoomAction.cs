/*
 * Zooms the viewport to a window given by two corner points, or to the extent of all elements,
 * through a command-line prompt loop. ExecZoom moves between the three prompts of CreateMethods
 * using labels. A point at the first prompt becomes one corner and leads to the opposite-corner
 * prompt. Option W asks for the first corner first, and option A zooms to the union of element
 * bounds. firstPoint is shared with DrawAuxLines, which draws the rectangle from it to the cursor.
 * Every exit from the loop reaches EndCreating.
 */
using System;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions.Action
{
    /// <summary>
    /// 视图缩放动作
    /// </summary>
     public class ZoomAction : ElementAction
    {
        #region 属性

        /// <summary>
        /// 创建方法
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {
                // Steps are used by index: Steps[0] is the main prompt, Steps[1] asks for the
                // opposite corner, and Steps[2] asks for the first corner under option W.
                Name = "Zoom",
                Description = "比例缩放",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){ Name = "Step0", Options = "ZOOM [全部(A) 窗口(W)] <实时>: "},
                    new LcCreateStep(){ Name = "Step1", Options = "ZOOM 指定对角点:"},
                    new LcCreateStep(){ Name = "Step2", Options = "ZOOM 指定第一个角点:"},
                }
            }
        };

        /// <summary>
        /// 辅助线
        /// </summary>
        private Vector2 firstPoint;
        /// <summary>
        /// secondPoint is read only to build the zoom window; firstPoint also feeds DrawAuxLines,
        /// which draws nothing while it is null.
        /// </summary>
        private Vector2 secondPoint;
        #endregion

        //构造函数
        public ZoomAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        #region 创建

        /// <summary>
        /// 视图缩放
        /// </summary>
        /// <param name="args"></param>
        public async void ExecZoom(string[] args = null)
        {
            //启动创建
            StartCreating();

            //输入器
            PointInputer pointInputer = new PointInputer(docEditor);

            //当前操作
            LcCreateMethod curMethod = CreateMethods[0];

            #region 输入
            // The loop repeats only through continue on an unknown option; every other path leaves
            // with break, and goto moves between the labelled steps.
            while (true)
            {
                LcCreateStep step0 = curMethod.Steps[0];

                // A first argument of A or W, in any case, skips the first prompt; the prompt text
                // plus the option is echoed to the command line as if it had been typed.
                if (args != null && args.Length > 0)
                {
                    string op = args[0].ToUpper();
                    if (op == "A" || op == "W")
                    {
                        commandCtrl.WriteInfo("命令:ZOOM");
                        commandCtrl.WriteInfo(step0.Options + op);
                        switch (op)
                        {
                            case "A": goto Label2;
                            case "W": goto Label1;
                            default: break;
                        }
                    }
                }

                //设置动态输入显示输入值框
                pointInputer.InputSystem.DynamicInput.SetInputEditValue();
                //输入第一点
                InputResult iptResult0 = await pointInputer.Execute(step0.Options, false);

                // A null result ends the command without zooming.
                if (iptResult0 == null)
                {
                    break;
                }

                // A point here becomes the first window corner and falls through to Label0 for the
                // opposite corner.
                if (iptResult0.ValueX != null)
                {
                    firstPoint = (Vector2)iptResult0.ValueX;
                }
                else if (iptResult0.Option == null)
                {
                    // No point and no option also ends the command without zooming.
                    break;
                }
                else if (iptResult0.Option.ToUpper() == "A")
                {
                    goto Label2;
                }
                else if (iptResult0.Option.ToUpper() == "W")
                {
                    goto Label1;
                }
                else
                {
                    // Any other option text shows the first prompt again.
                    continue;
                }

                //窗口
                Label0:
                LcCreateStep step1 = curMethod.Steps[1];

                //设置动态输入显示输入坐标框
                pointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                //输入第二点
                InputResult iptResult1 = await pointInputer.Execute(step1.Options, false);

                if (iptResult1 == null)
                {
                    break;
                }

                if (iptResult1.ValueX != null)
                {
                    secondPoint = (Vector2)iptResult1.ValueX;

                    // The box can be built from the two corners in either order; for example,
                    // (10,5) and (0,0) give min (0,0) and max (10,5).
                    Box2 box = new Box2().SetFromPoints(new Vector2[] { firstPoint, secondPoint });

                    //缩放到之前定义的矩形框以适配视图
                    vportRt.ResetZoom(box);
                    break;
                }
                else
                {
                    // A non-point answer reports an invalid window and asks for the opposite
                    // corner again, keeping firstPoint.
                    commandCtrl.WriteInfo("窗口说明无效。");
                    goto Label0;
                }

                //窗口缩放：指定第一个角点
                Label1:
                while (true)
                {
                    // Under option W the first-corner prompt repeats until a point is given, then
                    // control jumps to the opposite-corner step.
                    LcCreateStep step2 = curMethod.Steps[2];

                    //设置动态输入显示输入坐标框
                    pointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                    //输入第一点
                    iptResult0 = await pointInputer.Execute(step2.Options, false);
                    
                    if (iptResult0 == null)
                    {
                        break;
                    }

                    if (iptResult0.ValueX != null)
                    {
                        firstPoint = (Vector2)iptResult0.ValueX;
                        goto Label0;
                    }
                    else
                    {
                        commandCtrl.WriteInfo("窗口说明无效。");
                    }
                }
                // Reached only when the first-corner prompt returns null.
                break;

                //全部缩放
                Label2:

                Box2 bbox = new Box2();
                // Starting empty lets Union grow the box from the first element that is kept.
                bbox.MakeEmpty();
                foreach (LcElement element in vportRt.ActiveElementSet.Elements)
                {
                    // An element is skipped when its bounding box width, height, max or min prints
                    // as "NaN", so it does not enter the union.
                    if (element.BoundingBox.Width.ToString() == "NaN")
                    {
                        continue;
                    }

                    if (element.BoundingBox.Height.ToString() == "NaN")
                    {
                        continue;
                    }

                    if (element.BoundingBox.Max.ToString() == "NaN")
                    {
                        continue;
                    }

                    if (element.BoundingBox.Min.ToString() == "NaN")
                    {
                        continue;
                    }

                    bbox.Union(element.BoundingBox);
                }
                // If no element is usable, the box passed here is still empty.
                vportRt.ResetZoom(bbox);
                break;
            }
            #endregion

            //结束创建
            EndCreating();
        }

        #endregion

        #region  绘制

        /// <summary>
        /// 绘制辅助线
        /// </summary>
        /// <param name="canvas"></param>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            // No rectangle is drawn until a first corner exists.
            if (firstPoint == null)
                return;

            // A new PointInputer is created only to read InputP, the current cursor point.
            PointInputer pointInputer = new PointInputer(docEditor);

            Vector2 p3 = pointInputer.InputP;

            Vector2 p1 = firstPoint;
            Vector2 p2 = p3;

            // The other two corners mix coordinates: first corner (0,0) and cursor (10,5) give
            // (0,5) and (10,0), and the four sides are drawn A-B-C-D.
            Vector2 p11 = new Vector2(p1.X, p2.Y);
            Vector2 p12 = new Vector2(p2.X, p1.Y);

            Vector2 ptA = p1;
            Vector2 ptB = p11;
            Vector2 ptC = p2;
            Vector2 ptD = p12;

            //将设置应用到绘制器
            LcPaint paint = new LcPaint()
            {
                Color = Color.Gray,
                IsStroke = true
            };

            //绘制边界
            canvas.DrawLine(paint, ptA, ptB);
            canvas.DrawLine(paint, ptB, ptC);
            canvas.DrawLine(paint, ptC, ptD);
            canvas.DrawLine(paint, ptD, ptA);
        }

        #endregion
    }
}
