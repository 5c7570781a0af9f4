/*
 * Runs an interactive join command that gathers lines, arcs, elliptical arcs and polylines into
 * MergeEles and then replaces them in the active element set with the merged result. ExecCreate
 * either takes the document's current selection as it stands, or walks the user through the prompt
 * steps in CreateMethods with an ElementSetInputer, using labels and goto to move between the arc,
 * ellipse and line stages. Those stages record the chosen source in sourceEle and the join mode in
 * cmdName. ExecuteJoin reads MergeEles, sourceEle and cmdName and passes them to
 * JoinActionManager.MergeNearestEle, so all three must be filled in before it runs. Every path
 * that is not cancelled ends at returnEnd2, which joins and then calls EndAction; a cancelled
 * input returns without joining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Drawing;
using AlbeDor.Runtime;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using ThreeJs4Net;
using AlbeDor.Core;

namespace AlbeDor.Drawing.Actions.Action
{
    public class JoinAction : ViewPortRtAction, ITransformDrawer
    {
        /// <summary>
        /// Elements to merge, in the order the prompts collected them; ExecCreate replaces the list
        /// at the start of each run, and ExecuteJoin reads it.
        /// </summary>
        public List<LcElement> MergeEles = new List<LcElement>();

        #region 命令
        /// <summary>
        /// The single JOIN method; ExecCreate reads Steps by index (0 to 6), so reordering this
        /// array changes which prompt each stage shows.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod(){ Name = "J", Description = "JOIN",Steps =new LcCreateStep[]
                { //合并(join)对象
                    new LcCreateStep(){ Name="Step0",Options= "JOIN选择源对象或要一次合并的多个对象：",},
                    new LcCreateStep(){ Name="Step1",Options= "JOIN选择要合并的对象：",},
                    new LcCreateStep(){ Name="Step2",Options= "JOIN选择圆弧，以合并到源或进行[闭合(L)]：",},
                    new LcCreateStep(){ Name="Step3",Options= "JOIN选择椭圆弧，以合并到源或进行[闭合(L)]：",},
                    new LcCreateStep(){ Name="Step4",Options= "JOIN选择要合并到源的直线：",},
                    new LcCreateStep(){ Name="Step5",Options= "JOIN期望直线、开放的多段线、圆弧、椭圆弧或开放的样条曲线。选择受支持的对象：",},
                    new LcCreateStep(){ Name="Step6",Options= "JOIN选择要合并到源的对象：",},} },
        };
        #endregion

        #region 输入器
        ElementSetInputer elementSetInputer;
        #endregion

        #region 属性定义
        AlbeDor.Drawing.PointInputer PointInputer;
        /// <summary>
        /// Element picked as the join source; it stays null when the elements come from a
        /// preselection or a multi-pick at the first prompt.
        /// </summary>
        public LcElement sourceEle;
        //长指令中命令
        string cmdName;
        List<LcElement> selectedElements;
        LcElement temporarySE;
        List<LcElement> sourceElements;
        #endregion

        public JoinAction(IDocumentEditor docEditor)
          : base(docEditor)
        {
            // Echoes the command name to the command line as soon as the action is built.
            commandCtrl.WriteInfo("命令：JOIN");
        }

        /// <summary>
        /// Each prompt stage loops back to itself on a non-empty option and moves on to returnEnd2
        /// on an empty or single-space option. The labels below share one method body, so a goto
        /// into a stage continues with whatever MergeEles, sourceEle and cmdName already hold.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            currExcuteName = "Join";

            this.StartAction();
            LcCreateMethod curMethod = CreateMethods[0];

            elementSetInputer = new ElementSetInputer(docEditor);
            // A fresh list per run keeps elements from an earlier run of the same instance out of
            // this join.
            MergeEles = new List<LcElement>();

            // With a preselection nothing is filtered or prompted: every selected element is
            // joined as is, and control drops straight to returnEnd2.
            if (docRt.Action.SelectedElements.Count > 0)
            {
                MergeEles.AddRange(docRt.Action.SelectedElements);
            }
            else
            {
                // Repeats the first prompt until the inputer returns a result; a null result just
                // asks again.
                while (true)
                {
                    LcCreateStep step0 = curMethod.Steps[0];
                    elementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                    var r0 = await elementSetInputer.Execute(step0.Options);
                    if (elementSetInputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    else if (r0 != null)
                    {
                        selectedElements = new List<LcElement>();
                        selectedElements.AddRange((IEnumerable<LcElement>)r0.ValueX);
                        break;
                    }
                }

                // A single pick becomes the source if JoinActionManager accepts it; otherwise the
                // selection is cleared and the user is asked for a supported type at step2_1.
                if (selectedElements.Count == 1)
                {
                    if (JoinActionManager.JoinElements(selectedElements[0]))
                    {
                        // The type checks cover polyline, arc, ellipse and line; an accepted
                        // element of any other type leaves sourceEle unchanged and still adds it
                        // to MergeEles.
                        if (selectedElements[0] is LcPolyLine)
                        {
                            sourceEle = (LcPolyLine)selectedElements[0];
                        }
                        else if (selectedElements[0] is LcArc)
                        {
                            sourceEle = (LcArc)selectedElements[0];
                        }
                        else if (selectedElements[0] is LcEllipse)
                        {
                            sourceEle = (LcEllipse)selectedElements[0];
                        }
                        else if (selectedElements[0] is LcLine)
                        {
                            sourceEle = (LcLine)selectedElements[0];
                        }

                        MergeEles.Add(sourceEle);
                    }
                    else
                    {
                        docRt.Action.ClearSelects();
                        goto step2_1;
                    }

                }
                else if (selectedElements.Count > 1)
                {
                    // Pairs each accepted element with its index in the active element set;
                    // rejected elements are dropped here.
                    List<Tuple<LcElement, int>> selectIndex = new List<Tuple<LcElement, int>>();
                    foreach (LcElement item in selectedElements)
                    {
                        if (JoinActionManager.JoinElements(item))
                        {
                            selectIndex.Add(new Tuple<LcElement, int>(item, vportRt.ActiveElementSet.Elements.IndexOf(item)));
                        }
                    }

                    // Sorts the accepted elements by descending set index. For example, picks at
                    // indices 3 and 7 give MergeEles = [element 7, element 3]; an element missing
                    // from the set gets index -1 and sorts last.
                    MergeEles = selectIndex.OrderByDescending(x => x.Item2).Select(x => x.Item1).ToList();
                }

                // Second prompt: adds more elements to those already gathered, and is re-entered
                // from step2_1 after a polyline source is chosen.
                returnEnd1:
                LcCreateStep step1 = curMethod.Steps[1];
                elementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                var r1 = await elementSetInputer.Execute(step1.Options);
                if (elementSetInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                else if (r1 == null)
                {
                    // A null result still runs the join on what has been gathered so far, after
                    // Cancel.
                    Cancel();
                    goto returnEnd2;
                }
                else if (r1.ValueX != null)
                {
                    if ((r1.ValueX as List<LcElement>).Count == 0)
                    {
                        // An empty pick that comes with a non-blank option goes to the arc stage;
                        // an empty pick with a blank option uses the single source's type to pick
                        // the next stage.
                        if (r1.Option != "" && r1.Option != " ")
                            goto step2;
                        else
                        {
                            // Only a single-element MergeEles chooses a type-specific stage; with
                            // two or more elements an empty pick ends the prompting and joins.
                            if (MergeEles.Count == 1)
                            {
                                if (MergeEles[0] is LcArc)
                                {
                                    cmdName = "Arc";
                                    goto step2;
                                }
                                else if (MergeEles[0] is LcEllipse)
                                {
                                    cmdName = "Ellipse";
                                    goto step3;
                                }
                                else if (MergeEles[0] is LcLine)
                                {
                                    cmdName = "Line";
                                    goto step4;
                                }
                                else goto step2;
                            }
                            else
                                goto returnEnd2;
                        }
                    }
                    else
                    {
                        List<LcElement> temp = new List<LcElement>();
                        temp.AddRange((IEnumerable<LcElement>)r1.ValueX);
                        // New picks are checked one by one. Duplicates are skipped, and a rejected
                        // pick clears MergeEles and calls Cancel, but the loop carries on with the
                        // remaining picks.
                        for (int i = 0; i < temp.Count(); i++)
                        {
                            if (!MergeEles.Contains(temp[i]))
                            {
                                if (JoinActionManager.JoinElements(temp[i]))
                                {
                                    MergeEles.Add(temp[i]);
                                }
                                else
                                {
                                    MergeEles.Clear();
                                    Cancel();
                                }
                            }
                        }

                        // A blank option ends the prompting; any other option asks for more at
                        // this prompt.
                        if (r1.Option == "")
                            goto returnEnd2;
                        else if (r1.Option == " ")
                            goto returnEnd2;
                        else
                            goto returnEnd1;
                    }
                }
                // Arc stage, reached from the second prompt, from step2_1 and from the Step6 loop.
                step2:
                //选择是圆弧进行合并
                LcCreateStep step2 = curMethod.Steps[2];
                elementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                var r2 = await elementSetInputer.Execute(step2.Options);
                if (elementSetInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                else if (r2 == null)
                {
                    Cancel();
                    goto returnEnd2;
                }
                else if (r2.ValueX != null)
                {
                    //是否要闭合
                    if (r2.Option.ToUpper() == "L")
                    {
                        cmdName = "L";
                        goto returnEnd2;
                    }

                    if ((r2.ValueX as List<LcElement>).Count != 0)
                    {
                        // Picks here are appended without a type check or a JoinElements check;
                        // duplicates are skipped.
                        List<LcElement> temp = new List<LcElement>();
                        temp.AddRange((IEnumerable<LcElement>)r2.ValueX);
                        for (int i = 0; i < temp.Count(); i++)
                        {
                            if (!MergeEles.Contains(temp[i]))
                            {
                                MergeEles.Add(temp[i]);
                            }
                        }

                    }
                    if (r2.Option == "")
                        goto returnEnd2;
                    else if (r2.Option == " ")
                        goto returnEnd2;
                    else
                        goto step2;
                }
                // Elliptical-arc stage; it mirrors the arc stage, with the same close option and
                // the same loop-until-blank exit.
                step3:
                //选择是椭圆进行合并
                LcCreateStep step3 = curMethod.Steps[3];
                elementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                var r3 = await elementSetInputer.Execute(step3.Options);
                if (elementSetInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                else if (r3 == null)
                {
                    Cancel();
                    goto returnEnd2;
                }
                else if (r3.ValueX != null)
                {
                    //是否要闭合
                    if (r3.Option.ToUpper() == "L")
                    {
                        cmdName = "L";
                        goto returnEnd2;
                    }

                    if ((r3.ValueX as List<LcElement>).Count != 0)
                    {
                        List<LcElement> temp = new List<LcElement>();
                        temp.AddRange((IEnumerable<LcElement>)r3.ValueX);
                        for (int i = 0; i < temp.Count(); i++)
                        {
                            if (!MergeEles.Contains(temp[i]))
                            {
                                MergeEles.Add(temp[i]);
                            }
                        }

                    }
                    if (r3.Option == "")
                        goto returnEnd2;
                    else if (r3.Option == " ")
                        goto returnEnd2;
                    else
                        goto step3;
                }
                // Line stage; unlike the arc and ellipse stages it has no close option, so only a
                // blank option leaves it.
                step4:
                //选择是直线进行合并
                LcCreateStep step4 = curMethod.Steps[4];
                elementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                var r4 = await elementSetInputer.Execute(step4.Options);
                if (elementSetInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                else if (r4 == null)
                {
                    Cancel();
                    goto returnEnd2;
                }
                else if (r4.ValueX != null)
                {

                    if ((r4.ValueX as List<LcElement>).Count != 0)
                    {
                        List<LcElement> temp = new List<LcElement>();
                        temp.AddRange((IEnumerable<LcElement>)r4.ValueX);
                        for (int i = 0; i < temp.Count(); i++)
                        {
                            if (!MergeEles.Contains(temp[i]))
                            {
                                MergeEles.Add(temp[i]);
                            }
                        }

                    }
                    if (r4.Option == "")
                        goto returnEnd2;
                    else if (r4.Option == " ")
                        goto returnEnd2;
                    else
                        goto step4;
                }
                // Reached when the single first pick is rejected, or again from the Step6 loop; it
                // keeps asking until a supported element is chosen.
                step2_1:
                while (true)
                {
                    LcCreateStep step2_1 = curMethod.Steps[5];
                    elementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                    var r2_1 = await elementSetInputer.Execute(step2_1.Options);
                    if (elementSetInputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    else if (r2_1 != null)
                    {
                        List<LcElement> elements = (List<LcElement>)r2_1.ValueX;
                        LcElement ele = null;
                        // Only the first picked element, elements[0], is examined. With no
                        // pick the loop below does not run and the Step6 prompt follows.
                        // The loop exits on its first pass, because every branch jumps away.
                        if (elements.Count > 0)
                            ele = elements[0];
                        for (int i = 0; i < elements.Count; i++)
                        {

                            // The first pick's type decides the stage: an arc, ellipse or line
                            // goes to its own stage, and a polyline goes back to the second
                            // prompt. The pick becomes sourceEle in each case, but cmdName is not
                            // changed.
                            if (ele is LcArc)
                            {
                                MergeEles.Add((LcArc)ele);
                                sourceEle = (LcArc)ele;
                                goto step2;
                            }
                            else if (ele is LcEllipse)
                            {
                                MergeEles.Add((LcEllipse)ele);
                                sourceEle = (LcEllipse)ele;
                                goto step3;
                            }
                            else if (ele is LcLine)
                            {
                                MergeEles.Add((LcLine)ele);
                                sourceEle = (LcLine)ele;
                                goto step4;
                            }
                            else if (ele is LcPolyLine)
                            {
                                MergeEles.Add((LcPolyLine)ele);
                                sourceEle = (LcPolyLine)ele;
                                goto returnEnd1;
                            }
                            else
                            {
                                // An unsupported element clears the result and shows the same
                                // prompt again.
                                r2_1.ValueX = null;
                                goto step2_1;
                            }


                        }

                        // Step6 loop, reached only when the step2_1 prompt returned no elements.
                        steps:
                        while (true)
                        {
                            LcCreateStep steps = curMethod.Steps[6];
                            elementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                            var rs = await elementSetInputer.Execute(steps.Options);
                            if (elementSetInputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            else if (rs != null)
                            {   //判断输入的是否为空值
                                // An empty pick with a blank option leaves this loop; the break
                                // after the loop then leaves the step2_1 loop, and control falls
                                // through to returnEnd2.
                                if ((rs.ValueX as List<LcElement>)?.Count == 0 && (rs.Option == "" || rs.Option == " "))
                                    break;
                                List<LcElement> joinEles = (List<LcElement>)rs.ValueX;
                                // With a type-specific cmdName, only picks of that type are added,
                                // and without a duplicate check; the loop then asks again.
                                if (cmdName == "Arc")
                                {
                                    for (int i = 0; i < joinEles.Count; i++)
                                    {
                                        if (joinEles[i] is LcArc)
                                        {
                                            MergeEles.Add((LcArc)joinEles[i]);
                                        }
                                    }
                                    goto steps;
                                }
                                else if (cmdName == "Ellipse")
                                {
                                    for (int i = 0; i < joinEles.Count; i++)
                                    {
                                        if (joinEles[i] is LcEllipse)
                                        {
                                            MergeEles.Add((LcEllipse)joinEles[i]);
                                        }
                                    }
                                    goto steps;
                                }
                                else if (cmdName == "Line")
                                {
                                    for (int i = 0; i < joinEles.Count; i++)
                                    {
                                        if (joinEles[i] is LcLine)
                                        {
                                            MergeEles.Add((LcLine)joinEles[i]);
                                        }
                                    }
                                    goto steps;
                                }
                                else
                                {
                                    // With no type-specific cmdName, the first arc, ellipse or
                                    // line found is added and its stage takes over. If every pick
                                    // is unsupported, control returns to step2_1 on the last one.
                                    // For example, picks [polyline, arc] skip the polyline and go
                                    // to the arc stage.
                                    for (int i = 0; i < joinEles.Count; i++)
                                    {
                                        if (joinEles[i] is LcArc)
                                        {
                                            MergeEles.Add((LcArc)joinEles[i]);
                                            goto step2;
                                        }
                                        else if (joinEles[i] is LcEllipse)
                                        {
                                            MergeEles.Add((LcEllipse)joinEles[i]);
                                            goto step3;
                                        }
                                        else if (joinEles[i] is LcLine)
                                        {
                                            MergeEles.Add((LcLine)joinEles[i]);
                                            goto step4;
                                        }
                                        else
                                        {
                                            if (i == joinEles.Count - 1)
                                                goto step2_1;
                                            else
                                                continue;
                                        }
                                    }
                                    // Reached only when the pick list is empty but the option was
                                    // not blank, so the prompt is shown again.
                                    goto steps;
                                }
                            }
                        }
                        break;
                    }
                }
            }

        // Common exit for every path that was not cancelled: the join runs before the action ends.
        returnEnd2:
            ExecuteJoin();
            EndAction();

        }

        /// <summary>
        /// Works on the state that ExecCreate left behind and changes the active element set only
        /// through MergeNearestEle's results.
        /// </summary>
        private void ExecuteJoin()
        {
            // Without closing, a single element has nothing to join with, so fewer than two
            // elements makes this a no-op; closing may run on one element.
            if (cmdName != "L")
            {
                if (MergeEles.Count < 2)
                    return;
            }
            sourceElements = new List<LcElement>();
            // MergeNearestEle works out the merged elements and reports which existing elements
            // they replace. Those elements are removed before the new ones are inserted, so the
            // originals do not remain next to the merged results.
            List<LcElement> joinEles = JoinActionManager.MergeNearestEle(MergeEles, vportRt.ActiveElementSet.Elements, cmdName, sourceEle, docRt, out var removeEles, out var temporaryEles);

            vportRt.ActiveElementSet.RemoveElements(removeEles);
            vportRt.ActiveElementSet.InsertElements(joinEles);
        }

        /// <summary>
        /// Part of ITransformDrawer; returning null supplies no transform for the canvas.
        /// </summary>
        public Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            return null;
        }

        /// <summary>
        /// Part of ITransformDrawer; this action draws nothing into the cache.
        /// </summary>
        public void DrawCache(LcCanvas2d canvas)
        {
        }

        public bool NeedUpdateCache { get; set; }
    }
}
