/*
 * Runs an interactive rectangle command. It reads a first corner, then either an opposite corner
 * or one of the A, D or R keywords, and builds the rectangle's segments in UCS coordinates. It
 * then converts the segments back to WCS and passes them to CreateRectang. Orthogonal mode is
 * switched off for the whole interaction, and this method restores the saved value only at the end
 * of the normal completion path. The labels act as retry loops: invalid text repeats the same
 * prompt, and the D and R branches jump back to the second-corner prompt with updated state.
 * Prompts come from CreateMethods[1] by fixed step index, so that step list's order must match.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Threading.Tasks;

namespace AlbeDor.Drawing.Actions.Action
{
    public partial class PolyLineAction : Curve2dAction
    {
        /// <summary>
        /// Awaits each prompt in turn. Every path ends in Cancel(), a plain return, or the segment
        /// conversion and CreateRectang call at the bottom.
        /// </summary>
        async Task LcCreateLine()
        {
            // Keeps the original orthogonal setting so the last line can put it back after the
            // rectangle is created.
            bool bo = ViewportRuntime.IsOrthogonality;
            if (ViewportRuntime.IsOrthogonality)
                ViewportRuntime.IsOrthogonality = false;
            Rectang = 1;
            // Fresh inputers are made for each run. PointInputer is set to null again once the
            // rectangle is created.
            PointInputer = new PointInputer(docEditor);
            CmdTextInputer = new CmdTextInputer(docEditor);

            // All prompts below read their options from this one method, using steps 0 and 7 to
            // 14.
            var method = CreateMethods[1];
            polyLineType = LcPolyLine.PlineSegmentType.Line;
            LcCreateStep step = method.Steps[0];
            _methodName = method.Name;
            //显示指令窗提示
            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
            var firstPointResult = await PointInputer.Execute(step.Options, false);

            // A null result is handled the same way as an explicit cancel.
            if (PointInputer.isCancelled || firstPointResult == null)
            {
                Cancel();
                return;
            }
            // ValueX carries a picked point. When it is null, Option carries the typed keyword
            // instead.
            if (firstPointResult.ValueX != null)
                firstPoint = (Vector2)firstPointResult.ValueX;
            else
            {
                if (PointInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                else
                {
                    // "C" ends the command without calling Cancel and without restoring orthogonal
                    // mode.
                    if (firstPointResult.Option.ToUpper() == "C")
                    {
                        return;
                    }

                    // E, F, T and W fall through to the second-corner prompt without assigning
                    // firstPoint from this result, so the existing firstPoint field is used. Any
                    // other keyword ends the method.
                    if (!(firstPointResult.Option.ToUpper() == "E" ||
                        firstPointResult.Option.ToUpper() == "F" ||
                        firstPointResult.Option.ToUpper() == "T" ||
                        firstPointResult.Option.ToUpper() == "W"))
                    {
                        return;
                    }
                }
            }
        // Re-entered from the D branch (non-rotated case), from both R outcomes and from
        // unrecognised keywords. The first corner is never asked for again.
        TheFirst:
            LcCreateStep nextStep = method.Steps[7];

            //显示指令窗提示
            PointInputer.InputSystem.DynamicInput.SetInputLengthLength();

            var secondPointResult = await PointInputer.Execute(nextStep.Options, false);
            if (PointInputer.isCancelled || secondPointResult == null)
            {
                Cancel();
                return;
            }
            // Recomputed on every pass through TheFirst, so the rectangle builders always receive
            // the first corner in UCS.
            fpUcs = vportRt.ConvertWcsToUcs(firstPoint);
            
            // A picked point in ValueX takes precedence over Extent.
            if (secondPointResult.ValueX != null || secondPointResult.Extent != null)
            {
                if (secondPointResult.ValueX != null)
                    secondPoint = (Vector2)secondPointResult.ValueX;
                else if (secondPointResult.ValueX == null || secondPointResult.Extent != null)
                {
                    secondPoint = (Vector2)secondPointResult.Extent;
                }

                Vector2 sp = vportRt.ConvertWcsToUcs(secondPoint);
                // R is 1 after the R branch has run, and Matrix3 and FMatrix3 then hold the
                // rotation it built.
                if (this.R == 1)
                {
                    Segments = Rect2d.RTPRectang(this.fpUcs, sp, this.Matrix3, this.FMatrix3).ToLcList<Curve2d>();                    
                }
                else
                {
                    // Set by the D branch: the stored Width and Length fix the size, and this
                    // second point goes through GetRecWidHei. Item2 is passed before Item1 to
                    // LWRectang.
                    if (isRecBySize)
                    {
                        var item = GetRecWidHei(this.fpUcs, sp, this.Width, this.Length);
                        Segments = Rect2d.LWRectang(this.fpUcs, item.Item2, item.Item1).ToLcList();  
                        // Reset so a later pass uses plain two-corner mode.
                        isRecBySize = false;
                    }
                    else
                    {
                        Segments = Rect2d.TPRectang(this.fpUcs, sp).ToLcList().ToLcList();
                    }     
                }               
            }
            else
            {
                // Reached when neither a point nor an Extent was given, so the reply is treated as
                // a keyword.
                if (PointInputer.isCancelled)
                {
                    Cancel();
                    return; 
                }
                // Area mode asks for the area, then L or W, then that side's value. The rectangle
                // is built from the area and that one side.
                if (secondPointResult.Option.ToUpper() == "A")
                {
                RectangArea:
                    LcCreateStep lcCreateStep = method.Steps[8];
                    CmdTextInputer.InputText secondPointResult1 = await CmdTextInputer.Execute(lcCreateStep.Options);

                    if (CmdTextInputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }

                    // Text that is null or does not parse as a double, such as "abc", repeats the
                    // area prompt.
                    if (secondPointResult1.ValueX != null && double.TryParse(secondPointResult1.ValueX, out double setarea))
                    {
                        this.Area = setarea;
                    // Jumping back here keeps the area already stored in Area.
                    RectangLength:
                        LcCreateStep lcCreateStep2 = method.Steps[9];
                        CmdTextInputer.InputText secondPointResult2 = await CmdTextInputer.Execute(lcCreateStep2.Options);

                        if (CmdTextInputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }

                        // A null reply matches neither L nor W and repeats the prompt.
                        if (secondPointResult2.ValueX?.ToUpper() == "L")
                        {
                        RectangLengthValue:
                            LcCreateStep lcCreateStep3 = method.Steps[10];
                            CmdTextInputer.InputText secondPointResult3 = await CmdTextInputer.Execute(lcCreateStep3.Options);

                            if (CmdTextInputer.isCancelled || secondPointResult3 == null)
                            {
                                Cancel();
                                return;
                            }
                            // Typing 5 stores Length = 5 and passes Area and 5 to the builder.
                            if (secondPointResult3.ValueX != null && double.TryParse(secondPointResult3.ValueX, out double setlength))
                            {
                                this.Length = setlength;
                                // The rotated builder receives Matrix3 only, not FMatrix3.
                                if (this.R == 1)
                                {
                                    Segments = Rect2d.RALRectang(this.fpUcs, this.Area, this.Length, this.Matrix3).ToLcList<Curve2d>();
                                }
                                else
                                {
                                    Segments = Rect2d.ALRectang(this.fpUcs, this.Area, this.Length).ToLcList<Curve2d>();
                                }
                            }
                            else
                            {
                                // Repeats only the length-value prompt; the area and the L choice
                                // are kept.
                                PointInputer.WriteInfo("无效命令！");
                                goto RectangLengthValue;
                            }
                        }
                        else if (secondPointResult2.ValueX?.ToUpper() == "W")
                        {
                        RectangWidth:
                            LcCreateStep lcCreateStep4 = method.Steps[11];
                            CmdTextInputer.InputText secondPointResult4 = await CmdTextInputer.Execute(lcCreateStep4.Options);

                            if (CmdTextInputer.isCancelled || secondPointResult4 == null)
                            {
                                Cancel();
                                return;
                            }
                            // As with length, a number here is stored in Width before the builder
                            // runs.
                            if (secondPointResult4.ValueX != null && double.TryParse(secondPointResult4.ValueX, out double setwidth))
                            {
                                this.Width = setwidth;
                                if (this.R == 1)
                                {
                                    Segments = Rect2d.RAWRectang(this.fpUcs, this.Area, this.Width, this.Matrix3).ToLcList<Curve2d>();
                                }
                                else
                                {
                                    Segments = Rect2d.AWRectang(this.fpUcs, this.Area, this.Width).ToLcList().ToLcList<Curve2d>();
                                }
                            }
                            else
                            {
                                PointInputer.WriteInfo("无效命令！");
                                goto RectangWidth;
                            }
                        }
                        else
                        {
                            // Any reply other than L or W repeats the L/W choice.
                            PointInputer.WriteInfo("无效命令！");
                            goto RectangLength;
                        }
                    }
                    else
                    {
                        PointInputer.WriteInfo("无效命令！");
                        goto RectangArea;

                    }
                }
                else if (secondPointResult.Option.ToUpper() == "D")
                {
                // Dimension mode reads the length first, then the width.
                RectangDimensionLength:
                    LcCreateStep lcCreateStep5 = method.Steps[12];
                    CmdTextInputer.InputText secondPointResult5 = await CmdTextInputer.Execute(lcCreateStep5.Options);

                    if (CmdTextInputer.isCancelled || secondPointResult5 == null)
                    {
                        Cancel();
                        return;
                    }
                    if (secondPointResult5.ValueX != null && double.TryParse(secondPointResult5.ValueX, out double setlength))
                    {
                        this.Length = setlength;
                    RectangDimensionWidth:
                        LcCreateStep lcCreateStep6 = method.Steps[13];
                        CmdTextInputer.InputText secondPointResult6 = await CmdTextInputer.Execute(lcCreateStep6.Options);

                        if (CmdTextInputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        if (secondPointResult5.ValueX != null && double.TryParse(secondPointResult6.ValueX, out double setwidth))
                        {
                            this.Width = setwidth;
                            // With rotation set, the rectangle is built immediately from the two
                            // sizes. Otherwise isRecBySize is set and control returns to the
                            // second-corner prompt, which then fixes placement.
                            if (this.R == 1)
                            {
                                Segments = Rect2d.RLWRectang(this.fpUcs, this.Length, this.Width, this.Matrix3).ToLcList<Curve2d>();
                            }
                            else
                            {
                                isRecBySize = true;
                                goto TheFirst;
                            }
                     
                        }
                        else
                        {
                            PointInputer.WriteInfo("无效命令！");
                            goto RectangDimensionWidth;
                        }
                    }
                    else
                    {
                        PointInputer.WriteInfo("无效命令！");
                        goto RectangDimensionLength;
                    }
                }
                else if (secondPointResult.Option.ToUpper() == "R")
                {
                    // Marks rotated mode for the builder choices made at TheFirst and in the A
                    // branch.
                    R = 1;
                    // Holds the current cursor position in UCS while the rotation prompt is
                    // active.
                    RecRotateP = vportRt.ConvertWcsToUcs(PointInputer?.InputP);
                    LcCreateStep lcCreateStep7 = method.Steps[14];
                    var secondPointResult7 = await PointInputer.Execute(lcCreateStep7.Options, false);

                    if (PointInputer.isCancelled || secondPointResult7 == null)
                    {
                        Cancel();
                        return;
                    }

                    // A picked point defines the rotation from firstPoint to that point; the
                    // matching pair of matrices is built from the two points.
                    if (secondPointResult7.ValueX != null)
                    {
                        Vector2 sp = (Vector2)secondPointResult7.ValueX;

                        Matrix3 mt = Rect2d.PRRectang(firstPoint, sp);
                        Matrix3 fmt = Rect2d.FPRRectang(firstPoint, sp);

                        Matrix3 = mt;
                        FMatrix3 = fmt;
                        r = 1;
                        // Cleared once the rotation is fixed by a picked point.
                        RecRotateP = null;
                        goto TheFirst;
                    }
                    else
                    {
                        // A typed number d is passed with firstPoint to build the matrices. Text
                        // that does not parse jumps back to the second-corner prompt with R
                        // already set but the matrices unchanged.
                        if (secondPointResult7.ValueX == null && double.TryParse(secondPointResult7.Option, out double d))
                        {
                            Matrix3 mt = Rect2d.NRRectang(d, firstPoint);
                            Matrix3 fmt = Rect2d.FNRRectang(d, firstPoint);

                            Matrix3 = mt;
                            FMatrix3 = fmt;
                            r = 1;
                            goto TheFirst;
                        }
                        goto TheFirst;
                    }
                }
                else
                {
                    if(secondPointResult.Option.ToUpper() != "A" || secondPointResult.Option.ToUpper() != "D" ||
                        secondPointResult.Option.ToUpper() != "R")
                    {
                        PointInputer.WriteInfo("无效命令！");
                        goto TheFirst;
                    }
                }

            }
            // Segments were built in UCS; each one is cast to Line2d and its endpoints are
            // converted back to WCS in place before creation.
            foreach (Line2d line2d in this.Segments)
            {
                line2d.Start = vportRt.ConvertUcsToWcs(line2d.Start);
                line2d.End = vportRt.ConvertUcsToWcs(line2d.End);
            }

            // Only reached by falling out of the branches above; every goto path returns through
            // TheFirst first.
            this.CreateRectang(this.Segments);
            ElementAction.RectLengthLine2D = null;
            // Nulled after use, matching the fresh inputer created at the start of each run.
            PointInputer = null;
            // Puts back the orthogonal setting saved before the prompts.
            ViewportRuntime.IsOrthogonality = bo;
        }
    }
}
