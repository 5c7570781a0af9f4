/*
 * Aligns a set of elements onto target positions given by two pairs of source and target points,
 * with optional scaling. ExecCreate uses the current selection or asks for one. It then collects
 * four points and a Y/N answer in the order of the step prompts, and calls Cancel and stops if any
 * input is cancelled. Each element is translated so the first source point lands on the first
 * target, rotated about that target by the angle between the two point pairs, and optionally
 * scaled about it. DrawAuxLines reads the stored points and the shared point inputer to draw guide
 * lines while input is in progress.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    internal class AlignAction : ElementAction
    {
        public LcDocument lcDocument;
        /// <summary>
        /// These points stay null until their input completes, and DrawAuxLines relies on that to
        /// choose between a fixed line and a line to the cursor.
        /// </summary>
        private Vector2 firstPoint { get; set; }
        private Vector2 firstPointT { get; set; }
        private Vector2 secondPoint { get; set; }
        private Vector2 secondPointT { get; set; }

       

        /// <summary>
        /// Shared with DrawAuxLines, which reads its current cursor position for the line that
        /// follows the cursor.
        /// </summary>
        private PointInputer pointInputer { get; set; }
        
        public AlignAction(IDocumentEditor docEditor) : base(docEditor)
        {
            lcDocument = docRt.Document;
        }
        /// <summary>
        /// Holds one method whose steps ExecCreate reads by index: 0 is selection, 1 and 2 are the
        /// first source and target, 3 and 4 are the second pair, and 5 is the scale question.
        /// </summary>
        private static readonly LcCreateMethod[] CreateMethods;
        static AlignAction()
        {
            CreateMethods = new LcCreateMethod[] {
                new LcCreateMethod(){Name="2P", Description="两点创建直线", Steps=new LcCreateStep[]{
                    new LcCreateStep(){Name="Step0",Options="ALIGN选择对象:"},
                    new LcCreateStep(){Name="Step1",Options="ALIGN指定第一个源点:"},
                    new LcCreateStep(){Name="Step2",Options="ALIGN指定第一个目标点:" },
                    new LcCreateStep(){Name="Step3",Options="ALIGN指定第二个源点:"},
                    new LcCreateStep(){Name="Step4",Options="ALIGN指定第二个目标点:" },
                    new LcCreateStep(){Name="Step5",Options="ALIGN是否基于对齐点缩放对象？[是(Y)/否(N)]: " }
                }
            }
            };

        }
        bool close=false;
        public async void ExecCreate(string[] args)
        {
            this.currExcuteName = "Align";
            StartAction();
            bool scale=false;
            pointInputer = new PointInputer(docEditor);
            ElementSetInputer elementSetInputer = new ElementSetInputer(docEditor);
            List<LcElement> InputElements = new List<LcElement>();
            LcCreateMethod curMethod = CreateMethods[0];
            //对象选择
            if (docRt.Action.SelectedElements.Count > 0)
            {
                // A non-empty current selection skips the selection prompt entirely.
                InputElements.AddRange(docRt.Action.SelectedElements);
            }
            else
            {
                LcCreateStep inputStep1 = curMethod.Steps[0];
                InputResult inputObjResult1 = await elementSetInputer.Execute(inputStep1.Options);
                if (elementSetInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                // Items already in the list are skipped, so each element is moved only once.
                foreach (LcElement item in (List<LcElement>)inputObjResult1.ValueX)
                {
                    if (!InputElements.Contains(item))
                    {
                        InputElements.Add(item);
                    }
                }
            }
            InputResult inputResult;
            // Repeats the prompt until a point is given, so a reply without a point, such as a
            // typed option, just asks again.
            do
            {
                //输入当源点
                pointInputer = new PointInputer(docEditor);
                LcCreateStep step1 = curMethod.Steps[1];
                inputResult = await pointInputer.Execute(step1.Options, false);
                if (pointInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
            } while (inputResult.ValueX == null);
            this.firstPoint = (Vector2)inputResult.ValueX;

            InputResult inputResult2;
            do
            {
                //输入目标点
                LcCreateStep step2 = curMethod.Steps[2];
                inputResult2 = await pointInputer.Execute(step2.Options, false);
                if (pointInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
            } while (inputResult2.ValueX == null);
            this.firstPointT = (Vector2)inputResult2.ValueX;

            InputResult inputResult3;
            do
            {
                //输入当源点
                LcCreateStep step3 = curMethod.Steps[3];
                inputResult3 = await pointInputer.Execute(step3.Options, false);
                if (pointInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
            } while (inputResult3.ValueX == null);
            this.secondPoint = (Vector2)inputResult3.ValueX;
            InputResult inputResult4;
            do
            {
                //输入目标点
                LcCreateStep step4 = curMethod.Steps[4];
                inputResult4 = await pointInputer.Execute(step4.Options, false);
                if (pointInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
            } while (inputResult4.ValueX == null);
            secondPointT = (Vector2)inputResult4.ValueX;
            InputResult inputResult5;
            // Unlike the point steps, this loop repeats while a point is picked, so only a reply
            // without a point ends it.
            do
            {
                LcCreateStep step5 = curMethod.Steps[5];
                inputResult5 = await pointInputer.Execute(step5.Options, false);
                if (pointInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
            } while (inputResult5.ValueX != null);
            // Only Y or N, in either case, changes the flag, and any other reply or no reply
            // leaves scaling off.
            if (inputResult5.Option != null)
            {
                if (inputResult5.Option.ToUpper() == "N")
                {
                    scale = false;
                }
                else if (inputResult5.Option.ToUpper() == "Y")
                {
                    scale = true;
                }
            }

            Line2d line = new Line2d(firstPoint, secondPoint);
            Line2d line2 = new Line2d(firstPointT, secondPointT);
            // The rotation is the target line's angle minus the source line's angle, so a source
            // along the x axis and a target along the y axis give a quarter turn. Coincident
            // source points leave the angle at 0.
            var angle = line.Length > 0 ? line2.Angle - line.Angle : 0;
            foreach (var item in InputElements)
            {
                // Translation comes first so the first source point sits on firstPointT, and
                // rotating and scaling about firstPointT then keep it there. For example, a source
                // of (1,1) and a target of (4,5) shift every element by (3,4).
                item.Translate(firstPointT.X - firstPoint.X, firstPointT.Y - firstPoint.Y);
                item.Rotate(firstPointT, angle);
                if (scale && line.Length > 0)
                {
                    // Factor is the ratio of target to source distance; points 10 apart onto
                    // points 25 apart scale by 2.5. Equal source points give no source length,
                    // so no scaling is done.
                    item.Scale(firstPointT, line2.Length/line.Length);
                }
            }
            EndAction();
        }

        /// <summary>
        /// Returns true only for a string of one or more ASCII digits, so an empty string, "-1" or
        /// "1.5" give false. A null input makes Regex.IsMatch throw.
        /// </summary>
        public static bool IsNumeric(string input)
        {
            // 正则表达式匹配正数
            Regex regex = new Regex("^[0-9]+$");
            return regex.IsMatch(input);
        }
       

        public override void DrawAuxLines(LcCanvas2d canvas)
        {


            // For each pair, a stored target gives a line from source to target in the trim paint,
            // and without a target the line runs to the cursor in yellow.
            if (firstPoint != null )
            {
                if (firstPointT != null)
                {
                    LcLine line = new LcLine();
                    canvas.DrawLine(Constants.TrimAuxPaint, firstPoint, firstPointT);
                }
                else
                {
                    // The point inputer may not exist yet, in which case the end point is null.
                    Vector2 p1 = this.pointInputer?.InputP;
                    canvas.DrawLine(Constants.AuxYellowPaint, firstPoint, p1);
                }
            }
            if (secondPoint != null)
            {
                if (secondPointT != null)
                {
                    LcLine line = new LcLine();
                    canvas.DrawLine(Constants.TrimAuxPaint, secondPoint, secondPointT);
                }
                else
                {
                    Vector2 p1 = this.pointInputer?.InputP;
                    canvas.DrawLine(Constants.AuxYellowPaint, secondPoint, p1);
                }
            }
        }
    }
}
