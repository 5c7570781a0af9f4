/*
 * Collects one point per Execute call, from a click, typed text or the dynamic-input boxes, and
 * returns it with the typed option and an extent point. Execute shows a tip label and installs
 * fresh snap and angle-snap runtimes on the viewport. It can switch object snap on for the
 * duration, restoring the original settings afterwards, then attaches events and awaits Finish or
 * Cancel. Mouse handlers keep inputp tracking the post-processed pointer. Each accepted point is
 * appended to PrePoints and copied to the document's SnapPrePoint, which snapping and typed
 * distances use as the previous point. PrePoints persists across Execute calls on the same
 * instance, so it accumulates and Ctrl+Z can step back through it.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// 输入点的控制
    /// </summary>
    public class PointInputer : Inputer
    {
        private Vector2 inputp;
        public Vector2 InputP
        {
            get
            {
                // With global offset on, the viewport's XY offset is added to the returned value,
                // while the stored inputp itself stays without the offset.
                if (ViewportRuntime.IsGlobalOffSet)
                {
                    return (inputp ?? vportRt.PointerMovedWorldPosition) + ViewportRuntime.GlobalOffSetXY;
                }
                return inputp ?? vportRt.PointerMovedWorldPosition;
            }
        }
        /// <summary>
        /// Set false at the start and end of Execute and true by each mouse move, so it shows
        /// whether the pointer has moved during this input.
        /// </summary>
        public bool Start;
        /// <summary>
        /// Optional predicate given the current snap settings at the start of Execute; a false
        /// result, or object snap being off, makes the settings be replaced for this input only.
        /// </summary>
        public Func<SnapSettings, bool> CheckSnapSettings;
        /// <summary>
        /// Returned as InputResult.Extent: the raw pointer on a click, the typed coordinate, or the
        /// point at a typed distance.
        /// </summary>
        private Vector2 extInputp;
        private string option;
        /// <summary>
        /// Accepted points across calls; the last one becomes the angle-snap base at the start of
        /// Execute.
        /// </summary>
        public List<Vector2> PrePoints;
        private LcDocument lcDocument;
        #region 动态修改捕捉点
        /// <summary>
        /// 原始捕捉
        /// </summary>
        private Vector2 snapInputp;
        #endregion
        /// <summary>
        /// 是否捕捉到元素上
        /// </summary>
        public bool IsSnapElement;
        /// <summary>
        /// 捕捉到的元素
        /// </summary>
        public LcElement SnapElement;
        /// <summary>
        /// 按tab键捕捉时
        /// </summary>
        public Action TabAction;
        /// <summary>
        /// Written on each mouse move while an angle-snap runtime exists: the AngleSnapRt.MouseMove
        /// output when SnapOff is true, otherwise the plain input point.
        /// </summary>
        public Vector2 AngleSnapP;
        /// <summary>
        /// Written only on the SnapOff path of OnViewportMouseMove.
        /// </summary>
        public double AngleSnapAngle;
        /// <summary>
        /// 自定义按键输入，用于阵列命令
        /// </summary>
        public string PressKey;
        public PointInputer(IDocumentEditor docEditor, Func<SnapSettings, bool> checkSnapSettings = null) : base(docEditor)
        {
            lcDocument = docEditor.DocRt.Document;
            PrePoints = new List<Vector2>();
            CheckSnapSettings = checkSnapSettings;
        }


        public async Task<InputResult> Execute(string prompt, bool angleSnapEnabled = false)
        {
            // Only the text before the first '[' goes to the tip label, so "Next point [Undo(U)]"
            // shows "Next point ".
            string textPrompt = prompt.Split('[')[0];
            DrawingEditControl.AddInputTipLabel(textPrompt);
            InputSystem.StartInput();
            Start = false;

            // New snap and angle-snap runtimes are created for every call and removed from the
            // viewport once the input ends.
            SnapRuntime snapRuntime = new SnapRuntime(vportRt);
            vportRt.SnapRt = snapRuntime;
            SnapSettings snapSetting = SnapSettings.Current;

            // Cloned before any change so the exact earlier settings can be put back after the
            // point is entered.
            SnapSettings originSetting = snapSetting.Clone();

            // snapValid becomes false when the predicate rejects the settings or object snap is
            // off; object snap is then switched on and the settings are made current.
            bool snapValid = true;
            if (CheckSnapSettings != null)
            {
                snapValid = CheckSnapSettings(snapSetting);
                if (!snapSetting.ObjectOn)
                {
                    snapSetting.ObjectOn = true;
                    snapValid = false;       //点是否可以被捕捉到
                }
            }
            if (!snapValid)
            {
                SnapSettings.UpdateCurrent(snapSetting);
            }

            AngleSnapRuntime angleSnapRuntime = new AngleSnapRuntime(vportRt);
            vportRt.AngleSnapRt = angleSnapRuntime;
            // SnapOff takes the angleSnapEnabled value, and OnViewportMouseMove runs angle
            // snapping only while it is true.
            vportRt.AngleSnapRt.SnapOff = angleSnapEnabled;
            if (PrePoints != null && PrePoints.Count > 0)
            {
                // Angle snapping measures from the most recent accepted point.
                vportRt.AngleSnapRt.InputP = PrePoints.Last();
            }

            // Per-call state is cleared here; PrePoints and extInputp keep their earlier values
            // until a handler assigns them.
            inputp = null;
            option = null;
            IsSnapElement = false;
            SnapElement = null;
            PressKey = null;  //键盘响应

            vportRt.CursorType = LcCursorType.InputPoint;

            // Alternate commands stay disabled while waiting for the point and are re-enabled
            // before returning.
            commandCtrl.SetAlternateCommandState(false);
            Reset();
            AttachEvents();
            Prompt(prompt);
            await WaitFinish();
            // Teardown runs in this order after the wait: tip label, input mode, event handlers,
            // then the snap runtimes.
            DrawingEditControl.RemoveInputTipLabel();
            InputSystem.EndInput();
            DetachEvents();

            Start = false;
            vportRt.SnapRt = null;
            vportRt.AngleSnapRt = null;
            if (!snapValid)//输入1个点后，恢复捕捉设置
            {
                SnapSettings.UpdateCurrent(originSetting);
            }

            //为了兼容之前的代码
            //输入第2个点时，如果鼠标移动到第1个点那里，因为被捕捉，会导致输入失败
            if (PrePoints != null && PrePoints.Count > 0 && PrePoints.Last() != inputp && inputp != null && !isCancelled)
            { 
                // When a point was entered and not cancelled, this makes the returned point always
                // the last entry of PrePoints.
                inputp = PrePoints.Last().Clone();
            }
            commandCtrl.SetAlternateCommandState(true);
            vportRt.CursorType = LcCursorType.None;
            // A cancelled result carries only IsCancelled; otherwise the point (null for
            // option-only input), the option text and the extent are returned.
            if (isCancelled)
                return new InputResult() { IsCancelled = true };

            return new InputResult(inputp?.Clone(), option) { Extent = extInputp };
        }

        public override bool OnEditorProcessKeyDown(KeyEventRuntime keyEventRuntime)
        {
            if (base.OnEditorProcessKeyDown(keyEventRuntime))
                return true;
            //撤销画图功能
            if (keyEventRuntime.Control && keyEventRuntime.Key.HasFlag(LcKey.Z) &&
                commandCtrl.GetPrompt().Contains("(U)", StringComparison.CurrentCultureIgnoreCase))
            {
                inputp = null;
                extInputp = null;
                option = "U";
                if (PrePoints.Count > 1)
                {
                    PrePoints.RemoveAt(PrePoints.Count - 1);
                    lcDocument.SnapPrePoint = PrePoints.LastOrDefault();
                }
                Finish();
                return true;
            }
            // Tab runs TabAction and the method still reports the key as not handled.
            if(keyEventRuntime.Key == LcKey.Tab) TabAction?.Invoke();
            return false;
        }
        protected override void OnViewportMouseMove(MouseEventRuntime e)
        {
            inputp = vportRt.PointerMovedWorldPosition;
            // The stored point goes through dynamic-input post-processing; the snap runtime gets
            // the raw pointer and the document's previous point.
            inputp = InputSystem.DynamicInput.PostProcessInputP(inputp);
            if (vportRt.SnapRt != null)
            {
                vportRt.SnapRt.MouseMove(vportRt.PointerMovedWorldPosition, new List<Vector2> { lcDocument.SnapPrePoint });
            }
            if (vportRt.AngleSnapRt != null) 
            {
                if (vportRt.AngleSnapRt.SnapOff)
                    vportRt.AngleSnapRt.MouseMove(inputp, out AngleSnapAngle, out AngleSnapP);
                else AngleSnapP = inputp;
            }
            Start = true;
        }

        protected override void OnViewportMouseHoverStart(MouseEventRuntime e)
        {
            // Does nothing when no snap runtime is installed, which is the case outside Execute.
            if (vportRt.SnapRt == null) return;
            //鼠标悬停的时候，用输入点跟踪鼠标，这样两者是同步的
            inputp = (ViewportRuntime.IsOrthogonality && snapInputp != null) ? snapInputp : vportRt.PointerMovedWorldPosition;
            inputp = InputSystem.DynamicInput.PostProcessInputP(inputp);
            if (vportRt.SnapRt != null)
            {
                vportRt.SnapRt.MouseHover(vportRt.PointerMovedWorldPosition);
            }
        }
        protected override void OnViewportMouseDown(MouseEventRuntime e)
        {
            // Only the left button enters a point. extInputp keeps the raw pointer even when
            // post-processing changes inputp.
            if (e.Button == LcMouseButtons.Left)
            {
                inputp = vportRt.PointerMovedWorldPosition;
                extInputp = vportRt.PointerMovedWorldPosition;
                inputp = InputSystem.DynamicInput.PostProcessInputP(inputp);

                // A NaN coordinate from post-processing falls back to the raw pointer, and a null
                // result cancels the input.
                if (inputp != null && (inputp.X.Equals(double.NaN) || inputp.Y.Equals(double.NaN)))
                {
                    inputp = vportRt.PointerMovedWorldPosition;
                }

                if (inputp != null)
                {
                    PrePoints.Add(inputp);
                    // The document gets a clone, while PrePoints holds inputp itself; the held
                    // snap point is cleared once the point is accepted.
                    lcDocument.SnapPrePoint = inputp.Clone();
                    commandCtrl.WriteInfo(commandCtrl.GetPrompt());
                    snapInputp = null;
                    Finish();
                }
                else Cancel();
            }
        }

        /// <summary>
        /// 命令行中输入
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInputBoxKeyDown(KeyEventRuntime e)
        {
            base.OnInputBoxKeyDown(e);
            if (e.KeyCode == (int)KeyCode.VK_RETURN || e.KeyCode == (int)KeyCode.VK_SPACE)
            {
                // The base point for a typed distance is the held snap point when there is one,
                // otherwise the pointer.
                Vector2 basePoint = vportRt.PointerMovedWorldPosition;
                if (snapInputp != null)
                {
                    basePoint = snapInputp.Clone();
                }
                string txt = commandCtrl.GetInputText();
                txt = txt.Trim();
                commandCtrl.SetInputText(string.Empty);
                // An empty Enter is ignored while any dynamic-input box is edited or locked;
                // otherwise it ends the input with option " " and no point.
                if (string.IsNullOrEmpty(txt))
                {
                    bool isContailsEdit = InputSystem.DynamicInput.IsContainsEdited();
                    bool isContainsLocked = InputSystem.DynamicInput.IsContainsLocked();

                    if (isContailsEdit || isContainsLocked)
                    {
                        return;
                    }
                    else
                    {
                        //直接回车,不清楚原因,这里才加下置空 extInputp
                        inputp = null;
                        extInputp = null;
                        option = " ";
                        Finish();
                        return;
                    }
                }
                // Text that parses as a coordinate is accepted as the point directly.
                inputp = InputUtils.ParsePoint(txt);
                extInputp = inputp;
                option = txt;
                if (inputp != null)
                {
                    PrePoints.Add(inputp);
                    lcDocument.SnapPrePoint = inputp;
                    Finish();
                }
                else
                {
                    extInputp = inputp;
                    // A plain number is a distance from SnapPrePoint (the origin when unset)
                    // toward the base point. With a previous point of (0,0), base point (3,4) and
                    // "10", the direction is (0.6,0.8) and Extent becomes (6,8). inputp stays
                    // null, and option holds the number's string form.
                    if (double.TryParse(txt, out double len))
                    {
                        Vector2 lastPoint = new Vector2();
                        if (lcDocument.SnapPrePoint != null)
                        {
                            lastPoint = lcDocument.SnapPrePoint;
                        }
                        Vector2 direction = ((basePoint - lastPoint).Normalize());
                        option = len.ToString();
                        extInputp = lastPoint + direction * double.Parse(option);
                        PrePoints.Add(extInputp);
                        lcDocument.SnapPrePoint = extInputp;

                    }
                    else
                    {
                        // Any other text, such as a keyword, is returned as option with no point.
                        inputp = null;
                        extInputp = null;
                        option = txt;
                    }
                    Finish();
                }
            }
        }

        /// <summary>
        /// 处理回车空格时画布委托的事件
        /// </summary>
        /// <param name="e"></param>
        protected override void OnViewportKeyDown(KeyEventRuntime e)
        {
            base.OnViewportKeyDown(e);
            if (e.KeyCode == (int)KeyCode.VK_RETURN || e.KeyCode == (int)KeyCode.VK_SPACE)
            {
                // Enter or Space with the right-button modifier is ignored here.
                if (e.KeyModifiers != LcKeyModifiers.RightButton)
                {
                    string txt = commandCtrl.GetInputText();

                    txt = txt.Trim();
                    if (txt.Length > 0)   //防止编辑过数字框，再光标处回车或空格发生的数值错误
                    {
                        return;
                    }
                    // With no edited or locked dynamic boxes, the key ends the input through
                    // Cancel, after setting PressKey to "Enter" for Enter. During a trim action,
                    // Finish is called first.
                    if (!InputSystem.DynamicInput.IsContainsEdited() && !InputSystem.DynamicInput.IsContainsLocked())
                    {
                        if (vportRt.IsTrimAction)
                        {
                            Finish();
                        }
                        if (e.KeyCode == (int)KeyCode.VK_RETURN)
                        {
                            PressKey = "Enter";
                        }
                        Cancel();
                    }
                    else
                    {
                        // Otherwise the dynamic boxes decide. Any empty or non-numeric box makes
                        // the first box's text the option with no point; a trailing '°' still
                        // counts as numeric, so "45°" passes.
                        string[] strings = InputSystem.DynamicInput.GetTextBoxStrings();
                        List<string> tList = new List<string>();
                        foreach (string str in strings)
                        {
                            if (string.IsNullOrEmpty(str) || !double.TryParse(str.TrimEnd('°'), out _))
                            {
                                tList.Add(str);

                            }
                        }
                        if (tList.Count > 0)
                        {
                            option = strings.FirstOrDefault();
                            inputp = null;
                            extInputp = null;
                            Finish();
                        }
                        else
                        {
                            // When every box is numeric, OnEnterCoordinate builds the point, which
                            // is then accepted like a click; if it returns null, the first box's
                            // text becomes the option.
                            Vector2 tP = InputSystem.DynamicInput.OnEnterCoordinate();
                            if (tP != null)
                            {
                                inputp = tP;
                                extInputp = tP;
                                option = tP.ToString();
                                PrePoints.Add(inputp);
                                lcDocument.SnapPrePoint = tP;
                                Finish();
                            }
                            else
                            {
                                inputp = null;
                                extInputp = null;
                                option = strings.FirstOrDefault();
                                Finish();
                            }
                        }
                    }
                }
            }
        }

    }
}
