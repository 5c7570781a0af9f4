/*
 * Runs an interactive copy command that adds translated clones of a set of elements to the
 * viewport's active element set. It takes the document's current selection, or prompts until at
 * least one element is picked. An async loop over CopyStep then reads a base point, a second
 * point, a displacement, an array count or a mode keyword, and commits clones through
 * MoveCurrentSelectElement or ArrayCurrentSelectElement. Each committed batch is pushed onto
 * BeforeCopyElements so the U keyword can remove the newest one. While input is pending, DrawTrans
 * previews the copy according to CurrentDrawTran, which the loop sets, and EndAction resets the
 * viewport and selection when the loop reaches End.
 */
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions.Action
{
    /// <summary>
    /// 复制
    /// </summary>
    public class CopyAction : ViewPortRtAction, ITransformDrawer
    {
        #region  --------------------属性字段--------------------------
        /// <summary>
        /// 静态创建方法
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {
                Name = "Copy",
                Description = "复制",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){Name="Step0", Options= "Copy 选择对象: "},
                    new LcCreateStep(){Name="Step1", Options= "COPY 指定基点或 [位移(D) 模式(O) 多个(M)]: "},
                    new LcCreateStep(){Name="Step2", Options= "COPY 指定第二个点或 [矩阵(A)]: "},
                    new LcCreateStep(){Name="Step3", Options= "COPY 输入要进行阵列的项目数: "},
                    new LcCreateStep(){Name="Step4", Options= "COPY 指定第二个点或 [布满(F)]: "},
                    new LcCreateStep(){Name="Step5", Options= "COPY 指定位移: "},
                    new LcCreateStep(){Name="Step6", Options= "COPY 输入复制模式选项或 [单个(S) 多个(M)]: "},
                    new LcCreateStep(){Name="Step7", Options= "COPY 指定基点或 [位移(D) 模式(O)]: "},
                }
            },
        };

        /// <summary>
        /// 复制命令的输入步骤
        /// </summary>
        private enum CopyStep
        {
            /// <summary>
            /// States of the prompt loop in CopyExecAction order, not the Steps index order:
            /// Displacement reads Steps[5], ArrayNumber Steps[3], ArrayPoint Steps[4] and Mode
            /// Steps[6]. Reaching End stops the loop.
            /// </summary>
            BasePoint,
            SecondPoint,
            Displacement,
            ArrayNumber,
            ArrayPoint,
            Mode,
            End
        }

        /// <summary>
        /// 点输入器
        /// </summary>
        private PointInputer PointInputer { get; set; }

        /// <summary>
        /// 选择对象输入器
        /// </summary>
        ElementSetInputer ElementSetInputer { get; set; }

        /// <summary>
        /// 单图元选择输入器
        /// </summary>
        ElementInputerOnce ElementInputerOnce { get; set; }

        /// <summary>
        /// 文本命令输入器
        /// </summary>
        private CmdTextInputer CmdTextInputer { get; set; }

        /// <summary>
        /// 当前选中图元
        /// </summary>
        private List<LcElement> CurrentSelectElement { get; set; }

        /// <summary>
        /// 复制前的图元
        /// </summary>
        private List<List<LcElement>> BeforeCopyElements { get; set; }

        /// <summary>
        /// 复制基点
        /// </summary>
        private Vector2 CopyBasePoint { get; set; }

        /// <summary>
        /// 复制端点
        /// </summary>
        private Vector2 CopyEndPoint { get; set; }

        /// <summary>
        /// 当前绘制
        /// </summary>
        private string CurrentDrawTran { get; set; }

        /// <summary>
        /// 复制对象个数
        /// </summary>
        private int CopyArrayNumber { get; set; }

        /// <summary>
        /// 复制对象是否矩阵
        /// </summary>
        private bool CopyArrayFull { get; set; }

        /// <summary>
        /// Static, so a single/multiple choice made with O or M also applies to later Copy commands
        /// in the same process. True keeps the second-point prompt repeating after each copy until
        /// E.
        /// </summary>
        private static bool CopyNumberMultiple { get; set; } = true;
        #endregion

        #region ---------------构造函数-------------------
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="docEditor"></param>
        public CopyAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // The same inputers serve every prompt: PointInputer for base, second, displacement
            // and array points, CmdTextInputer for the array count and mode text.
            commandCtrl.WriteInfo("命令：Copy");
            ElementSetInputer = new ElementSetInputer(docEditor);
            CmdTextInputer = new CmdTextInputer(docEditor);
            PointInputer = new PointInputer(docEditor, null);
            CurrentSelectElement = new List<LcElement>();
            BeforeCopyElements = new List<List<LcElement>>();
        }

        /// <summary>
        /// 默认构造函数
        /// </summary>
        private CopyAction() { }

        /// <summary>
        /// Returns this so the viewport can be set in the same expression that creates the action.
        /// </summary>
        public CopyAction SetViewport(ViewportRuntime vportRt)
        {
            base.SetViewPort(vportRt);
            return this;
        }
        #endregion

        #region ------------------方法------------------------

        /// <summary>
        /// 添加动作
        /// </summary>
        /// <param name="args"></param>
        public async void CopyExecCreate(string[] args)
        {
            // The action is started under this name before any prompt, so cancel paths can use
            // base.Cancel and the normal path ends through EndAction.
            StartAction("CopyExecCreate");                                           //激活动作
            LcCreateMethod curMethod = CreateMethods[0];                            //获取复制方法
            // An existing selection is adopted without prompting. Otherwise picks are merged
            // without duplicates and the pick prompt repeats until at least one element is held.
            if (this.docRt.Action.SelectedElements.Count > 0)                       //如果有选中的图元
            {
                CurrentSelectElement.AddRange(this.docRt.Action.SelectedElements);
            }
            else                                                                    //如果没有选中图元
            {
                do
                {
                    LcCreateStep curStep0 = curMethod.Steps[0];
                    ElementSetInputer.InputSystem.DynamicInput.SetInputUnState();   //设置输入无状态
                    var input0 = await ElementSetInputer.Execute(curStep0.Options); //获取输入
                    if (ElementSetInputer.isCancelled)                        //如果动作标记为取消
                    {
                        base.Cancel();                                      //动作取消
                        return;
                    }
                    // Assumes the set inputer returns its picks as a List<LcElement> in ValueX.
                    foreach (LcElement element in (List<LcElement>)input0.ValueX)
                    {
                        if (!CurrentSelectElement.Contains(element))
                        {
                            CurrentSelectElement.Add(element);
                        }
                    }
                } while (CurrentSelectElement.Count <= 0);                     //如果没有选中对象
            }
            // Each case either sets step or leaves it unchanged; an unchanged step asks the same
            // prompt again on the next pass. A break inside a case leaves the switch, not the
            // while loop.
            CopyStep step = CopyStep.BasePoint;
            while (step != CopyStep.End)
            {
                switch (step)
                {
                    case CopyStep.BasePoint:
                    {
                        LcCreateStep curStep1 = curMethod.Steps[1];
                        CurrentDrawTran = "CopyBase";
                        // In multiple mode the " 多个(M)" keyword is dropped from the prompt, and in
                        // single mode it is added back. For example "COPY 指定基点或 [位移(D) 模式(O)
                        // 多个(M)]: " split on " 多个(M)" keeps "COPY 指定基点或 [位移(D) 模式(O)", and "]:" is
                        // appended.
                        if (CopyNumberMultiple)
                        {
                            if (curStep1.Options.Contains("多个(M)"))
                            {
                                curStep1.Options = $"{curStep1.Options.split(" 多个(M)")[0]}]:";
                            }
                        }
                        else
                        {
                            if (!curStep1.Options.Contains("多个(M)"))
                            {
                                curStep1.Options = $"{curStep1.Options.split("]:")[0]} 多个(M)]:";
                            }
                        }
                        PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                        var input1 = await PointInputer.Execute(curStep1.Options, false); //获取输入
                        if (PointInputer.isCancelled)
                        {
                            base.Cancel();                                                  //动作取消
                            return;
                        }
                        // A keyword without a point. D switches to displacement entry with the
                        // origin-based preview. O goes to the mode prompt. M sets multiple mode
                        // and leaves step at BasePoint, so the base point is asked again with the
                        // rewritten prompt.
                        if (input1.ValueX == null && input1.Option != null)
                        {
                            if (input1.Option.ToUpper() == "D")
                            {
                                CurrentDrawTran = "CopyMove";
                                step = CopyStep.Displacement;
                                break;
                            }
                            else if (input1.Option.ToUpper() == "O")
                            {
                                step = CopyStep.Mode;
                                break;
                            }
                            else if (input1.Option.ToUpper() == "M")
                            {
                                CopyNumberMultiple = true;
                                break;
                            }
                            else
                            {
                                PointInputer.WriteInfo("无效的选项关键字。");
                                break;
                            }
                        }
                        // An option that matches no keyword is reported and the base point is asked
                        // again. Otherwise the cast and assignment depend on what the inputer gives back.
                        CopyBasePoint = (Vector2)input1.ValueX;
                        step = CopyStep.SecondPoint;
                        break;
                    }
                    case CopyStep.SecondPoint:
                    {
                        LcCreateStep curStep2 = curMethod.Steps[2];
                        // The array keyword is offered only while CopyArrayFull is set. Multiple
                        // mode appends exit and undo keywords before "]:", and single mode strips
                        // them again. For example "COPY 指定第二个点或 [矩阵(A)]: " becomes "COPY 指定第二个点或
                        // [矩阵(A) 退出(E) 放弃(U)]:".
                        string str = "";
                        if (CopyArrayFull)
                        { str = "矩阵(A) 退出(E) 放弃(U)"; }
                        else
                        { str = "退出(E) 放弃(U)"; }
                        if (CopyNumberMultiple)
                        {
                            if (!curStep2.Options.Contains(str))
                            {
                                curStep2.Options = $"{curStep2.Options.split("]:")[0]} {str}]:";
                            }
                        }
                        else if (!CopyNumberMultiple)
                        {
                            if (curStep2.Options.Contains(str))
                            {
                                curStep2.Options = $"{curStep2.Options.split($" {str}")[0]}]:";
                            }
                        }
                        // The base point is written to the document's snap previous point only
                        // when the dynamic input's previous point differs from it. This happens
                        // before the input is switched to length/angle entry.
                        if (CopyBasePoint != PointInputer.InputSystem.DynamicInput.PrePoint)
                        {
                            docEditor.DocRt.Document.SnapPrePoint = CopyBasePoint.Clone();   //临时写入基点
                        }
                        PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                        var input2 = await PointInputer.Execute(curStep2.Options, false); //获取输入
                        if (PointInputer.isCancelled)
                        {
                            base.Cancel();                                                  //动作取消
                            return;
                        }
                        if (input2.ValueX == null && input2.Option != null)
                        {
                            // A enters array mode with the span taken as one spacing
                            // (CopyArrayFull false). The count is asked only the first time; after
                            // that the stored CopyArrayNumber is reused.
                            if (input2.Option.ToUpper() == "A")
                            {
                                CopyArrayFull = false;
                                CurrentDrawTran = "CopyArray";
                                if (CopyArrayNumber == 0)
                                {
                                    step = CopyStep.ArrayNumber;
                                }
                                else
                                {
                                    step = CopyStep.ArrayPoint;
                                }
                                break;
                            }
                            else if (input2.Option.ToUpper() == "E")
                            {
                                step = CopyStep.End;
                                break;
                            }
                            else if (input2.Option.ToUpper() == "U")
                            {
                                // U removes the newest committed batch. Each element is
                                // initialized against the document, removed from the active set
                                // and notified with OnBatchInsertAfter, then the batch is dropped.
                                // With no batches nothing happens. Either way the second point is
                                // asked again.
                                if (BeforeCopyElements.Count == 0)
                                {
                                    break;
                                }
                                foreach (LcElement element in BeforeCopyElements.Last())//反初始化
                                {
                                    element.Initilize(vportRt.ActiveElementSet.Document);
                                    vportRt.ActiveElementSet.RemoveElement(element);
                                    element.OnBatchInsertAfter();
                                }
                                BeforeCopyElements.Remove(BeforeCopyElements.Last());
                                break;
                            }
                            else
                            {
                                // A numeric keyword uses the inputer's Extent as the point when
                                // Extent is present, and then falls through to the commit below.
                                // Any other keyword is reported and the prompt repeats.
                                if (int.TryParse(input2.Option, out _))
                                {
                                    if (input2.Extent != null) input2.ValueX = input2.Extent;
                                }
                                else
                                {                                                            //动态输入给值的情况
                                    PointInputer.WriteInfo("点无效。");
                                    break;
                                }
                            }
                        }
                        // Commits one copy or one array. With CopyArrayFull the span is divided
                        // into equal steps: base (0,0), end (30,0) and count 4 give spacing
                        // (10,0), so clones are placed at x = 10, 20 and 30. Without it the span
                        // itself is the spacing. Single mode ends after this commit, while
                        // multiple mode stays on SecondPoint for further copies from the same
                        // base.
                        CopyEndPoint = (Vector2)input2.ValueX;
                        if (CurrentDrawTran == "CopyArray")
                        {
                            if (CopyArrayFull)
                            {
                                ArrayCurrentSelectElement((CopyEndPoint - CopyBasePoint) / (CopyArrayNumber - 1));
                            }
                            else
                            {
                                ArrayCurrentSelectElement(CopyEndPoint - CopyBasePoint);
                            }
                            if (!CopyNumberMultiple)
                            {
                                step = CopyStep.End;
                            }
                        }
                        else
                        {
                            MoveCurrentSelectElement(CopyBasePoint, CopyEndPoint);    //移动到新位置
                            if (!CopyNumberMultiple)
                            {
                                step = CopyStep.End;
                            }
                        }
                        break;
                    }
                    case CopyStep.Displacement:
                    {
                        // The entered point is used as an offset from the origin, not from a base
                        // point. This matches the CopyMove preview, which also draws from (0,0).
                        LcCreateStep curStep5 = curMethod.Steps[5];
                        PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                        var input5 = await PointInputer.Execute(curStep5.Options, false);  //获取输入
                        if (PointInputer.isCancelled)
                        {
                            base.Cancel();                                                  //动作取消
                            return;
                        }
                        if (input5.ValueX == null && input5.Option != null)
                        {
                            // A bare integer n is taken as the offset (n, n); for example "5"
                            // copies by (5,5). Displacement always ends the command after one
                            // copy. A non-integer keyword is reported and asked again.
                            if (int.TryParse(input5.Option, out int number))
                            {
                                CopyEndPoint = new Vector2(number, number);
                                MoveCurrentSelectElement(new Vector2(0, 0), CopyEndPoint);    //移动到新位置
                                step = CopyStep.End;
                            }
                            else
                            {                                                            //动态输入给值的情况
                                PointInputer.WriteInfo("需要 2 和 32767 之间的正整数。");
                            }
                            break;
                        }
                        CopyEndPoint = (Vector2)input5.ValueX;
                        MoveCurrentSelectElement(new Vector2(0, 0), CopyEndPoint);    //移动到新位置
                        step = CopyStep.End;
                        break;
                    }
                    case CopyStep.ArrayNumber:
                    {
                        LcCreateStep curStep3 = curMethod.Steps[3];
                        CmdTextInputer.InputSystem.DynamicInput.SetInputEditValue();
                        var input3 = await CmdTextInputer.Execute(curStep3.Options); //获取输入
                        if (CmdTextInputer.isCancelled)                         //如果动作标记为取消
                        {
                            base.Cancel();                                      //动作取消
                            return;
                        }
                        // Any integer is stored here, including 0 or negatives. With a count of 1
                        // or less, CopyArrayCreate yields no clones, and a count of 0 sends a
                        // later A back to this prompt.
                        if (int.TryParse(input3.ValueX.ToString(), out int number))
                        {
                            CopyArrayNumber = number;
                            step = CopyStep.ArrayPoint;
                        }
                        else
                        {                                                            //动态输入给值的情况
                            PointInputer.WriteInfo("需要点或选项关键字。");
                        }
                        break;
                    }
                    case CopyStep.ArrayPoint:
                    {
                        // Uses the same prompt rewriting as SecondPoint, with the fill keyword
                        // offered only while CopyArrayFull is set.
                        LcCreateStep curStep4 = curMethod.Steps[4];
                        string str = "";
                        if (CopyArrayFull)
                        { str = "布满(A) 退出(E) 放弃(U)"; }
                        else
                        { str = "退出(E) 放弃(U)"; }
                        if (CopyNumberMultiple)
                        {
                            if (!curStep4.Options.Contains(str))
                            {
                                curStep4.Options = $"{curStep4.Options.split("]:")[0]} {str}]:";
                            }
                        }
                        else if (!CopyNumberMultiple)
                        {
                            if (curStep4.Options.Contains(str))
                            {
                                curStep4.Options = $"{curStep4.Options.split($" {str}")[0]}]:";
                            }
                        }
                        CmdTextInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                        var input4 = await PointInputer.Execute(curStep4.Options, false); //获取输入
                        if (PointInputer.isCancelled)
                        {
                            base.Cancel();                                                  //动作取消
                            return;
                        }
                        if (input4.ValueX == null && input4.Option != null)
                        {
                            // F switches to fill mode and returns to SecondPoint, where the picked
                            // end point is divided into CopyArrayNumber - 1 equal steps. E and U
                            // behave as in SecondPoint.
                            if (input4.Option.ToUpper() == "F")
                            {
                                CopyArrayFull = true;
                                CurrentDrawTran = "CopyArray";
                                step = CopyStep.SecondPoint;
                                break;
                            }
                            else if (input4.Option.ToUpper() == "E")
                            {
                                step = CopyStep.End;
                                break;
                            }
                            else if (input4.Option.ToUpper() == "U")
                            {
                                if (BeforeCopyElements.Count == 0)
                                {
                                    break;
                                }
                                foreach (LcElement element in BeforeCopyElements.Last())//反初始化
                                {
                                    element.Initilize(vportRt.ActiveElementSet.Document);
                                    vportRt.ActiveElementSet.RemoveElement(element);
                                    element.OnBatchInsertAfter();
                                }
                                BeforeCopyElements.Remove(BeforeCopyElements.Last());
                                break;
                            }
                            else
                            {
                                PointInputer.WriteInfo("无效的选项关键字。");
                                break;
                            }
                        }
                        // Commits the array with the same spacing rule as SecondPoint. Single mode
                        // then ends the command.
                        CopyEndPoint = (Vector2)input4.ValueX;
                        if (CurrentDrawTran == "CopyArray")
                        {
                            if (CopyArrayFull)
                            {
                                ArrayCurrentSelectElement((CopyEndPoint - CopyBasePoint) / (CopyArrayNumber - 1));
                            }
                            else
                            {
                                ArrayCurrentSelectElement(CopyEndPoint - CopyBasePoint);
                            }
                            if (!CopyNumberMultiple)
                            {
                                step = CopyStep.End;
                            }
                        }
                        else
                        {
                            step = CopyStep.Mode;
                        }
                        break;
                    }
                    case CopyStep.Mode:
                    {
                        // Mode text is compared without case. S or M set the static mode flag and
                        // return to BasePoint, whose prompt is rewritten to match. Anything else
                        // is reported and asked again.
                        LcCreateStep curStep6 = curMethod.Steps[6];
                        CmdTextInputer.InputSystem.DynamicInput.SetInputUnState();
                        var input6 = await CmdTextInputer.Execute(curStep6.Options);//获取输入
                        if (CmdTextInputer.isCancelled)                         //如果动作标记为取消
                        {
                            base.Cancel();                                      //动作取消
                            return;
                        }
                        if (input6.ValueX.ToUpper() == "S")
                        {
                            CopyNumberMultiple = false;
                            step = CopyStep.BasePoint;
                        }
                        else if (input6.ValueX.ToUpper() == "M")
                        {
                            CopyNumberMultiple = true;
                            step = CopyStep.BasePoint;
                        }
                        else
                        {
                            PointInputer.WriteInfo("无效的选项关键字。");
                        }
                        break;
                    }
                }
            }
            // Reached only when the loop hits End. Every cancel path returns earlier through
            // base.Cancel instead.
            EndAction();
        }

        #endregion

        #region --------------实现接口--------------------
        /// <summary>
        /// 绘制
        /// </summary>
        /// <param name="canvas"></param>
        /// <returns></returns>
        public Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            // Preview callback for the transform drawer. mp is the pending cursor point of
            // PointInputer, and CurrentDrawTran chooses the preview. Drawing goes straight to the
            // canvas, so no matrix is returned.
            Vector2 mp = PointInputer?.InputP;
            switch (CurrentDrawTran)
            {
                case "CopyBase":
                    DrawCopyBase(canvas, mp);
                    break;
                case "CopyMove":
                    DrawCopyMove(canvas, mp);
                    break;
                case "CopyArray":
                    DrawCopyArray(canvas, mp);
                    break;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// 是否需要更新缓存
        /// </summary>
        public bool NeedUpdateCache { get; set; }
        #endregion




        /// <summary>
        /// 绘制缓存
        /// </summary>
        /// <param name="canvas"></param>
        public void DrawCache(LcCanvas2d canvas)
        {
            
        }

        /// <summary>
        /// 绘制基点移动图元
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="mp"></param>
        private void DrawCopyBase(LcCanvas2d canvas, Vector2 mp)
        {
            // Nothing is drawn until a base point exists and elements are held. Each element is
            // drawn through its ElementAction with a move matrix from the base point to the
            // cursor, plus a rubber line, so the preview never changes the elements themselves.
            if (CurrentSelectElement == null || CopyBasePoint == null)
            {
                return;
            }
            if (CurrentSelectElement.Count== 0)
            {
                return;
            }
            Matrix3 matrix = Matrix3.GetMove(CopyBasePoint, mp);
            canvas.DrawLine(Constants.AuxOrangePaint, CopyBasePoint, mp);
            foreach (LcElement element in CurrentSelectElement)
            {
                (element.RtAction as ElementAction).Draw(canvas, element, matrix);
            }
        }

        /// <summary>
        /// 以便宜方式绘制图元
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="mp"></param>
        private void DrawCopyMove(LcCanvas2d canvas, Vector2 mp)
        {
            if (CurrentSelectElement == null)
            {
                return;
            }
            if (CurrentSelectElement.Count == 0)
            {
                return;
            }
            // The origin stands in for the base point, because displacement input is an offset
            // from (0,0).
            Vector2 basePoint = new Vector2(0, 0);
            Matrix3 matrix = Matrix3.GetMove(basePoint, mp);
            canvas.DrawLine(Constants.AuxOrangePaint, basePoint, mp);
            foreach (LcElement element in CurrentSelectElement)
            {
                (element.RtAction as ElementAction).Draw(canvas, element, matrix);
            }
        }

        /// <summary>
        /// 矩阵绘制
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="mp"></param>
        private void DrawCopyArray(LcCanvas2d canvas, Vector2 mp)
        {
            // Without a count there is nothing to lay out, so the shared auxiliary arc is cleared
            // before returning.
            if (CurrentSelectElement == null || CopyBasePoint == null||CopyArrayNumber==0)
            {
                ElementAction.AuxiliaryArc2D = null;
                return;
            }
            if (CurrentSelectElement.Count == 0)
            {
                return;
            }
            // The default matrix is used because the preview clones are already translated. They
            // are rebuilt every frame with the same spacing rule as the commit and are never
            // inserted into the element set.
            Matrix3 matrix = new Matrix3();
            canvas.DrawLine(Constants.AuxOrangePaint, CopyBasePoint, mp);
            Vector2 unitVector = new Vector2();
            if (CopyArrayFull)
            {
                unitVector = (mp - CopyBasePoint) / (CopyArrayNumber - 1);
            }
            else
            {
                unitVector = (mp - CopyBasePoint);
            }
            foreach (LcElement element in CurrentSelectElement)
            {
                List<LcElement> lcElements = CopyArrayCreate(element, unitVector, CopyArrayNumber);
                foreach (LcElement element1 in lcElements)
                {
                    (element1.RtAction as ElementAction).Draw(canvas, element1, matrix);
                }
            }
        }

        /// <summary>
        /// 移动图元到新位置
        /// </summary>
        /// <param name="basePoint"></param>
        /// <param name="endPoint"></param>
        private void MoveCurrentSelectElement(Vector2 basePoint, Vector2 endPoint)
        {
            // Every clone is initialized against the document, moved and inserted first.
            // OnBatchInsertAfter runs only after the whole batch is in the set. The batch is then
            // recorded as one undo unit.
            List<LcElement> AddNumberElements = new List<LcElement>();        //当前个数图元
            foreach (LcElement element in CurrentSelectElement)
            {
                LcElement copyElement = element.Clone();                        // 克隆图元
                copyElement.Initilize(vportRt.ActiveElementSet.Document);      // 初始化，添加至数据库
                copyElement.Move(basePoint, endPoint);                              // 矩阵变化
                vportRt.ActiveElementSet.InsertElement(copyElement);              // 添加至图元集
                AddNumberElements.Add(copyElement);
            }
            foreach (LcElement element in AddNumberElements)
            {
                element.OnBatchInsertAfter();
            }
            BeforeCopyElements.Add(AddNumberElements);
        }

        /// <summary>
        /// 阵列生成
        /// </summary>
        /// <param name="lcElement">生成对象</param>
        /// <param name="unitVector">单位向量</param>
        /// <param name="number">复制数量</param>
        /// <returns></returns>
        public List<LcElement> CopyArrayCreate(LcElement lcElement, Vector2 unitVector, int number)
        {
            // Produces number - 1 clones, because the original counts as item 0. Clone i is
            // translated by i times unitVector; for example number 3 and unitVector (5,0) give
            // offsets (5,0) and (10,0). With number of 1 or less the list is empty.
            List<LcElement> elements = new List<LcElement>();
            for (int i = 1; i < number; i++)
            {
                LcElement copyElement = lcElement.Clone();
                Vector2 UnitV = i * unitVector;
                copyElement.Translate(UnitV.X, UnitV.Y);
                elements.Add(copyElement);
            }
            return elements;
        }

        /// <summary>
        /// 阵列添加默认个数对象
        /// </summary>
        /// <param name="unitVector"></param>
        private void ArrayCurrentSelectElement(Vector2 unitVector)
        {
            // Unlike MoveCurrentSelectElement, each clone is notified with OnBatchInsertAfter
            // right after its own insertion. All clones of every selected element form one undo
            // batch.
            List<LcElement> AddNumberElements = new List<LcElement>();        //当前个数图元
            foreach (LcElement element in CurrentSelectElement)
            {
                List<LcElement> lcElements = CopyArrayCreate(element, unitVector, CopyArrayNumber);
                foreach (LcElement element1 in lcElements)
                {
                    element1.Initilize(vportRt.ActiveElementSet.Document);         // 初始化，添加至数据库
                    vportRt.ActiveElementSet.InsertElement(element1);               // 添加至图元集
                    element1.OnBatchInsertAfter();
                    AddNumberElements.Add(element1);
                }
            }
            BeforeCopyElements.Add(AddNumberElements);
        }

        /// <summary>
        /// 绘制平行辅助线
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="length"></param>
        /// <param name="startpoint"></param>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        public Line2d DrawingGauxiliaryLine(LcCanvas2d canvas, double length, Vector2 startpoint, Vector2 endpoint)
        {
            // Works in UCS and draws back through UcsToWcsMatrix. Each end of the segment is
            // stepped length along the segment, toward the other end, and then rotated about its
            // own end, giving an offset segment from endpoint1 to endpoint2 that is joined to both
            // ends. middlepoint lies distance along +X from startpoint and is the reference for
            // Line2d.PointLocation, which picks the rotation pair. The result is also stored in
            // ElementAction.AuxiliaryLine2D.
            startpoint = vportRt.ConvertWcsToUcs(startpoint);
            endpoint = vportRt.ConvertWcsToUcs(endpoint);
            Matrix3 matrix;
            double distance = Vector2.Distance(startpoint, endpoint);
            Vector2 middlepoint = new Vector2(startpoint.X + distance, startpoint.Y);
            Vector2 unitvector = (endpoint - startpoint).Normalize();
            Vector2 endpoint1 = startpoint + unitvector * length;
            Vector2 unitvector1 = (startpoint - endpoint).Normalize();
            Vector2 endpoint2 = endpoint + unitvector1 * length;
            if (Line2d.PointLocation(endpoint, startpoint, middlepoint) == 1)
            {
                Matrix3 matrix1 = Matrix3.Rotate(270, startpoint);
                Matrix3 matrix2 = Matrix3.Rotate(90, endpoint);
                endpoint1 = matrix1.MultiplyPoint(endpoint1);
                endpoint2 = matrix2.MultiplyPoint(endpoint2);
            }
            else
            {
                Matrix3 matrix3 = Matrix3.Rotate(90, startpoint);
                Matrix3 matrix4 = Matrix3.Rotate(270, endpoint);
                endpoint1 = matrix3.MultiplyPoint(endpoint1);
                endpoint2 = matrix4.MultiplyPoint(endpoint2);
            }
            matrix = vportRt.UcsToWcsMatrix;
            canvas.DrawLine(Constants.AuxGrayPaint, startpoint, endpoint1, matrix);
            canvas.DrawLine(Constants.AuxGrayPaint, endpoint, endpoint2, matrix);
            canvas.DrawLine(Constants.AuxGrayPaint, endpoint1, endpoint2, matrix);
            ElementAction.AuxiliaryLine2D = new Line2d(endpoint1, endpoint2);
            return ElementAction.AuxiliaryLine2D;
        }

        /// <summary>
        /// 绘制半径辅助角度
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="startpoint"></param>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        public Arc2d DrawingGauxiliaryAngle(LcCanvas2d canvas, Vector2 startpoint, Vector2 endpoint)
        {
            startpoint = vportRt.ConvertWcsToUcs(startpoint);
            endpoint = vportRt.ConvertWcsToUcs(endpoint);
            // Draws a horizontal reference of the same length as the radius, starting at
            // startpoint. Math.Atan2 gives the angle of the endpoint in radians within (-π, π];
            // for example an endpoint straight below gives -π/2.
            double distance = Vector2.Distance(endpoint, startpoint);
            Vector2 middlepoint = new Vector2(startpoint.X + distance, startpoint.Y);
            canvas.DrawLine(Constants.AuxGrayPaint, startpoint, middlepoint, vportRt.UcsToWcsMatrix);
            double start = Math.Atan2(endpoint.Y - startpoint.Y, endpoint.X - startpoint.X);
            // For a negative angle the arc is drawn with the opposite direction flag, and
            // CreatePCE receives endpoint and middlepoint in swapped order. In both cases the
            // stored arc spans between the horizontal reference and the endpoint.
            if (start < 0)
            {
                canvas.DrawArc(Constants.AuxGrayPaint, startpoint, distance, 0, start, true, vportRt.UcsToWcsMatrix);
                ElementAction.AuxiliaryArc2D = Arc2d.CreatePCE(endpoint, startpoint, middlepoint, false);
            }
            else
            {
                canvas.DrawArc(Constants.AuxGrayPaint, startpoint, distance, 0, start, false, vportRt.UcsToWcsMatrix);
                ElementAction.AuxiliaryArc2D = Arc2d.CreatePCE(middlepoint, startpoint, endpoint, false);
            }
            return ElementAction.AuxiliaryArc2D;
        }

        /// <summary>
        /// 启动动作
        /// </summary>
        /// <param name="excuteName"></param>
        public void StartAction(string excuteName)
        {
            // Records the executing method name before starting, for the base action to use.
            currExcuteName = excuteName;
            StartAction();           //启动动作
        }
        /// <summary>
        /// 结束动作
        /// </summary>
        public void EndAction()
        {
            // The preview drawer is removed first so no further frames use this action. The
            // viewport status, prompt, current action and cursor are then reset.
            vportRt.SetTransformDrawer(null);                 //不绘制，dragDrawer = null
            vportRt.ClearStatus();
            base.commandCtrl.Prompt(string.Empty);            //命令完成，清空命令行
            vportRt.CancelCurrentAction();
            vportRt.CurrentAction = null;
            vportRt.CursorType = LcCursorType.SelectElement;             //设置为选择鼠标
            vportRt.CursorAddon = CursorAddonType.None;           //清空附加符号
            this.vportRt.CommandCenter.InAction = false;      //标记为不在动作中
            // If an action execution is still registered with the document manager, it is
            // cancelled as well.
            if (DocumentManager.ActiveActionExcute != null)
            {
                base.Cancel();
            }
            // Clears any selection, including one adopted at the start of CopyExecCreate, along
            // with its grips and dragging state.
            if (docRt.Action.SelectedElements.Count > 0)        //清除选中图元状态
            {
                docRt.Action.SetSelectsToDragging(false);
                vportRt.ClearElementGrips();
                docRt.Action.ClearSelects();
            }
        }
    }
}
