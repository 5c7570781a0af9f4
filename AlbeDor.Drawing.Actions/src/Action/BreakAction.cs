/*
 * Runs the interactive BREAK (BR) and BREAKATPOINT (BRT) commands and applies the break to the
 * chosen element. ExecCreate and ExecBrtCreate await one prompt at a time, pick an element by
 * clicking, by option A (the active selection), by a fence or by a window, and store the break
 * points in fields. The create label then calls ExecuteBreak or ExecuteBreakAtPoint, which handle
 * each supported element type on its own terms: they edit the element, add the cut pieces to the
 * active element set, and remove the original where the pieces replace it. DrawTrans reads the
 * same fields, plus the live cursor from the PointInputer, to preview the break while the second
 * point is being chosen. BreakPolyline splits a polyline's segments into head, removed middle and
 * tail, and is shared by both break paths and the preview.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System.Linq;
using ThreeJs4Net;
using static AlbeDor.Runtime.Constants;
using System;
using System.Collections.Generic;

namespace AlbeDor.Drawing.Actions.Action
{
    /// <summary>
    /// One instance holds the state of one command run in its fields. Through ITransformDrawer,
    /// DrawTrans paints the break preview from that same state.
    /// </summary>
    public class BreakAction : ViewPortRtAction, ITransformDrawer 
    {
        /// <summary>
        /// The two methods are used by position: ExecCreate always reads entry 0 (BR, Step0 to
        /// Step7) and ExecBrtCreate reads entry 1 (BRT, Step0 to Step5). Each input loop indexes
        /// Steps by number, so reordering or removing a step changes which prompt a loop shows, or
        /// makes the index fail.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
          {
            new LcCreateMethod()
            {
                Name="BR",
                Description="BREAK",
                Steps=new LcCreateStep[]{ new LcCreateStep(){ Name="Step0",Options = "BREAK 选择对象："},
                                            new LcCreateStep(){ Name="Step1",Options = "BREAK指定第二个打断点 或 [第一点(F)]："},
                                            new LcCreateStep(){ Name="Step2",Options = "BREAK指定第一个打断点："},
                                            new LcCreateStep(){ Name="Step3",Options = "BREAK指定第二个打断点："},
                                            new LcCreateStep(){ Name="Step4",Options = "BREAK指定第一个栏选点或拾取/拖动光标："},
                                            new LcCreateStep(){ Name="Step5",Options = "BREAK指定下一个栏选点或[放弃(U)]："},
                                            new LcCreateStep(){ Name="Step6",Options = "BREAK指定第一个角点："},
                                            new LcCreateStep(){ Name="Step7",Options = "BREAK指定第一个角点：指定对角点："},
                                        }
            },
            new LcCreateMethod()
            {
                Name="BRT",
                Description="BREAKATPOINT",
                Steps=new LcCreateStep[]{ new LcCreateStep(){ Name="Step0",Options = "BREAK 选择对象："},
                                            new LcCreateStep(){ Name="Step1",Options = "BREAK指定第一个打断点："},
                                            new LcCreateStep(){ Name="Step2",Options = "BREAK指定第一个栏选点或拾取/拖动光标："},
                                            new LcCreateStep(){ Name="Step3",Options = "BREAK指定下一个栏选点或[放弃(U)]："},
                                            new LcCreateStep(){ Name="Step4",Options = "BREAK指定第一个角点："},
                                            new LcCreateStep(){ Name="Step5",Options = "BREAK指定第一个角点：指定对角点："},
                                        }
            }
          };

        /// <summary>
        /// Each Exec method creates a new inputer. DrawTrans reads its InputP through a
        /// null-conditional access, so before the first run the preview cursor is null.
        /// </summary>
        PointInputer inputer;

        /// <summary>
        /// First break point, and the only one used by ExecuteBreakAtPoint. DrawTrans also uses it
        /// as a switch: while it is null it previews fence lines, and once it is set it previews
        /// the cut on lcElement. Option F at BR step 1 sets it back to null before both points are
        /// asked again.
        /// </summary>
        Vector2 point;
        /// <summary>
        /// Second break point used by ExecuteBreak. It equals point when the user answers "@", so
        /// the cut has zero length.
        /// </summary>
        Vector2 endpoint;

        /// <summary>
        /// Fence points collected at the fence prompts, in click order. While this list is non-null
        /// and point is null, DrawTrans draws the fence and a rubber band to the cursor.
        /// </summary>
        List<Vector2> vectors;

        Vector2 brtPoint;

        /// <summary>
        /// 窗口打断的第一个点
        /// </summary>
        Vector2 selectP1;

        /// <summary>
        /// 窗口打断的第二个点
        /// </summary>
        Vector2 selectP2;

        /// <summary>
        /// 打断的对象
        /// </summary>
        LcElement lcElement;

        /// <summary>
        /// These four are set only by the editor constructor. They give access to the document
        /// (docRt), the active viewport and its element set (vportRt), and the message line
        /// (commandCenter).
        /// </summary>
        IDocumentEditor docEditor;
        DocumentRuntime docRt;
        ViewportRuntime vportRt;
        ICommandControl commandCenter;

        /// <summary>
        /// Empty for a plain BR run. "BRT" makes ExecCreate skip its pick loop and makes DrawTrans
        /// draw nothing. "F" is set when the user re-specifies the first point at BR step 1, and it
        /// changes how open ellipses are cut when a ray misses.
        /// </summary>
        string _methodName = "";

        /// <summary>
        /// Leaves docEditor, docRt, vportRt and commandCenter null, so both Exec methods need an
        /// instance built with the editor constructor.
        /// </summary>
        public BreakAction()
        {
        }

        /// <summary>
        /// The base viewport comes from casting docEditor to DrawingEditRuntime. For an editor of
        /// any other type, the as-cast yields null and reading ActiveViewportRt throws a
        /// NullReferenceException before the body runs.
        /// </summary>
        public BreakAction(IDocumentEditor docEditor) : base((docEditor as DrawingEditRuntime).ActiveViewportRt)
        {
            this.docEditor = docEditor;
            docRt = docEditor.DocRt;
            vportRt = (docEditor as DrawingEditRuntime).ActiveViewportRt;
            this.commandCenter = vportRt.CommandCtrl;
        }

        /// <summary>
        /// Two-point break. Control moves between labelled blocks by goto: LineOne picks the
        /// element, LineTwo asks both points, LineThree collects a fence, select takes a window,
        /// and create applies the break. Every awaited prompt that returns null or IsCancelled ends
        /// the command through Cancel. The method is async void, so callers such as ExecBrtCreate
        /// get control back at the first await.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            StartAction(nameof(ExecCreate));
            // Entry 0 is used even when ExecBrtCreate hands over, so after a BRT fence, window or
            // A selection the BR prompts are shown.
            var curMethod = CreateMethods[0];

            // One element is picked per call. Its InputP, the click position, becomes the first
            // break point when no coordinate was typed.
            var firstElement = new ElementInputerOnce(docEditor);
            inputer = new PointInputer(docEditor);

            // Also the target after a window that encloses nothing. When _methodName is "BRT" the
            // pick loop is skipped and execution drops straight into LineTwo.
            LineOne:
            if (_methodName != "BRT")
                while (true)
                {
                    #region firstElementInput
                    var ss = curMethod.Steps[0];
                    inputer.InputSystem.DynamicInput.SetInputUnState();   // 设置为空白状态的动态输入框

                    // The prompt text comes from Step0. The result carries either the picked
                    // element in ValueX or a typed keyword or coordinate in Option.
                    var result0 = await firstElement.Execute(ss.Options);

                    // Cancel also calls EndAction, so returning right after it leaves no action
                    // open.
                    if (result0 == null || result0.IsCancelled)
                    {
                        Cancel();
                        return;
                    }
                    // No element was picked, so Option is read as a keyword. It is compared in
                    // upper case, so "a", "f" and "w" behave like "A", "F" and "W".
                    if (result0.ValueX == null)
                    {
                        if (result0.Option != null)
                        {
                            if(result0.Option.ToUpper()=="A")
                            {
                                // Option A with an empty active selection prints a not-found
                                // message and asks again.
                                if (vportRt.ActiveElementSet.Elements.Count == 0)
                                {
                                    commandCenter.WriteInfo("未找到对象");
                                    continue;
                                }
                                else
                                {
                                    // Takes the first selected element without running
                                    // CreateSelects. Break then leaves the loop and continues at
                                    // LineTwo, which asks for both break points.
                                    lcElement = vportRt.ActiveElementSet.Elements[0];
                                    break;
                                }
                            }
                            else if(result0.Option.ToUpper()=="F")
                            {
                                // At this prompt F starts a fence selection. At step 1 the same
                                // letter re-specifies the first break point instead.
                                goto LineThree;
                            }
                            else if(result0.Option.ToUpper()=="W")
                            {
                                // W starts a window selection with two corner prompts.
                                goto select;
                            }
                            else
                            {
                                // Any other keyword prints the not-found message and repeats the
                                // pick prompt.
                                commandCenter.WriteInfo("未找到对象");
                                continue;
                            }

                        }
                        else
                        {
                            // Nothing picked and nothing typed: the message is printed and the
                            // pick prompt repeats.
                            commandCenter.WriteInfo("选择对象：未找到对象");
                            continue;
                        }
                    }

                    else
                    {
                        // The element is taken as LcElement. The first break point is either a
                        // coordinate typed with the pick, parsed by InputUtils.ParsePoint, or the
                        // click position itself.
                        lcElement = result0.ValueX as LcElement;

                        //判断是否被 X 打断
                        if(result0.Option!=null)
                        {
                            point = InputUtils.ParsePoint(result0.Option);
                        }
                        else
                        {
                            point = firstElement.InputP;
                        }
                        
                        // Only the types accepted by CreateSelects reach the break code. For any
                        // other type, the pick is rejected and the prompt repeats with point
                        // already overwritten.
                        if (!CreateSelects(lcElement))
                        {
                            commandCenter.WriteInfo("选择对象：对象无法被打断");
                            continue;
                        }
                        #endregion
                        #region secondPointInput
                        var step1 = curMethod.Steps[1];
                        inputer.InputSystem.DynamicInput.SetInputCoordinate();   // 设置为坐标点动态输入
                        // Step1 asks for the second break point. Setting point above has already
                        // switched DrawTrans into previewing the cut against the cursor.
                        var result1 = await inputer.Execute(step1.Options, false);
                        if (result1 == null || result1.IsCancelled)
                        {
                            Cancel();
                            return;
                        }
                        if (result1.ValueX == null)
                        {
                            if (result1.Option != null)
                            {
                                // F discards the first point. Clearing point stops the cut
                                // preview, and LineTwo asks for both points again. Setting
                                // _methodName to "F" later changes how ExecuteBreak treats ellipse
                                // rays that miss.
                                if (result1.Option.ToUpper()=="F")
                                {
                                    _methodName = "F";
                                    point = null;
                                    goto LineTwo;
                                }
                                // "@" reuses the first point as the second, which breaks at one
                                // point. A circle cannot be opened that way, so the command ends
                                // without breaking it.
                                if (result1.Option == "@")
                                {
                                    if (lcElement is LcCircle)
                                    {
                                        commandCenter.WriteInfo("圆弧不能是 360 度");
                                        Cancel();
                                        return;
                                    }
                                    else
                                    {
                                        // Equal points give a zero-length cut. For a line from
                                        // (0,0) to (10,0) with point (4,0), both projections are
                                        // (4,0), the length test is not smaller, and the line is
                                        // split into (0,0)-(4,0) and a new (4,0)-(10,0).
                                        endpoint = point;
                                    }
                                    goto create;
                                }
                            }
                            else
                            {
                                // An empty answer with no value and no option ends the command
                                // without breaking.
                                Cancel();
                                return;
                            }
                        }
                        else
                        {
                            // A picked or typed second point goes straight to create, skipping the
                            // fence and window blocks.
                            endpoint = result1.ValueX as Vector2;
                            goto create;
                        }
                        // Reached when step 1 returned an option other than F or "@". Leaving the
                        // loop continues at LineTwo, which asks for both points again.
                        break;
                        #endregion
                    }
                }

            // Entered after option A, after F at step 1, after a fence or window found an element,
            // when arriving from ExecBrtCreate, or by leaving the pick loop with break. Steps 2
            // and 3 supply both break points.
            LineTwo:
            while (true)
            {
                #region twoPointsInput
                var step2 = curMethod.Steps[2];
                inputer.InputSystem.DynamicInput.SetInputCoordinate();   // 设置为坐标点动态输入
                var result2 = await inputer.Execute(step2.Options, false);
                if (result2 == null || result2.IsCancelled)
                {
                    Cancel();
                    return;
                }
                // An invalid first point repeats this block. Once point is set, DrawTrans starts
                // previewing the cut.
                if (result2.ValueX != null)
                {
                    point = (result2.ValueX as Vector2);
                }
                else
                {
                    commandCenter.WriteInfo("点无效。");
                    continue;
                }

                var step3 = curMethod.Steps[3];
                var result3 = await inputer.Execute(step3.Options, false);
                if (result3 == null || result3.IsCancelled)
                {
                    Cancel();
                    return;
                }
                // At the second-point prompt, an answer without a point ends the command instead
                // of asking again.
                if (result3.ValueX == null)
                {
                    Cancel();
                    return;
                }
                else
                {
                    endpoint = (result3.ValueX as Vector2);
                    goto create;
                }
                #endregion
            }

            // Fence selection, which BR reaches through option F at the pick prompt. The outer
            // loop restarts with a fresh list whenever the first fence point is invalid.
            LineThree:
            while (true)
            {
                #region field
                var step4 = curMethod.Steps[4];
                inputer.InputSystem.DynamicInput.SetInputCoordinate();   // 设置为坐标点动态输入
                var result4 = await inputer.Execute(step4.Options, false);
                if (result4 == null || result4.IsCancelled)
                {
                    Cancel();
                    return;
                }
                // The list is replaced here, so points from an earlier fence attempt are dropped.
                vectors = new List<Vector2>();
                if (result4.ValueX != null)
                {
                    vectors.Add(result4.ValueX as Vector2);
                }
                else
                {
                    commandCenter.WriteInfo("响应无效。");
                    continue;
                }

                // Adds fence points until the user answers U, Space or Enter. Each added point
                // widens the fence that DrawTrans draws.
                while (true)
                {
                    var step5 = curMethod.Steps[5];
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();   // 设置为坐标点动态输入
                    var result5 = await inputer.Execute(step5.Options, false);
                    if (result5 == null || result5.IsCancelled)
                    {
                        Cancel();
                        return;
                    }

                    if (result5.ValueX != null)
                    {
                        vectors.Add((result5.ValueX as Vector2));
                    }
                    else
                    {
                        // Unlike the pick prompt, U here ends the whole command rather than
                        // removing the last fence point.
                        if (result5.Option.ToUpper() == "U")
                        {
                            Cancel();
                            return;
                        }
                        else if (result5.Option == " " || result5.Option == "")
                        {
                            // A space or empty answer ends the fence. The first element crossed by
                            // a fence segment becomes the element to break.
                            lcElement = FieldSelectLcElement(vectors);
                            if (lcElement != null)
                            {
                                // Clearing the list stops DrawTrans from drawing the fence before
                                // LineTwo asks for the break points.
                                vectors = null;
                                goto LineTwo;
                            }
                            else
                            {
                                commandCenter.WriteInfo("未找到对象");
                                // When the fence crosses nothing, the inner loop ends and the
                                // break at the end of the outer loop lets control fall into the
                                // window selection.
                                break;
                            }

                        }
                        else
                        {
                            commandCenter.WriteInfo("响应无效。");
                        }
                    }
                }
                // Reached only after a fence that crossed nothing. It exits the fence block so
                // execution continues at the select label.
                break;
                #endregion
            }

            select:
            while (true)
            {
                #region select
                // Window selection uses Steps 6 and 7 for the two corners. An invalid answer
                // repeats only the current corner.
                var step6 = curMethod.Steps[6];
                inputer.InputSystem.DynamicInput.SetInputCoordinate();   // 设置为坐标点动态输入
                var result6 = await inputer.Execute(step6.Options, false);
                if (result6 == null || result6.IsCancelled)
                {
                    Cancel();
                    return;
                }
                if (result6.ValueX != null)
                {
                    selectP1 = (result6.ValueX as Vector2);
                }
                else
                {
                    commandCenter.WriteInfo("窗口说明无效。");
                    continue;
                }

                var step7 = curMethod.Steps[7];
                inputer.InputSystem.DynamicInput.SetInputCoordinate();   // 设置为坐标点动态输入
                var result7 = await inputer.Execute(step7.Options, false);
                if (result7 == null || result7.IsCancelled)
                {
                    Cancel();
                    return;
                }
                if (result7.ValueX != null)
                {
                    selectP2 = (result7.ValueX as Vector2);
                    // BoxSelctLcElement is evaluated twice, once to test and once to assign. Both
                    // calls scan the active element set in the same order.
                    if(BoxSelctLcElement(selectP1, selectP2)!=null)
                    {
                        lcElement = BoxSelctLcElement(selectP1, selectP2);
                        // Clearing selectP1 before LineTwo leaves point and selectP1 both null.
                        // With the fence list also null, DrawTrans draws nothing until the first
                        // break point is set.
                        selectP1 = null;
                        goto LineTwo;
                    }
                    else
                    {
                        commandCenter.WriteInfo("BREAK指定第一个角点：指定对角点：未找到对象");
                        // An empty window sends the user back to the pick prompt. On the BRT
                        // hand-over path the pick loop is skipped, so this leads to LineTwo.
                        goto LineOne;
                    }           
                }
                else
                {
                    commandCenter.WriteInfo("窗口说明无效。");
                    continue;
                }
                #endregion
            }
            // Every successful BR path arrives here with lcElement set and both points in place.
            // ExecuteBreak reads point and endpoint from fields, not from parameters.
            create:
            ExecuteBreak(lcElement);
            lcElement.Renderable = true;

            // Ends the action that was opened by StartAction at the top.
            EndAction();


        }
        /// <summary>
        /// Break at a single point. Only a directly picked element is broken here, through
        /// ExecuteBreakAtPoint. Option A, fence and window selections end this action and start
        /// ExecCreate with _methodName set to "BRT", which performs a two-point break with the BR
        /// prompts and no preview.
        /// </summary>
        public async void ExecBrtCreate(string[] args = null)
        {
            // Records "ExecCreate" as the running name here too, so both commands register under
            // the same name.
            StartAction(nameof(ExecCreate));
            _methodName = "BRT";
            var curMethod = CreateMethods[1];

            // Uses MouseClickElementInputerOnce instead of ElementInputerOnce. The break point is
            // then always asked separately at Step1 and never parsed from the pick result.
            var firstElement = new MouseClickElementInputerOnce(docEditor);
            inputer = new PointInputer(docEditor);


            // Outer loop for the pick prompt. The fence (LineTwo) and window (select) blocks sit
            // inside this loop.
            LineOne:
            while (true)
            {
                #region firstElementInput
                var ss = curMethod.Steps[0];
                inputer.InputSystem.DynamicInput.SetInputUnState();   // 设置为空白状态的动态输入框

                var result0 = await firstElement.Execute(ss.Options);

                // A null or cancelled pick ends the command through Cancel, which also ends the
                // action.
                if (result0 == null || result0.IsCancelled)
                {
                    Cancel();
                    return;
                }
                if (result0.ValueX == null)
                {
                    if (result0.Option != null)
                    {
                        // With an empty active selection, option A falls back to a fence selection
                        // instead of printing a message.
                        if (result0.Option.ToUpper() == "A")
                        {
                            if (vportRt.ActiveElementSet.Elements.Count == 0)
                            {
                                goto LineTwo;
                            }
                            else
                            {
                                // The first selected element becomes the target. EndAction closes
                                // this run before ExecCreate opens its own, and _methodName stays
                                // "BRT" so ExecCreate skips its pick loop.
                                lcElement = vportRt.ActiveElementSet.Elements[0];
                                EndAction();
                                _methodName = "BRT";
                                ExecCreate(args);
                                return;
                            }
                        }
                        else if (result0.Option.ToUpper() == "F")
                        {
                            // F starts the fence block, which in this method is labelled LineTwo.
                            goto LineTwo;
                        }
                        else if (result0.Option.ToUpper() == "W")
                        {
                            // W jumps to the window block inside the same loop.
                            goto select;
                        }
                        else
                        {
                            commandCenter.WriteInfo("无效选择");
                            continue;
                        }

                    }
                    else
                    {
                        // No element and no option: after the message there is no continue, so
                        // execution falls through into the fence block.
                        commandCenter.WriteInfo("未找到对象");
                    }
                }

                else
                {
                    // The picked element is not type-checked until a break point is given.
                    lcElement = result0.ValueX as LcElement;
                    #endregion
                    #region point
                    // Step1 repeats until a point arrives. Any point, valid or not for the element
                    // type, ends at create.
                    while (true)
                    {
                        var step1 = curMethod.Steps[1];
                        inputer.InputSystem.DynamicInput.SetInputCoordinate();   // 设置为坐标点动态输入
                        var result1 = await inputer.Execute(step1.Options, false);
                        if (result1 == null || result1.IsCancelled)
                        {
                            Cancel();
                            return;
                        }

                        if (result1.ValueX != null)
                        {
                            // For a circle, a closed ellipse or any other rejected type, point
                            // keeps its previous value. ExecuteBreakAtPoint has no branch for
                            // circles or closed ellipses, so such elements are left unchanged.
                            if (CreateSelectsBRT(lcElement))
                            {
                                point = (result1.ValueX as Vector2);
                            }
                            else if (lcElement is LcCircle)
                            {
                                commandCenter.WriteInfo("圆弧不能是360度");
                            }
                            else if (lcElement is LcEllipse)
                            {
                                commandCenter.WriteInfo("无法仅在一点打断闭合的周期性曲线。");
                            }
                            // Every path through this block reaches create, including after the
                            // messages for circles and closed ellipses.
                            goto create;
                        }
                        else
                        {
                            commandCenter.WriteInfo("点无效。");
                            continue;
                        }
                    }
                    #endregion
                }

            // Fence selection for BRT, using Steps 2 and 3. It is reached from options A and F, or
            // by falling through after a pick with no answer.
            LineTwo:
                while (true)
                {
                    #region twoPointsInput
                    var step2 = curMethod.Steps[2];
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();   // 设置为坐标点动态输入
                    var result2 = await inputer.Execute(step2.Options, false);
                    if (result2 == null || result2.IsCancelled)
                    {
                        Cancel();
                        return;
                    }
                    // A new list on each pass drops points left from an invalid first answer.
                    vectors = new List<Vector2>();
                    if (result2.ValueX != null)
                    {
                        vectors.Add(result2.ValueX as Vector2);
                    }
                    else
                    {
                        commandCenter.WriteInfo("响应无效。");
                        continue;
                    }

                    while (true)
                    {
                        var step3 = curMethod.Steps[3];
                        inputer.InputSystem.DynamicInput.SetInputCoordinate();   // 设置为坐标点动态输入
                        var result3 = await inputer.Execute(step3.Options, false);
                        if (result3 == null || result3.IsCancelled)
                        {
                            Cancel();
                            return;
                        }

                        if (result3.ValueX != null)
                        {
                            vectors.Add((result3.ValueX as Vector2));
                        }
                        else
                        {
                            // "U" cancels the command.
                            if (result3.Option.ToUpper() == "U")
                            {
                                Cancel();
                                return;
                            }
                            else if (result3.Option == " " || result3.Option == "")
                            {
                                // A space or empty answer closes the fence. The first crossed
                                // element is handed to ExecCreate for a two-point break.
                                lcElement = FieldSelectLcElement(vectors);
                                if (lcElement != null)
                                {
                                    // The current action is ended before ExecCreate starts its
                                    // own. Clearing vectors stops the fence preview.
                                    EndAction();
                                    _methodName = "BRT";
                                    vectors = null;
                                    ExecCreate(args);
                                    return;
                                   
                                }
                                else
                                {
                                    commandCenter.WriteInfo("未找到对象");
                                    // Nothing crossed: break leaves the inner loop, and the break
                                    // after it leaves the fence block, so execution continues with
                                    // the window prompts.
                                    break;
                                }

                            }
                            else
                            {
                                commandCenter.WriteInfo("响应无效。");
                            }
                        }
                    }
                    break;
                    #endregion
                }

                select:
                while (true)
                {
                    #region select
                    // Window selection for BRT, using Steps 4 and 5. An invalid answer repeats
                    // only the current corner prompt.
                    var step4 = curMethod.Steps[4];
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();   // 设置为坐标点动态输入
                    var result4 = await inputer.Execute(step4.Options, false);
                    if (result4 == null || result4.IsCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result4.ValueX != null)
                    {
                        selectP1 = (result4.ValueX as Vector2);
                    }
                    else
                    {
                        commandCenter.WriteInfo("窗口说明无效。");
                        continue;
                    }

                    var step5 = curMethod.Steps[5];
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();   // 设置为坐标点动态输入
                    var result5 = await inputer.Execute(step5.Options, false);
                    if (result5 == null || result5.IsCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result5.ValueX != null)
                    {
                        selectP2 = (result5.ValueX as Vector2);
                        if (BoxSelctLcElement(selectP1, selectP2) != null)
                        {
                            lcElement = BoxSelctLcElement(selectP1, selectP2);
                            // The same hand-over as the A and fence paths. Clearing selectP1
                            // leaves no window state behind for DrawTrans.
                            EndAction();
                            _methodName = "BRT";
                            selectP1 = null;
                            ExecCreate(args);
                            return;
                        }
                        else
                        {
                            commandCenter.WriteInfo("BREAK指定第一个角点：指定对角点：未找到对象");
                            // An empty window returns to the pick prompt of this method.
                            goto LineOne;
                        }
                    }
                    else
                    {
                        commandCenter.WriteInfo("窗口说明无效。");
                        continue;
                    }
                    #endregion
                }
            }
        // Reached only from the pick-then-point path, so lcElement is the picked element and point
        // the break point.
        create:
            ExecuteBreakAtPoint(lcElement);
            EndAction();

        }

        /// <summary>
        /// Runs the base cancel and then ends the action, so every early return after Cancel leaves
        /// the action closed.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            EndAction();
        }

        /// <summary>
        /// Stores the name in the inherited currExcuteName before starting the action through the
        /// parameterless StartAction overload.
        /// </summary>
        public void StartAction(string name)
        {
            currExcuteName = name ;

            StartAction();
        }

        #region biz
        /// <summary>
        /// 判断对象是否可以被打断
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        private bool CreateSelects(LcElement element)
        {
            // Accepts lines, circles, arcs, polylines, rays, construction lines, ellipses (open or
            // closed) and DirectComponent. These are the types ExecuteBreak has a branch for.
            if (element is LcLine || element is LcCircle || element is LcArc || element is LcPolyLine || element is LcRay || element is LcXLine || element is LcEllipse || element is DirectComponent)
            {
                return true;
            }
            else
            { return false; }
        }
        /// <summary>
        /// Same list as CreateSelects without circles and closed ellipses, because one point cannot
        /// cut a closed curve into an open piece.
        /// </summary>
        private bool CreateSelectsBRT(LcElement element)
        {
            if (element is LcLine || element is LcArc || element is LcPolyLine || element is LcRay || element is LcXLine || (element is LcEllipse && !(element as LcEllipse).Ellipse.IsClosed) || element is DirectComponent)
            {
                return true;
            }
            else
            { return false; }
        }

        /// <summary>
        /// 判断列表点构成的多段线与图元交点
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        private LcElement FieldSelectLcElement(List<Vector2> points)
        {
            // Builds one segment per pair of consecutive fence points, so n points give n-1
            // segments and a one-point fence returns null. Segments are tried in fence order and,
            // for each, elements in active-set order. The first element whose curve has any
            // intersection with the segment is returned. Only the viewport's active element set is
            // searched, not the whole model space.
            var fieldLines = new List<LcLine>();
            for (int i = 0; i < points.Count - 1; i++)
            {
                fieldLines.Add(new LcLine(points[i], points[i + 1]));
            }
            foreach (var fieldLine in fieldLines)
            {
                foreach (var element in vportRt.ActiveElementSet.Elements)
                {
                    if(Intersect2d.LineWithCurve(fieldLine.Line,element.GetCurve()).Count!=0)
                    {
                        return element;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 判断图元是否被盒子选框包含
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        private LcElement BoxSelctLcElement(Vector2 p1,Vector2 p2)
        {
            // Orders the corners by Y only, then builds the box. For p1 (5,8) and p2 (1,2), p2.Y
            // is lower, so the box is built from (1,2) to (5,8). The first element whose
            // IncludedByBox test passes against the box polygon is returned, or null if none
            // passes.
            var p11 = p1;
            var p22 = p2;
            if(p2.Y<p1.Y)
            {
                p11 = p2;
                p22 = p1;
            }
            var box = new Box2(p11, p22);
            foreach (var element in vportRt.ActiveElementSet.Elements)
            {
                if(element.IncludedByBox(box.ToPolygon()))
                { return element; }
            }
            return null;
        }

        /// <summary>
        /// 两点打断
        /// </summary>
        /// <param name="lcElement"></param>
        private void ExecuteBreak(LcElement lcElement)
        {
            // The parameter hides the field. Renderable is set on the field, which is the same
            // object on every call path shown. Each branch below handles one element type using
            // the point and endpoint fields.
            var doc = docRt.Document;
            this.lcElement.Renderable = true;
            if(lcElement is LcLine)
            {
                LcLine line = (LcLine)lcElement;
                // Both points are projected onto the line through Start and End. GetPointIsInLine
                // then tells whether each foot lies within the segment.
                MathEx.PointToLineDistance(line.Start, line.End, point,out Vector2 lpoint1,out double disttance1);
                MathEx.PointToLineDistance(line.Start, line.End, endpoint, out Vector2 lpoint2, out double disttance2);

                if(MathEx.GetPointIsInLine(lpoint1, line.Start, line.End))
                {
                    if (MathEx.GetPointIsInLine(lpoint2, line.Start, line.End))
                    {
                        // Both feet lie on the segment. The foot nearer Start becomes the new End,
                        // and a new line runs from the farther foot to the old End. For
                        // (0,0)-(10,0) with feet at x=3 and x=7, the result is (0,0)-(3,0) plus a
                        // new (7,0)-(10,0). AddLine reads line.End before SetProps changes it, so
                        // these two calls must stay in this order.
                        if (new Line2d(lpoint1, line.Start).Length< new Line2d(lpoint2, line.Start).Length)
                        {
                            this.vportRt.ActiveElementSet.AddLine(lpoint2, line.End);
                            line.SetProps((LcLine.PN_End, lpoint1));
                        }
                        else
                        {
                            this.vportRt.ActiveElementSet.AddLine(lpoint1, line.End);
                            line.SetProps((LcLine.PN_End, lpoint2));
                        }
                    }
                    else if (new Line2d(lpoint2, line.Start).Length < new Line2d(lpoint2, line.End).Length)
                    {
                        line.SetProps((LcLine.PN_Start, lpoint1));
                    }
                    else
                    {
                        line.SetProps((LcLine.PN_End, lpoint1));
                    }
                }
                else
                {
                    // Only the second foot is on the segment: Start moves to it, whichever side
                    // the first point lies on.
                    if(MathEx.GetPointIsInLine(lpoint2, line.Start, line.End))
                    {
                        line.SetProps((LcLine.PN_Start, lpoint2));
                    }
                    else
                    {
                        // Both feet are off the segment. The line is removed only when the second
                        // foot is farther from Start than from End; otherwise it is left as it is.
                        // For (0,0)-(10,0) with the second foot at (12,0), the distances are 12
                        // and 2, so the line is deleted.
                        if (new Line2d(lpoint2, line.Start).Length > new Line2d(lpoint2, line.End).Length)
                        {
                            doc.ModelSpace.RemoveElement(lcElement);
                        }
                    }
                }

            }
            else if(lcElement is LcCircle)
            {
                LcCircle circle = (LcCircle)lcElement;
                // Both points are projected onto the circle. The kept arc runs from the second
                // point's projection to the first's, and it replaces the circle in the element
                // set.
                var circlePoint1 = Circle2d.PointToCircleDisatance(circle.Center,circle.Radius, point, out double disTance1);
                var circlePoint2 = Circle2d.PointToCircleDisatance(circle.Center, circle.Radius, endpoint, out double disTance2);
                Arc2d arc = Arc2d.CreatePCE(circlePoint2,circle.Center,circlePoint1,false);
                doc.ModelSpace.RemoveElement(lcElement);
                this.vportRt.ActiveElementSet.AddArc(arc.Center,arc.Radius,arc.StartAngle,arc.EndAngle,arc.Startp,arc.Endp,arc.Midp);
            }
            else if(lcElement is LcArc)
            {
                LcArc arc = (LcArc)lcElement;
                var circlePoint1 = Circle2d.PointToCircleDisatance(arc.Center, arc.Radius, point, out double disTance1);
                var circlePoint2 = Circle2d.PointToCircleDisatance(arc.Center, arc.Radius, endpoint, out double disTance2);
                // arc1 and arc2 measure the arc from Startp to each projected point. Their lengths
                // tell which point comes first along the arc.
                Arc2d arc1 = Arc2d.CreatePCE(arc.Startp, arc.Center, circlePoint1, false);
                Arc2d arc2 = Arc2d.CreatePCE(arc.Startp, arc.Center,  circlePoint2, false);

                double angle1 = Line2d.AngleTo(arc.Startp,arc.Center,circlePoint2, arc.Center);
                double angle2 = Line2d.AngleTo(arc.Endp, arc.Center, circlePoint2, arc.Center);

                double length1 = arc1.Length;
                double length2 = arc2.Length;

                // The second point lies on the arc (tolerance 0.001), so two pieces remain: Startp
                // to the earlier point and the later point to Endp. With the first point 30° along
                // and the second 90° along, length1 < length2, so the kept pieces are Startp to
                // 30° and 90° to Endp.
                if (arc.Arc.IsPointOn(circlePoint2, 0.001))
                {
                    if (length1 < length2)
                    {
                        arc1 = Arc2d.CreatePCE(arc.Startp, arc.Center, circlePoint1, false);
                        vportRt.ActiveElementSet.AddArc(arc1.Center, arc1.Radius, arc1.StartAngle, arc1.EndAngle, arc1.Startp, arc1.Endp, arc1.Midp);
                        arc2 = Arc2d.CreatePCE(circlePoint2, arc.Center, arc.Endp, false);
                        this.vportRt.ActiveElementSet.AddArc(arc2.Center, arc2.Radius, arc2.StartAngle, arc2.EndAngle, arc2.Startp, arc2.Endp, arc2.Midp);
                    }
                    else
                    {
                        arc1 = Arc2d.CreatePCE(arc.Startp, arc.Center, circlePoint2, false);
                        this.vportRt.ActiveElementSet.AddArc(arc1.Center, arc1.Radius, arc1.StartAngle, arc1.EndAngle, arc1.Startp, arc1.Endp, arc1.Midp);
                        arc2 = Arc2d.CreatePCE(circlePoint1, arc.Center, arc.Endp, false);
                        this.vportRt.ActiveElementSet.AddArc(arc2.Center, arc2.Radius, arc2.StartAngle, arc2.EndAngle, arc2.Startp, arc2.Endp, arc2.Midp);
                    }

                    doc.ModelSpace.RemoveElement(lcElement);
                }
                else
                {
                    // The second point is off the arc, so only one piece remains. angle1 and
                    // angle2 measure how far its projection is from Startp and from Endp. When it
                    // is nearer Startp, the kept piece runs from the first point to Endp;
                    // otherwise it runs from Startp to the first point.
                    if (angle1 < angle2)
                    {
                       
                        arc1 = Arc2d.CreatePCE(circlePoint1, arc.Center, arc.Endp, false);
                        this.vportRt.ActiveElementSet.AddArc(arc1.Center, arc1.Radius, arc1.StartAngle, arc1.EndAngle, arc1.Startp, arc1.Endp, arc1.Midp);

                    }
                    else
                    {
                        arc1 = Arc2d.CreatePCE(arc.Startp, arc.Center, circlePoint1, false);
                        this.vportRt.ActiveElementSet.AddArc(arc1.Center, arc1.Radius, arc1.StartAngle, arc1.EndAngle, arc1.Startp, arc1.Endp, arc1.Midp);
                    }

                    doc.ModelSpace.RemoveElement(lcElement);
                }
            }
            else if(lcElement is LcRay)
            {
                LcRay lcRay = (LcRay)lcElement;
                // The ray is treated as the segment from StartPoint to a point 100000000 units
                // along Direction, so the same projection and on-segment tests as for lines apply.
                var rayPoint1 = lcRay.StartPoint.Clone().AddScaledVector(lcRay.Direction, 100000000);

                MathEx.PointToLineDistance(lcRay.StartPoint, rayPoint1, point, out Vector2 lpoint1, out double disttance1);
                MathEx.PointToLineDistance(lcRay.StartPoint, rayPoint1, endpoint, out Vector2 lpoint2, out double disttance2);

                if (MathEx.GetPointIsInLine(lpoint1, lcRay.StartPoint, rayPoint1))
                {
                    if (MathEx.GetPointIsInLine(lpoint2, lcRay.StartPoint, rayPoint1))
                    {
                        // Both feet are on the ray. A line from StartPoint to the nearer foot is
                        // added and the ray restarts at the farther foot. For start (0,0),
                        // direction (1,0) and feet at x=2 and x=5, the result is line (0,0)-(2,0)
                        // and a ray from (5,0).
                        if (new Line2d(lpoint1, lcRay.StartPoint).Length < new Line2d(lpoint2, lcRay.StartPoint).Length)
                        {
                            this.vportRt.ActiveElementSet.AddLine(lcRay.StartPoint, lpoint1);
                            lcRay.SetProps((LcRay.PN_Start, lpoint2));
                        }
                        else
                        {
                            this.vportRt.ActiveElementSet.AddLine(lcRay.StartPoint, lpoint2);
                            lcRay.SetProps((LcRay.PN_Start, lpoint1));
                        }
                    }
                    else
                    {
                        // Only the first foot is on the ray: the ray restarts there and the part
                        // behind it is dropped.
                        lcRay.SetProps((LcRay.PN_Start, lpoint1));
                        
                    }
                }
                else
                {
                    // Only the second foot is on the ray: the ray restarts there. When neither
                    // foot is on it, the ray is unchanged.
                    if (MathEx.GetPointIsInLine(lpoint2, lcRay.StartPoint, rayPoint1))
                    {
                        lcRay.SetProps((LcRay.PN_Start, lpoint2));
                    }
                }
            }
            else if(lcElement is LcXLine)
            {
                LcXLine xLine = (LcXLine)lcElement;
                // The construction line is treated as the segment between points 100000000 units
                // each way along Direction, so both picks can be projected onto it.
                var xLinePoint1 = xLine.StartPoint.Clone().AddScaledVector(xLine.Direction, 100000000);
                var xLinePoint2 = xLine.StartPoint.Clone().AddScaledVector(xLine.Direction, -100000000);

                MathEx.PointToLineDistance(xLinePoint1, xLinePoint2, point, out Vector2 lpoint1, out double disttance1);
                MathEx.PointToLineDistance(xLinePoint1, xLinePoint2, endpoint, out Vector2 lpoint2, out double disttance2);



                // Two rays replace the construction line and the span between the feet is dropped.
                // The foot nearer the negative end xLinePoint2 is paired with that end, and the
                // other foot with xLinePoint1. For start (0,0), direction (1,0) and feet at x=-3
                // and x=4, the rays are built from (-3,0) with the negative end and from (4,0)
                // with the positive end.
                if (new Line2d(lpoint1, xLinePoint2).Length < new Line2d(lpoint2, xLinePoint2).Length)
                {
                    this.vportRt.ActiveElementSet.AddRay(lpoint1, xLinePoint2);
                    this.vportRt.ActiveElementSet.AddRay(lpoint2, xLinePoint1);
                }
                else
                {
                    this.vportRt.ActiveElementSet.AddRay(lpoint1, xLinePoint1);
                    this.vportRt.ActiveElementSet.AddRay(lpoint2, xLinePoint2);
                }

                doc.ModelSpace.RemoveElement(lcElement);
            }
            else if(lcElement is LcPolyLine)
            {
                LcPolyLine pl = (LcPolyLine)lcElement;
                // The return value holds the head segments up to the first break, polyLine holds
                // the tail from the second break, and drawPolyLine holds the removed middle, which
                // only the preview draws.
                var curve = BreakPolyline(point, endpoint, pl, out List<Curve2d> polyLine, out List<Curve2d> drawPolyLine);
                // A closed polyline is opened instead of split: the tail followed by the head
                // becomes its new segment list, so the gap becomes its two free ends.
                if (pl.IsClosed)
                {                   
                    for(int i = 0; i < curve.Count; i++)
                    {
                        polyLine.Add(curve[i]);
                    }
                    pl.Curve2ds = polyLine.ToLcListCurve();
                    pl.IsClosed = false;
                }
                else
                {
                    // An open polyline keeps the head, and the tail is added as a separate open
                    // polyline.
                    pl.SetProps((LcPolyLine.PN_Curve2ds, curve.ToLcListCurve()));
                    this.vportRt.ActiveElementSet.AddPolyline(polyLine, false);
                }
            }
            else if(lcElement is LcEllipse)
            {
                var ellipse = (LcEllipse)lcElement;
                var ellipse2d = ellipse.Ellipse;
                // Rays from the centre through each pick give the points on the ellipse. Their
                // polar angles minus Rotation are used as the ellipse's start and end angles.
                var ray2d1 = new Ray2d(ellipse.Center,(point- ellipse.Center).Normalize());
                var ray2d2 = new Ray2d(ellipse.Center, (endpoint - ellipse.Center).Normalize());
                var intersect1 = Intersect2d.EllipseWithRay(ellipse.Ellipse, ray2d1);
                var intersect2 = Intersect2d.EllipseWithRay(ellipse.Ellipse, ray2d2);
                if(!ellipse2d.IsClosed)
                {
                    // On an open ellipse the second ray can miss the drawn part. In F mode with
                    // both rays missing, the ellipse is deleted; otherwise it is trimmed to end at
                    // the first point.
                    if (intersect2.Count == 0)
                    {
                        if (intersect1.Count == 0 && _methodName == "F")
                        {
                            doc.ModelSpace.RemoveElement(lcElement);
                        }
                        else
                        {
                            double angle3 = (intersect1[0] - ellipse.Center).Angle() - ellipse.Rotation;
                            ellipse2d.EndAngle = angle3;
                        }                     
                    }
                    else
                    {
                        // In F mode with only the second ray hitting, and hitting once, the
                        // ellipse ends at the second point.
                        if (intersect1.Count == 0 && _methodName == "F"&&intersect2.Count==1)
                        {
                            double angle3 = (intersect2[0] - ellipse.Center).Angle() - ellipse.Rotation;
                            ellipse2d.EndAngle = angle3;
                        }
                        else
                        {
                            // length1 and length2 measure the partial ellipse from StartAngle to
                            // each point, to tell which point comes later. The original ends at
                            // the earlier point, and a new open ellipse runs from the later point
                            // to the old EndAngle.
                            double angle3 = (intersect1[0] - ellipse.Center).Angle() - ellipse.Rotation;
                            double angle4 = (intersect2[0] - ellipse.Center).Angle() - ellipse.Rotation;
                            double length1 = new Ellipse2d(ellipse2d.Center.X, ellipse2d.Center.Y, ellipse2d.RadiusX, ellipse2d.RadiusY, ellipse2d.StartAngle, angle4, false, ellipse2d.Rotation).Length;
                            double length2 = new Ellipse2d(ellipse2d.Center.X, ellipse2d.Center.Y, ellipse2d.RadiusX, ellipse2d.RadiusY, ellipse2d.StartAngle, angle3, false, ellipse2d.Rotation).Length;
                            if (length1 > length2)
                            {
                                this.vportRt.ActiveElementSet.AddEllipse(ellipse.Center, ellipse.Rotation, ellipse.RadiusX, ellipse.RadiusY, angle4, ellipse2d.EndAngle, false);
                                ellipse2d.EndAngle = angle3;
                            }
                            else
                            {
                                this.vportRt.ActiveElementSet.AddEllipse(ellipse.Center, ellipse.Rotation, ellipse.RadiusX, ellipse.RadiusY, angle3, ellipse2d.EndAngle, false);
                                ellipse2d.EndAngle = angle4;
                            }
                        }
                    }
                    // EndAngle was written directly on the Ellipse2d rather than through SetProps,
                    // so the element is marked changed here.
                    ellipse.DirtyType = DirtyType.Change;
                }
                else
                {
                    // On a closed ellipse both rays must hit; otherwise the ellipse is left whole.
                    if (intersect1.Count != 0 && intersect2.Count != 0)
                    {
                        double angle3 = (intersect1[0] - ellipse.Center).Angle() - ellipse.Rotation;
                        double angle4 = (intersect2[0] - ellipse.Center).Angle() - ellipse.Rotation;
                        // The sign of PointLocationWithLine, taken for the two points around the
                        // vertex at Center plus RadiusX times AxisX, fixes the order of the two
                        // angles. A negative value swaps them.
                        if (GeoUtil.PointLocationWithLine(intersect1[0], ellipse2d.Center + ellipse.RadiusX * ellipse.AxisX, intersect2[0]) < 0)
                        {
                            double temp = angle3;
                            angle3 = angle4;
                            angle4 = temp;
                        }
                        // Normalises so that angle3 ends up above angle4 and both are
                        // non-negative. For angle3 = 0.5 and angle4 = 2.0, angle3 becomes 0.5 + 2π
                        // ≈ 6.78, and the kept part runs from 2.0 to 6.78. Equal angles get a full
                        // turn added, so the kept part is never empty.
                        if (angle3 < angle4)
                        {
                            angle3 += 2.0 * Math.PI;
                        }
                        if (angle4 < 0.0)
                        {
                            angle4 += 2.0 * Math.PI;
                        }
                        if (angle3 < 0.0)
                        {
                            angle3 += 2.0 * Math.PI;
                        }
                        if (angle3 == angle4)
                        {
                            angle3 += 2.0 * Math.PI;
                        }
                        // StartAngle and EndAngle are set on the Ellipse2d, so the kept part runs
                        // from angle4 to angle3 and the span between the points is removed.
                        ellipse2d.StartAngle = angle4;
                        ellipse2d.EndAngle = angle3;
                        ellipse.DirtyType = DirtyType.Change;
                    }
                }
            }
            else if(lcElement is DirectComponent)
            {
                DirectComponent component = (DirectComponent)lcElement;
                // Only a component whose BaseCurve is a Line2d is broken. It follows the same
                // cases as the LcLine branch, but edits the Line2d in place.
                var line = component.BaseCurve as Line2d;
                if(line!=null)
                {
                    // The edits below are wrapped in OnPropertyChangedBefore and
                    // OnPropertyChangedAfter for BaseCurve, with ResetCache in between, so the
                    // component's cached data is rebuilt after its line changes.
                    component.OnPropertyChangedBefore("BaseCurve", null, null);
                    MathEx.PointToLineDistance(line.Start, line.End, point, out Vector2 lpoint1, out double disttance1);
                    MathEx.PointToLineDistance(line.Start, line.End, endpoint, out Vector2 lpoint2, out double disttance2);
                    if (MathEx.GetPointIsInLine(lpoint1, line.Start, line.End))
                    {
                        if (MathEx.GetPointIsInLine(lpoint2, line.Start, line.End))
                        {
                            // Both feet on the line: a clone of the component takes the part
                            // beyond the farther foot and is inserted, and the original is
                            // shortened to end at the nearer foot.
                            DirectComponent newCompoent = (DirectComponent)component.Clone();
                            if (new Line2d(lpoint1, line.Start).Length < new Line2d(lpoint2, line.Start).Length)
                            {
                                Line2d nLine = newCompoent.BaseCurve as Line2d;
                                nLine.Start = lpoint2;
                                // The clone's End is taken from line.End before line.End is
                                // reassigned two lines later. Swapping these steps would give the
                                // clone the shortened end.
                                nLine.End = line.End.Clone();
                                vportRt.ActiveElementSet.InsertElement(newCompoent);
                                line.End = lpoint1;
                            }
                            else
                            {
                                Line2d nLine = newCompoent.BaseCurve as Line2d;
                                nLine.Start = lpoint1;
                                nLine.End = line.End.Clone();
                                vportRt.ActiveElementSet.InsertElement(newCompoent);
                                
                                line.End = lpoint2;
                            }
                            newCompoent.OnPropertyChangedBefore("BaseCurve", null, null);
                            newCompoent.ResetCache();
                            newCompoent.OnPropertyChangedAfter("BaseCurve", null, null);
                        }
                        else if (new Line2d(lpoint2, line.Start).Length < new Line2d(lpoint2, line.End).Length)
                        {
                            line.Start = lpoint1;
                        }
                        else
                        {
                            line.End = lpoint1;
                        }
                    }
                    else
                    {
                        if (MathEx.GetPointIsInLine(lpoint2, line.Start, line.End))
                        {
                            line.Start = lpoint2;
                        }
                        else
                        {
                            if (new Line2d(lpoint2, line.Start).Length > new Line2d(lpoint2, line.End).Length)
                            {
                                // Both feet off the line, with the second nearer End: the
                                // component is removed, though the cache reset and change
                                // notification below still run on it.
                                doc.ModelSpace.RemoveElement(lcElement);
                            }
                        }
                    }
                    component.ResetCache();
                    component.OnPropertyChangedAfter("BaseCurve",null,null);
                }
             
            }
        }
        /// <summary>
        /// Breaks at the field point alone, splitting the element into two touching parts with no
        /// gap. Circles and closed ellipses have no branch here and are left unchanged.
        /// </summary>
        private void ExecuteBreakAtPoint(LcElement lcElement)
        {
            var doc = docRt.Document;
            this.lcElement.Renderable = true;
            if (lcElement is LcLine)
            {
                LcLine line = (LcLine)lcElement;
                MathEx.PointToLineDistance(line.Start, line.End, point, out Vector2 lpoint1, out double disttance1);
                // A foot off the segment leaves the line unchanged. Otherwise a new line from
                // Start to the foot is added and the original restarts at the foot.
                if (MathEx.GetPointIsInLine(lpoint1, line.Start, line.End))
                {
                    this.vportRt.ActiveElementSet.AddLine(line.Start, lpoint1);
                    line.SetProps((LcLine.PN_Start, lpoint1));
                }
            }
            else if (lcElement is LcArc)
            {
                LcArc arc = (LcArc)lcElement;
                var circlePoint1 = Circle2d.PointToCircleDisatance(arc.Center, arc.Radius, point, out double disTance1);
                Arc2d arc2 = arc.Arc;
                // The projected point must lie on the arc within 0.001. Then a new arc from Startp
                // to it is added and the original arc is made to end there.
                if (arc2.IsPointOn(circlePoint1, 0.001))
                {
                    Arc2d arc1 = Arc2d.CreatePCE(arc2.Startp, arc2.Center, circlePoint1, false);
                    vportRt.ActiveElementSet.AddArc(arc1.Center, arc1.Radius, arc1.StartAngle, arc1.EndAngle, arc1.Startp, arc1.Endp, arc1.Midp);
                    arc.SetProps((LcArc.PN_End, circlePoint1));
                }
            }
            else if (lcElement is LcRay)
            {
                LcRay lcRay = (LcRay)lcElement;
                Polygon2d bound = vportRt.GetBoundsPolygon();

                // The ray's far point here is the viewport-box intersection farthest from
                // StartPoint, not the fixed distance used by ExecuteBreak.
                var p2 = LcGeoUtils.IntersectRayBox(lcRay, bound.BoundingBox)
                         .OrderByDescending(P => Vector2.Distance(lcRay.StartPoint, P))
                         .FirstOrDefault();
                MathEx.PointToLineDistance(lcRay.StartPoint, p2, point, out Vector2 lpoint1, out double disttance1);
                if (MathEx.GetPointIsInLine(lpoint1, lcRay.StartPoint, p2))
                {
                    vportRt.ActiveElementSet.AddLine(lcRay.StartPoint, lpoint1);
                    lcRay.SetProps((LcRay.PN_Start, lpoint1));
                }
            }
            else if (lcElement is LcXLine)
            {
                LcXLine xLine = (LcXLine)lcElement;
                var bound = vportRt.GetBoundsPolygon();
                // ps[0] and ps[1] are where the construction line crosses the viewport bounds. Two
                // rays are built from the foot of the pick point, one with each crossing, and the
                // original is removed.
                var ps=LcGeoUtils.IntersectXLineBox(xLine, bound.BoundingBox);
                var xLinePoint1 = ps[0];
                var xLinePoint2 = ps[1];
                MathEx.PointToLineDistance(xLinePoint1, xLinePoint2, point, out Vector2 lpoint1, out double disttance1);
                vportRt.ActiveElementSet.AddRay(lpoint1, xLinePoint2);
                vportRt.ActiveElementSet.AddRay(lpoint1, xLinePoint1);
                doc.ModelSpace.RemoveElement(lcElement);
            }
            else if (lcElement is LcPolyLine)
            {
                LcPolyLine pl = (LcPolyLine)lcElement;
                // Passing the same point twice gives an empty middle. The head and tail both
                // become new open polylines and the original is removed, for closed polylines too.
                var curve = BreakPolyline(point, point, pl, out List<Curve2d> polyLine, out List<Curve2d> drawPolyLine);
                vportRt.ActiveElementSet.AddPolyline(curve, false);
                vportRt.ActiveElementSet.AddPolyline(polyLine, false);
                doc.ModelSpace.RemoveElement(lcElement);
            }
            else if (lcElement is LcEllipse && !(lcElement as LcEllipse).Ellipse.IsClosed)
            {
                var e = (LcEllipse)lcElement;
                // ptat is the full ellipse from 0 to 2π, so the perpendicular foot p can be found
                // even outside the drawn span.
                Ellipse2d ptat = new Ellipse2d(e.Center.X, e.Center.Y, e.RadiusX, e.RadiusY, 0.0, 2 * Math.PI, false, e.Rotation);
                var p = Ellipse2d.Perpendicular(point, ptat);

                Ray2d ray2d = new Ray2d(e.Center, (point - e.Center).Normalize());
                var intersect = Intersect2d.EllipseWithRay(e.Ellipse, ray2d);
                // The ray from the centre through the pick must hit the open ellipse exactly once.
                // Otherwise the method returns early and skips the ClearSelects call at its end.
                if (intersect.Count == 1)
                { 
                    // The angle is wrapped into [0, 2π). With a polar angle of 0.2 and a Rotation
                    // of 1.0, (0.2 − 1.0 + 2π) mod 2π ≈ 5.48. The new ellipse runs from there to
                    // the old EndAngle, and the original now ends at that angle.
                    double angle1 = ((p - e.Center).Angle() - e.Rotation + 2 * Math.PI) % (2 * Math.PI);
                    vportRt.ActiveElementSet.AddEllipse(e.Center, e.Rotation, e.RadiusX, e.RadiusY, angle1, e.EndAngle, false);
                    e.EndAngle = angle1;
                }
                else { return; }
            }
            else if (lcElement is DirectComponent)
            {
                DirectComponent component = (DirectComponent)lcElement;
                var line = component.BaseCurve as Line2d;
                if (line != null)
                {
                    component.OnPropertyChangedBefore("BaseCurve", null, null);
                    MathEx.PointToLineDistance(line.Start, line.End, point, out Vector2 lpoint1, out double disttance1);
                    if (MathEx.GetPointIsInLine(lpoint1, line.Start, line.End))
                    {
                        // The clone keeps Start up to the foot and is inserted, then the original
                        // restarts at the foot. Each component gets its own notification and cache
                        // reset.
                        DirectComponent newCompoent = (DirectComponent)component.Clone();
                        Line2d nLine = newCompoent.BaseCurve as Line2d;
                        nLine.Start = line.Start.Clone();
                        nLine.End = lpoint1.Clone();
                        vportRt.ActiveElementSet.InsertElement(newCompoent);
                      
                        line.Start = lpoint1;

                        newCompoent.OnPropertyChangedBefore("BaseCurve", null, null);
                        newCompoent.ResetCache();
                        newCompoent.OnPropertyChangedAfter("BaseCurve", null, null);
                    }
                    component.ResetCache();
                    component.OnPropertyChangedAfter("BaseCurve", null, null);
                }

            }

            // Clears the document selection after the break, on every path that does not return
            // early.
            docRt.Action.ClearSelects();
        }
        #endregion
        #region 预览

        /// <summary>
        /// Draws the preview of the pending break and returns null on every path. Kept parts are
        /// drawn with BreakAuxPaint1 and the part to be removed with BreakAuxPaint. The live cursor
        /// p plays the role of endpoint.
        /// </summary>
        public Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            // p is null until an inputer exists.
            var p = inputer?.InputP;
            // BRT runs, including two-point breaks handed over to ExecCreate, show no preview.
            if (_methodName=="BRT")
            {
                return null;
            }
            if (point == null)
            {
                if (vectors != null)
                {
                    // Draws the rubber band from the last fence point to the cursor, once per
                    // collected point.
                    for (int i = 0; i < vectors.Count; i++)
                    {
                        canvas.DrawLine(AuxOrangePaint, vectors[vectors.Count - 1], p);
                    }

                    // Draws each fixed fence segment between consecutive points.
                    for (int i = 0; i < vectors.Count - 1; i++)
                    {
                        canvas.DrawLine(AuxOrangePaint, vectors[i], vectors[i + 1]);
                    }
                }
                else if (selectP1 != null)
                {
                    return null;
                }

            }
            else
            {
                // Each branch mirrors the matching branch of ExecuteBreak, using the cursor in
                // place of endpoint, so the preview matches what the click would do.
                if (lcElement is LcLine)
                {
                    LcLine line = (LcLine)lcElement;
                    MathEx.PointToLineDistance(line.Start, line.End, point, out Vector2 lpoint1, out double disttance1);
                    MathEx.PointToLineDistance(line.Start, line.End, p, out Vector2 lpoint2, out double disttance2);
                    if (MathEx.GetPointIsInLine(lpoint1, line.Start, line.End))
                    {
                        if (MathEx.GetPointIsInLine(lpoint2, line.Start, line.End))
                        {
                            if (new Line2d(lpoint1, line.Start).Length < new Line2d(lpoint2, line.Start).Length)
                            {
                                canvas.DrawLine(BreakAuxPaint1, lpoint2, line.End);
                                canvas.DrawLine(BreakAuxPaint1, line.Start, lpoint1);
                            }
                            else
                            {
                                canvas.DrawLine(BreakAuxPaint1, lpoint1, line.End);
                                canvas.DrawLine(BreakAuxPaint1, line.Start, lpoint2);
                            }
                            // The gap between the two feet is drawn with BreakAuxPaint as the part
                            // to be removed.
                            canvas.DrawLine(BreakAuxPaint, lpoint1, lpoint2);
                        }
                        else if (new Line2d(lpoint2, line.Start).Length < new Line2d(lpoint2, line.End).Length)
                        {
                            canvas.DrawLine(BreakAuxPaint1, lpoint1, line.End);
                            canvas.DrawLine(BreakAuxPaint, line.Start, lpoint1);
                        }
                        else
                        {
                            canvas.DrawLine(BreakAuxPaint1, line.Start, lpoint1);
                            canvas.DrawLine(BreakAuxPaint, lpoint1, line.End);
                        }
                    }
                    else
                    {
                        if (MathEx.GetPointIsInLine(lpoint2, line.Start, line.End))
                        {
                            canvas.DrawLine(BreakAuxPaint, line.Start, lpoint2);
                            canvas.DrawLine(BreakAuxPaint1, lpoint2, line.End);
                        }
                        else
                        {
                            if (new Line2d(lpoint2, line.Start).Length > new Line2d(lpoint2, line.End).Length)
                            {
                                // Both feet off the segment: the whole line is drawn as removed
                                // only when ExecuteBreak would delete it.
                                canvas.DrawLine(BreakAuxPaint, line.Start, line.End);
                            }
                        }
                    }
                }
                else if (lcElement is LcCircle)
                {
                    LcCircle circle = (LcCircle)lcElement;
                    var circlePoint1 = Circle2d.PointToCircleDisatance(circle.Center, circle.Radius, point, out double disTance1);
                    var circlePoint2 = Circle2d.PointToCircleDisatance(circle.Center, circle.Radius, p, out double disTance2);
                    // The same arc is drawn twice with opposite directions: the kept arc in
                    // BreakAuxPaint1 and its complement, the removed part, in BreakAuxPaint.
                    Arc2d arc = Arc2d.CreatePCE(circlePoint2, circle.Center, circlePoint1, false);
                    canvas.DrawArc(BreakAuxPaint1, arc.Center, arc.Radius, arc.StartAngle, arc.EndAngle, arc.IsClockwise);
                    canvas.DrawArc(BreakAuxPaint, arc.Center, arc.Radius, arc.StartAngle, arc.EndAngle, !arc.IsClockwise);
                }
                else if (lcElement is LcArc)
                {
                    LcArc arc = (LcArc)lcElement;
                    var circlePoint1 = Circle2d.PointToCircleDisatance(arc.Center, arc.Radius, point, out double disTance1);
                    var circlePoint2 = Circle2d.PointToCircleDisatance(arc.Center, arc.Radius, p, out double disTance2);
                    Arc2d arc1 = Arc2d.CreatePCE(arc.Startp, arc.Center, circlePoint1, false);
                    Arc2d arc2 = Arc2d.CreatePCE(arc.Startp, arc.Center, circlePoint2, false);

                    double angle1 = Line2d.AngleTo(arc.Startp, arc.Center, circlePoint2, arc.Center);
                    double angle2 = Line2d.AngleTo(arc.Endp, arc.Center, circlePoint2, arc.Center);

                    double length1 = arc1.Length;
                    double length2 = arc2.Length;

                    Arc2d arc3 = arc.Arc;
                    Arc2d arc4 = new Arc2d();

                    // arc1 and arc2 become the kept pieces and arc4 the removed piece, chosen by
                    // the same length and angle tests as ExecuteBreak.
                    if (arc3.IsPointOn(circlePoint2, 0.001))
                    {
                        if (length1 < length2)
                        {
                            arc1 = Arc2d.CreatePCE(arc.Startp, arc.Center, circlePoint1, false);
                            arc2 = Arc2d.CreatePCE(circlePoint2, arc.Center, arc.Endp, false);
                            arc4 = Arc2d.CreatePCE(circlePoint1, arc.Center, circlePoint2, false);
                        }
                        else
                        {
                            arc1 = Arc2d.CreatePCE(arc.Startp, arc.Center, circlePoint2, false);
                            arc2 = Arc2d.CreatePCE(circlePoint1, arc.Center, arc.Endp, false);
                            arc4 = Arc2d.CreatePCE(circlePoint2, arc.Center, circlePoint1, false);
                        }
                    }
                    else
                    {
                        if (angle1 < angle2)
                        {
                            arc1 = Arc2d.CreatePCE(circlePoint1, arc.Center, arc.Endp, false);
                            arc4 = Arc2d.CreatePCE(arc.Startp, arc.Center, circlePoint1, false);
                        }
                        else
                        {
                            arc1 = Arc2d.CreatePCE(arc.Startp, arc.Center, circlePoint1, false);
                            arc4 = Arc2d.CreatePCE(circlePoint1, arc.Center, arc.Endp, false);
                        }
                    }
                    canvas.DrawArc(BreakAuxPaint1, arc1.Center, arc1.Radius, arc1.StartAngle, arc1.EndAngle, arc1.IsClockwise);
                    canvas.DrawArc(BreakAuxPaint1, arc1.Center, arc1.Radius, arc2.StartAngle, arc2.EndAngle, arc2.IsClockwise);
                    // arc4 shows the removed piece between the break points, or between the first
                    // point and the arc end nearer the cursor.
                    canvas.DrawArc(BreakAuxPaint, arc4.Center, arc4.Radius, arc4.StartAngle, arc4.EndAngle, arc4.IsClockwise);
                }
                else if (lcElement is LcRay)
                {
                    LcRay lcRay = (LcRay)lcElement;
                    Polygon2d bound = vportRt.GetBoundsPolygon();

                    // Clips the ray to the viewport bounds, so the preview runs only to the edge
                    // of the view.
                    var p2 = LcGeoUtils.IntersectRayBox(lcRay, bound.BoundingBox)
                             .OrderByDescending(P => Vector2.Distance(lcRay.StartPoint, P))
                             .FirstOrDefault();
                    MathEx.PointToLineDistance(lcRay.StartPoint, p2, point, out Vector2 lpoint1, out double disttance1);
                    MathEx.PointToLineDistance(lcRay.StartPoint,p2, p, out Vector2 lpoint2, out double disttance2);
                    if (MathEx.GetPointIsInLine(lpoint1, lcRay.StartPoint, p2))
                    {
                        if (MathEx.GetPointIsInLine(lpoint2, lcRay.StartPoint, p2))
                        {
                            if (new Line2d(lpoint1, lcRay.StartPoint).Length < new Line2d(lpoint2, lcRay.StartPoint).Length)
                            {
                                canvas.DrawLine(BreakAuxPaint1, lcRay.StartPoint, lpoint1);
                                canvas.DrawLine(BreakAuxPaint1, lpoint2, p2);
                            }
                            else
                            {
                                canvas.DrawLine(BreakAuxPaint1, lcRay.StartPoint, lpoint2);
                                canvas.DrawLine(BreakAuxPaint1, lpoint1, p2);
                            }
                            canvas.DrawLine(BreakAuxPaint, lpoint1, lpoint2);
                        }
                        else
                        {
                            canvas.DrawLine(BreakAuxPaint1, lpoint1,p2);
                            canvas.DrawLine(BreakAuxPaint, lpoint1, lcRay.StartPoint);
                        }
                    }
                    else
                    {
                        if (MathEx.GetPointIsInLine(lpoint2, lcRay.StartPoint, p2))
                        {
                            canvas.DrawLine(BreakAuxPaint1, lpoint2, p2);
                            canvas.DrawLine(BreakAuxPaint, lpoint2, lcRay.StartPoint);
                        }                      
                    }
                }
                else if (lcElement is LcXLine)
                {
                    LcXLine xLine = (LcXLine)lcElement;
                    var bound = vportRt.GetBoundsPolygon();
                    var ps = LcGeoUtils.IntersectXLineBox(xLine, bound.BoundingBox);
                    var xLinePoint1 = ps[0];
                    var xLinePoint2 = ps[1];
                    MathEx.PointToLineDistance(xLinePoint1, xLinePoint2, point, out Vector2 lpoint1, out double disttance1);
                    MathEx.PointToLineDistance(xLinePoint1, xLinePoint2, p, out Vector2 lpoint2, out double disttance2);
                    // Same pairing rule as ExecuteBreak, with the viewport crossings as ends: kept
                    // halves in BreakAuxPaint1 and the span between the feet in BreakAuxPaint.
                    if (new Line2d(lpoint1, xLinePoint2).Length < new Line2d(lpoint2, xLinePoint2).Length)
                    {
                        canvas.DrawLine(BreakAuxPaint1, lpoint1, xLinePoint2);
                        canvas.DrawLine(BreakAuxPaint1, lpoint2, xLinePoint1);
                    }
                    else
                    {
                        canvas.DrawLine(BreakAuxPaint1, lpoint1, xLinePoint1);
                        canvas.DrawLine(BreakAuxPaint1, lpoint2, xLinePoint2);
                    }
                    canvas.DrawLine(BreakAuxPaint, lpoint1, lpoint2);
                }
                else if (lcElement is LcPolyLine)
                {
                    List<Curve2d> polyLine, drawPolyLine;
                    // BreakPolyline is recomputed on every draw. The head it returns and the tail
                    // in polyLine are drawn as kept, and drawPolyLine as removed.
                    foreach (var curve in BreakPolyline(point, p, lcElement as LcPolyLine, out polyLine, out drawPolyLine))
                    {
                        if (curve is Line2d)
                        {
                            canvas.DrawLine(BreakAuxPaint1, (curve as Line2d).Start, (curve as Line2d).End);
                        }
                        else
                        {
                            Arc2d arc = curve as Arc2d;
                            canvas.DrawArc(BreakAuxPaint1, arc.Center,arc.Radius,arc.StartAngle,arc.EndAngle,arc.IsClockwise);
                        }
                    }
                    foreach (var curve in polyLine)
                    {
                        if (curve is Line2d)
                        {
                            canvas.DrawLine(BreakAuxPaint1, (curve as Line2d).Start, (curve as Line2d).End);
                        }
                        else
                        {
                            Arc2d arc = curve as Arc2d;
                            canvas.DrawArc(BreakAuxPaint1, arc.Center, arc.Radius, arc.StartAngle, arc.EndAngle, arc.IsClockwise);
                        }
                    }
                    foreach (var curve in drawPolyLine)
                    {
                        if (curve is Line2d)
                        {
                            canvas.DrawLine(BreakAuxPaint, (curve as Line2d).Start, (curve as Line2d).End);
                        }
                        else
                        {
                            Arc2d arc = curve as Arc2d;
                            canvas.DrawArc(BreakAuxPaint, arc.Center, arc.Radius, arc.StartAngle, arc.EndAngle, arc.IsClockwise);
                        }
                    }
                }
                else if (lcElement is LcEllipse)
                {
                    var ellipse = (LcEllipse)lcElement;
                    var ellipse2d = ellipse.Ellipse;
                    var ray2d1 = new Ray2d(ellipse.Center, (point - ellipse.Center).Normalize());
                    var ray2d2 = new Ray2d(ellipse.Center, (p - ellipse.Center).Normalize());
                    var intersect1 = Intersect2d.EllipseWithRay(ellipse.Ellipse, ray2d1);
                    var intersect2 = Intersect2d.EllipseWithRay(ellipse.Ellipse, ray2d2);
                    List<Tuple<Vector2, double>> tuples1 = new List<Tuple<Vector2, double>>();
                    List<Tuple<Vector2, double>> tuples2 = new List<Tuple<Vector2, double>>();
                    for (int i = 0; i < intersect1.Count; i++)
                    {
                        tuples1.Add(new Tuple<Vector2, double>(intersect1[i], Vector2.Distance(point, intersect1[i])));
                    }
                    for (int i = 0; i < intersect2.Count; i++)
                    {
                        tuples2.Add(new Tuple<Vector2, double>(intersect2[i], Vector2.Distance(p, intersect2[i])));
                    }
                    // Unlike ExecuteBreak, which takes the first ray hit, the preview uses the hit
                    // nearest each point. FirstOrDefault gives null when a ray has no hit.
                    var intersect11 = tuples1.OrderBy(x => x.Item2).Select(x => x.Item1).ToList().FirstOrDefault();
                    var intersect22 = tuples2.OrderBy(x => x.Item2).Select(x => x.Item1).ToList().FirstOrDefault();
                    if (!ellipse2d.IsClosed)
                    {
                        if (intersect2.Count == 0)
                        {
                            if (intersect1.Count == 0 && _methodName == "F")
                            {
                                canvas.DrawEllipse(BreakAuxPaint, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, ellipse2d.StartAngle, ellipse.EndAngle, ellipse.Rotation, ellipse.IsClockwise);
                            }
                            else
                            {
                                double angle3 = (intersect11 - ellipse.Center).Angle() - ellipse.Rotation;
                                canvas.DrawEllipse(BreakAuxPaint1, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, ellipse.StartAngle, angle3, ellipse.Rotation, ellipse.IsClockwise);
                                canvas.DrawEllipse(BreakAuxPaint, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, angle3, ellipse.EndAngle, ellipse.Rotation, ellipse.IsClockwise);
                            }
                        }
                        else
                        {
                            if (intersect1.Count == 0 && _methodName == "F" && intersect2.Count == 1)
                            {
                                double angle3 = (intersect22 - ellipse.Center).Angle() - ellipse.Rotation;
                                canvas.DrawEllipse(BreakAuxPaint1, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, ellipse2d.StartAngle, angle3, ellipse.Rotation, ellipse.IsClockwise);
                                canvas.DrawEllipse(BreakAuxPaint, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, angle3, ellipse2d.EndAngle, ellipse.Rotation, ellipse.IsClockwise);
                            }
                            else
                            {
                                double angle3 = (intersect22 - ellipse.Center).Angle() - ellipse.Rotation;
                                double angle4 = (intersect11 - ellipse.Center).Angle() - ellipse.Rotation;
                                double length1 = new Ellipse2d(ellipse2d.Center.X, ellipse2d.Center.Y, ellipse2d.RadiusX, ellipse2d.RadiusY, ellipse2d.StartAngle, angle4, false, ellipse2d.Rotation).Length;
                                double length2 = new Ellipse2d(ellipse2d.Center.X, ellipse2d.Center.Y, ellipse2d.RadiusX, ellipse2d.RadiusY, ellipse2d.StartAngle, angle3, false, ellipse2d.Rotation).Length;
                                if (length1 > length2)
                                {
                                    canvas.DrawEllipse(BreakAuxPaint1, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, ellipse2d.StartAngle, angle3, ellipse.Rotation, ellipse.IsClockwise);
                                    canvas.DrawEllipse(BreakAuxPaint1, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, angle4, ellipse2d.EndAngle, ellipse.Rotation, ellipse.IsClockwise);
                                    canvas.DrawEllipse(BreakAuxPaint, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, angle3, angle4, ellipse.Rotation, ellipse.IsClockwise);
                                }
                                else
                                {
                                    canvas.DrawEllipse(BreakAuxPaint1, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, ellipse2d.StartAngle, angle4, ellipse.Rotation, ellipse.IsClockwise);
                                    canvas.DrawEllipse(BreakAuxPaint1, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, angle3, ellipse2d.EndAngle, ellipse.Rotation, ellipse.IsClockwise);
                                    canvas.DrawEllipse(BreakAuxPaint, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, angle4, angle3, ellipse.Rotation, ellipse.IsClockwise);
                                }
                            }
                            
                        }

                    }
                    else
                    {
                        if (intersect1.Count != 0 && intersect2.Count != 0)
                        {
                            double angle3 = (intersect11 - ellipse.Center).Angle() - ellipse.Rotation;
                            double angle4 = (intersect22 - ellipse.Center).Angle() - ellipse.Rotation;
                            // Closed ellipse: the same ordering and normalisation as ExecuteBreak,
                            // so the preview shows the kept span from angle4 to angle3 and the
                            // removed span from angle3 to angle4.
                            if (GeoUtil.PointLocationWithLine(intersect11, ellipse2d.Center + ellipse.RadiusX * ellipse.AxisX, intersect22) < 0)
                            {
                                double temp = angle3;
                                angle3 = angle4;
                                angle4 = temp;
                            }
                            if (angle3 < angle4)
                            {
                                angle3 += 2.0 * Math.PI;
                            }
                            if (angle4 < 0.0)
                            {
                                angle4 += 2.0 * Math.PI;
                            }
                            if (angle3 < 0.0)
                            {
                                angle3 += 2.0 * Math.PI;
                            }
                            if (angle3 == angle4)
                            {
                                angle3 += 2.0 * Math.PI;
                            }
                            canvas.DrawEllipse(BreakAuxPaint1, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, angle4, angle3, ellipse.Rotation, ellipse.IsClockwise);
                            canvas.DrawEllipse(BreakAuxPaint, ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, angle3, angle4, ellipse.Rotation, ellipse.IsClockwise);
                        }
                    }
                }
                
            }
            return null;
        }
        #endregion
        /// <summary>
        /// Draws nothing. The whole preview is produced by DrawTrans.
        /// </summary>
        public void DrawCache(LcCanvas2d canvas)
        {

        }

        public bool NeedUpdateCache { get ; set; }

        #region hash
        /// <summary>
        /// 打断polyline
        /// </summary>
        /// <param name="point"></param>
        /// <param name="endpoint"></param>
        /// <param name="lcPolyLine"></param>
        /// <returns></returns>
        public static List<Curve2d> BreakPolyline(Vector2 point, Vector2 endpoint, LcPolyLine lcPolyLine,out List<Curve2d> polyLine,out List<Curve2d> drawPolyLine)
        {
            polyLine = new List<Curve2d>();
            drawPolyLine = new List<Curve2d>();
            // Each tuple gives a point on the polyline (Item1) and the segment index (Item3). The
            // first tuple whose Item4 is true is used, and otherwise the first tuple.
            var ps = lcPolyLine.PolyLine.PointIndexOfCurve(point);
            var ps2 = lcPolyLine.PolyLine.PointIndexOfCurve(endpoint);
            Vector2 p1 = new Vector2();
            Vector2 p2 = new Vector2();
            int index = 0;
            int index2 = 0;
            List<bool> info1 = ps.Select(x => x.Item4).ToList();
            List<bool> info2 = ps2.Select(x => x.Item4).ToList();
            if (info1.Contains(true))
            {
                for (int i = 0; i < info1.Count; i++)
                {
                    if (info1[i])
                    {
                        p1 = ps.Select(x => x.Item1).ToList()[i];
                        index = ps.Select(x => x.Item3).ToList()[i];
                        break;
                    }
                }
            }
            else
            {
                p1 = ps.Select(x => x.Item1).ToList()[0];
                index = ps.Select(x => x.Item3).ToList()[0];
            }
            if (info2.Contains(true))
            {
                for (int i = 0; i < info2.Count; i++)
                {
                    if (info2[i])
                    {
                        p2 = ps2.Select(x => x.Item1).ToList()[i];
                        index2 = ps2.Select(x => x.Item3).ToList()[i];
                        break;
                    }
                }
            }
            else
            {
                p2 = ps2.Select(x => x.Item1).ToList()[0];
                index2 = ps2.Select(x => x.Item3).ToList()[0];
            }
            // SpiltPolyline is given the two segment indexes. Its outputs are read below: curves
            // receives the head, polyLine1[0] is the segment holding the first break, polyLine2[0]
            // the segment holding the second, and tailPolyLine and drawPolyLine2 are extended into
            // the tail and middle.
            var curves = Polyline2d.SpiltPolyline(lcPolyLine.Curve2ds.ToList(), index, index2,out List<Curve2d> tailPolyLine, out List<Curve2d> polyLine1,out List<Curve2d> polyLine2 , out List<Curve2d> drawPolyLine2);

            Arc2d arc1 = new Arc2d();
            Arc2d arc2 = new Arc2d();

            double curve11Angle = 0;
            double curve22Angle = 0;
            // When both breaks fall on one segment, their order along it is measured: straight
            // distance from a line's Start, or arc length from an arc's Startp. The variables
            // named Angle hold these distances.
            if (index == index2)
            {

                if (polyLine1[0] is Line2d)
                {
                    curve11Angle = Vector2.Distance((polyLine1[0] as Line2d).Start, p1);
                    curve22Angle = Vector2.Distance((polyLine1[0] as Line2d).Start, p2);
                }
                else
                {
                    if ((polyLine1[0] as Arc2d).IsClockwise)
                    {
                        arc1 = Arc2d.CreatePCE((polyLine1[0] as Arc2d).Startp, (polyLine1[0] as Arc2d).Center,p1, false);
                        arc1.IsClockwise = true;
                        arc1.Midp = arc1.GetMidPoint(arc1.IsClockwise);
                        arc2 = Arc2d.CreatePCE((polyLine1[0] as Arc2d).Startp, (polyLine1[0] as Arc2d).Center, p2, false);
                        arc2.IsClockwise = true;
                        arc2.Midp = arc1.GetMidPoint(arc1.IsClockwise);
                    }
                    else
                    {
                        arc1 = Arc2d.CreatePCE((polyLine1[0] as Arc2d).Startp, (polyLine1[0] as Arc2d).Center, p1, false);
                        arc2 = Arc2d.CreatePCE((polyLine1[0] as Arc2d).Startp, (polyLine1[0] as Arc2d).Center, p2, false);
                    }
                    curve11Angle=arc1.Length;
                    curve22Angle = arc2.Length;
                }
            }

            // Swaps the points so p1 is the earlier break. For segment (0,0)-(10,0) with p1 (7,0)
            // and p2 (2,0), the distances are 7 and 2, so p1 becomes (2,0) and p2 becomes (7,0).
            if (index > index2 || (index == index2 && curve11Angle > curve22Angle))
            {
                var v = p2;
                p2 = p1;
                p1 = v;
            }

            // The head gains the part of the first break segment from its Start to p1. The middle
            // starts with p1 to p2 when both breaks share the segment, or p1 to the segment End
            // when they do not.
            if (polyLine1[0] is Line2d)
            {
                Line2d nLine = new Line2d((polyLine1[0] as Line2d).Start, p1);
                curves.Add(nLine);
                Line2d nLine2 = new Line2d();
                if (index == index2)
                {
                    nLine2 = new Line2d(p1, p2);
                }
                else
                {
                    nLine2 = new Line2d(p1, (polyLine1[0] as Line2d).End);
                }
                drawPolyLine2.Insert(0, nLine2);              
            }
            else
            {
                // Clockwise arcs are rebuilt with CreatePCE, then flagged clockwise and given a
                // fresh midpoint so the split pieces keep the original direction.
                if ((polyLine1[0] as Arc2d).IsClockwise)
                {
                    arc1 = new Arc2d();
                    arc1 = Arc2d.CreatePCE((polyLine1[0] as Arc2d).Startp, (polyLine1[0] as Arc2d).Center, p1, false);
                    arc1.IsClockwise = true;
                    arc1.Midp = arc1.GetMidPoint(arc1.IsClockwise);
                    arc2 = new Arc2d();
                    if (index == index2)
                    {
                        arc2 = Arc2d.CreatePCE(p1, (polyLine1[0] as Arc2d).Center, p2, false);
                    }
                    else
                    {
                        arc2 = Arc2d.CreatePCE(p1, (polyLine1[0] as Arc2d).Center, (polyLine1[0] as Arc2d).Endp, false);
                    }
                    arc2.IsClockwise = true;
                    arc2.Midp = arc2.GetMidPoint(arc2.IsClockwise);
                }
                else
                {
                    arc1 = Arc2d.CreatePCE((polyLine1[0] as Arc2d).Startp, (polyLine1[0] as Arc2d).Center,  p1, false);
                    if (index == index2)
                    {
                        arc2 = Arc2d.CreatePCE(p1, (polyLine1[0] as Arc2d).Center, p2,false);
                    }
                    else
                    {
                        arc2 = Arc2d.CreatePCE(p1, (polyLine1[0] as Arc2d).Center, (polyLine1[0] as Arc2d).Endp, false);
                    }
                }
                curves.Add(arc1);
                drawPolyLine2.Insert(0, arc2);
            }

            // The tail starts with the part of the second break segment from p2 to its end. When
            // the breaks are on different segments, the part before p2 closes the middle.
            if (polyLine2[0] is Line2d)
            {
                Line2d nLine = new Line2d(p2, (polyLine2[0] as Line2d).End);
                tailPolyLine.Insert(0, nLine);
                if (index != index2)
                {
                    Line2d nLine2 = new Line2d((polyLine2[0] as Line2d).Start, p2);
                    drawPolyLine2.Add(nLine2);
                }
            }
            else
            {
                if ((polyLine2[0] as Arc2d).IsClockwise)
                {
                    arc1 = Arc2d.CreatePCE(p2, (polyLine2[0] as Arc2d).Center, (polyLine2[0] as Arc2d).Endp, false);
                    arc1.IsClockwise = true;
                    arc1.Midp = arc1.GetMidPoint(arc1.IsClockwise);
                    if (index != index2)
                    {
                        
                        arc2 = Arc2d.CreatePCE((polyLine2[0] as Arc2d).Startp, (polyLine2[0] as Arc2d).Center, p2,false);
                        arc2.IsClockwise = true;
                        arc2.Midp = arc2.GetMidPoint(arc2.IsClockwise);
                    }
                }
                else
                {
                    arc1 = Arc2d.CreatePCE(p2, (polyLine2[0] as Arc2d).Center, (polyLine2[0] as Arc2d).Endp, false);
                    if (index != index2)
                    {
                        arc2 = Arc2d.CreatePCE((polyLine2[0] as Arc2d).Startp, (polyLine2[0] as Arc2d).Center, p2, false);
                    }
                }
                tailPolyLine.Insert(0, arc1);
                if (index != index2)
                {
                    drawPolyLine2.Add(arc2);
                }
            }
            // Copies the assembled tail and middle into the out lists, then returns the head.
            foreach (var curve in tailPolyLine)
            {
                polyLine.Add(curve);
            }
            foreach (var curve in drawPolyLine2)
            {
                drawPolyLine.Add(curve);
            }
            return curves;

        }
        #endregion
    }
}
