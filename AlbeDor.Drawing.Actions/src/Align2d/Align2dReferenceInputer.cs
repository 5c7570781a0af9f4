/*
 * Runs one element pick through the document editor and turns its outcome into an
 * AlignPickResult2d. The outcome can be cancelled, ended, invalid with a diagnostic, or a
 * reference built by the extractor from the hit element and the point it was picked through.
 */
using AlbeDor.Core;
using AlbeDor.Core.Align;
using AlbeDor.Drawing;
using AlbeDor.Runtime;
using System.Threading.Tasks;

namespace AlbeDor.Drawing.Actions.Align2d
{
    internal sealed class Align2dReferenceInputer
    {
        private readonly IDocumentEditor docEditor;
        private readonly Align2dReferenceExtractor extractor;

        public Align2dReferenceInputer(IDocumentEditor docEditor, double pickTolerance)
        {
            this.docEditor = docEditor;
            this.extractor = new Align2dReferenceExtractor(pickTolerance);
        }

        /// <summary>
        /// The forTarget flag is passed straight to the extractor, while allowEnd only decides how
        /// an empty pick is reported.
        /// </summary>
        public async Task<AlignPickResult2d> PickAsync(string prompt, bool forTarget, bool allowEnd)
        {
            var inputer = new ElementInputerOnce(docEditor);
            InputResult result = await inputer.Execute(prompt);
            // Cancellation can come from the inputer's flag or from the result itself, so both are
            // checked.
            if (inputer.isCancelled || result?.IsCancelled == true)
            {
                return AlignPickResult2d.Cancelled();
            }

            // Nothing was hit: with allowEnd and a blank option the pick ends the loop, otherwise
            // (for example allowEnd false) it reports NoReferenceFound.
            if (result?.ValueX == null)
            {
                if (allowEnd && string.IsNullOrWhiteSpace(result?.Option))
                {
                    return AlignPickResult2d.Ended();
                }

                return AlignPickResult2d.Invalid(AlignDiagnostic.Error(AlignDiagnosticCode.NoReferenceFound, "没有命中可对齐的二维对象。"));
            }

            LcElement element = result.ValueX as LcElement;
            // The result's Extent is used when it is a Vector2; otherwise the inputer's InputP
            // stands in.
            AlbeDor.MathLib.Vector2 throughPoint = result.Extent as AlbeDor.MathLib.Vector2 ?? inputer.InputP;
            AlignPickRef2d reference = extractor.Extract(element, throughPoint, forTarget, out AlignDiagnostic diagnostic);
            // A null reference means the extractor rejected the hit, and its diagnostic explains
            // why.
            if (reference == null)
            {
                return AlignPickResult2d.Invalid(diagnostic);
            }

            return AlignPickResult2d.Picked(reference);
        }
    }
}
