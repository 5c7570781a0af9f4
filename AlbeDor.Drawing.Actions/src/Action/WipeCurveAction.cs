/*
 * Lets the user draw a polyline with the shared polyline action and, after a Y confirmation,
 * attaches it as a wipe curve to each component instance in the active set whose curves it would
 * change. A second command clears wipe curves from the selected components. While drawing,
 * auxiliary and temporary rendering is passed on to the polyline action.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

using System;
using System.Linq;

using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions.Action
{
    internal class WipeCurveAction : ViewPortRtAction, ICreateDrawer
    {
        public WipeCurveAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        /// <summary>
        /// Looked up from the document's action table on every access; the cast gives null if the
        /// registered action is not a PolyLineAction, which is why the draw methods use
        /// null-conditional calls.
        /// </summary>
        private PolyLineAction pLAction => LcDocument.ElementActions[BuiltinElementType.PloyLine] as PolyLineAction;

        public void DrawAuxLines(LcCanvas2d canvas)
        {
            pLAction?.DrawAuxLines(canvas);
        }

        public void DrawTemp(LcCanvas2d canvas)
        {
            pLAction?.DrawTemp(canvas);
        }

        public async void ExecuteWipeCurve()
        {
            currExcuteName = nameof(ExecuteWipeCurve);
            StartAction();
            // The polyline action needs this editor before drawing starts, and CurrentPoly is read
            // only after the awaited creation has finished.
            pLAction.SetDocEditor(docEditor);
            commandCenter.WriteCmdInfo("开始绘制消除线");
            await pLAction.OtherActionCreating(true);

            if (pLAction.CurrentPoly != null)
            {
                var txtInputer = new CmdTextInputer(docEditor);
                // Re-prompts only when the input has no value; cancel, Y and any other answer all
                // leave the loop, and only Y wipes.
                while (true)
                {
                    var input = await txtInputer.Execute("[是(Y)/否(N)]确认消线?");
                    if (txtInputer.isCancelled)
                    {
                        Cancel();
                        break;
                    }
                    else if (input.ValueX == null)
                    {
                        continue;
                    }
                    else if (input.ValueX.ToString().Equals("Y", StringComparison.CurrentCultureIgnoreCase))
                    {
                        var plBox = pLAction.CurrentPoly.BoundingBox;
                        // The bounding-box overlap only narrows the candidates; the actual wipe
                        // test below decides.
                        var elements = vportRt.ActiveElementSet.Elements.OfType<IComponentInstance>().Where(c => (c as LcElement).BoundingBox.IntersectsBox(plBox));
                        var cutPl = pLAction.CurrentPoly.PolyLine;
                        foreach (var element in elements)
                        {
                            var eleCurves = element.GetShapesToDraw();
                            bool addResult = false;
                            foreach (var curve in eleCurves)
                            {
                                foreach (var ai in curve.Curve2ds)
                                {
                                    var list = WipeCurve.Wipe(cutPl, ai);
                                    // A curve counts as untouched only when Wipe returns exactly
                                    // one item that equals the original; any split or removal
                                    // marks the element.
                                    if (list.Count != 1 || list[0] != ai)
                                    {
                                        addResult = true;
                                        break;
                                    }
                                }
                                if (addResult)
                                {
                                    break;
                                }
                            }
                            if (addResult)
                            {
                                // The whole cutting polyline is stored once per element, not the
                                // wiped pieces.
                                element.AddWipeCurves(new Curve2d[] { cutPl });
                            }
                        }
                    }
                    break;
                }
            }
            else
            {
                Cancel();
            }

            // The temporary polyline leaves the active set on every path, whether the wipe was
            // confirmed, declined or cancelled.
            vportRt.ActiveElementSet.RemoveElement(pLAction.CurrentPoly);
            EndAction();
        }

        public void ClearWipeCurves()
        {
            currExcuteName = nameof(ClearWipeCurves);
            StartAction();

            // Works on the current selection without prompting.
            var elements = docEditor.DocRt.Action.SelectedElements.OfType<IComponentInstance>();
            foreach (var ele in elements)
            {
                ele.ClearWipeCurves();
            }
            EndAction();
        }

    }
}
