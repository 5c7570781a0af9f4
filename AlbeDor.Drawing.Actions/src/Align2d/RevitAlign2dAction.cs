/*
 * Runs an interactive 2D align command: the user picks one reference, then picks targets in a
 * loop, and Align2dExecutor aligns each target to that reference. The pickers and the executor
 * share one pick radius taken from the viewport's selection box radius. The reference stays stored
 * while the command runs, so DrawAuxLines can draw it in yellow. Cancel clears all three fields
 * before the base cancel runs. Diagnostics from picking and from execution are written to the
 * command line as info messages.
 */
using System.Collections.Generic;
using AlbeDor.Core.Align;
using AlbeDor.Drawing.Actions.Align2d;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions.Align2d
{
    internal sealed class RevitAlign2dAction : ElementAction
    {
        private const string ActionName = "RvtAlign2d";

        private AlignPickRef2d reference;
        private Align2dReferenceInputer referenceInputer;
        private Align2dExecutor executor;

        public RevitAlign2dAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        /// <summary>
        /// Being async void, the method returns to its caller at the first incomplete await, and
        /// the pick loops carry on as picks complete.
        /// </summary>
        public async void ExecCreate(string[] args)
        {
            currExcuteName = ActionName;
            StartAction();

            // The radius is clamped to at least 1e-6, so a zero or negative selection radius still
            // gives a positive pick tolerance.
            double pickRadius = System.Math.Max(vportRt.SelectBoxRadiusWcs, 1e-6);
            referenceInputer = new Align2dReferenceInputer(docEditor, pickRadius);
            executor = new Align2dExecutor(pickRadius);

            // A pick with neither a reference nor a cancel shows its diagnostic and asks again;
            // cancelling here aborts the whole command through Cancel.
            while (reference == null)
            {
                AlignPickResult2d referenceResult = await referenceInputer.PickAsync("RVTALIGN 选择对齐参照: ", forTarget: false, allowEnd: false);
                if (referenceResult.IsCancelled)
                {
                    Cancel();
                    return;
                }

                if (referenceResult.Reference != null)
                {
                    reference = referenceResult.Reference;
                    break;
                }

                WriteDiagnostic(referenceResult.Diagnostic);
            }

            while (true)
            {
                AlignPickResult2d targetResult = await referenceInputer.PickAsync("RVTALIGN 选择要对齐的目标引用，或按 Enter 结束: ", forTarget: true, allowEnd: true);
                // Both cancel and Enter end the target loop and reach EndAction, unlike a cancel
                // during the reference pick.
                if (targetResult.IsCancelled || targetResult.IsEnded)
                {
                    break;
                }

                if (targetResult.Reference == null)
                {
                    WriteDiagnostic(targetResult.Diagnostic);
                    continue;
                }

                // Every target is aligned to the same stored reference; failures are only
                // reported, and the loop keeps asking for targets.
                AlignExecutionResult2d executionResult = executor.Execute(reference, targetResult.Reference);
                WriteDiagnostics(executionResult.Diagnostics);
            }

            EndAction();
        }

        public override void Cancel()
        {
            reference = null;
            referenceInputer = null;
            executor = null;
            base.Cancel();
        }

        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            if (reference?.Geometry == null)
            {
                return;
            }

            if (reference.Geometry.Kind == AlignGeometryKind2d.Line)
            {
                var line = reference.Geometry.Line;
                canvas.DrawLine(Constants.AuxYellowPaint, line.Start, line.End);
                return;
            }

            if (reference.Geometry.Kind == AlignGeometryKind2d.Point)
            {
                // Each cross arm extends twice the selection radius in each direction, and never
                // less than 1 unit.
                double length = System.Math.Max(vportRt.SelectBoxRadiusWcs * 2, 1);
                var p = reference.Geometry.Point;
                canvas.DrawLine(Constants.AuxYellowPaint, p + new MathLib.Vector2(-length, 0), p + new MathLib.Vector2(length, 0));
                canvas.DrawLine(Constants.AuxYellowPaint, p + new MathLib.Vector2(0, -length), p + new MathLib.Vector2(0, length));
            }
        }

        private void WriteDiagnostics(IReadOnlyList<AlignDiagnostic> diagnostics)
        {
            if (diagnostics == null || diagnostics.Count == 0)
            {
                return;
            }

            for (int i = 0; i < diagnostics.Count; i++)
            {
                WriteDiagnostic(diagnostics[i]);
            }
        }

        private void WriteDiagnostic(AlignDiagnostic diagnostic)
        {
            // Null diagnostics and blank messages are skipped without output.
            if (diagnostic == null || string.IsNullOrWhiteSpace(diagnostic.Message))
            {
                return;
            }

            commandCtrl.WriteInfo(diagnostic.Message);
        }
    }
}
