/*
 * Accepts every component and operation: it clears the diagnostic and returns true regardless of
 * input.
 */
using AlbeDor.Core;
using AlbeDor.Core.Align;

namespace AlbeDor.Drawing.Actions.Align2d
{
    internal sealed class HostedComponentAlignPolicy
    {
        public bool CanExecute(IComponentInstance component, AlignOperation2d operation, out AlignDiagnostic diagnostic)
        {
            diagnostic = null;
            return true;
        }
    }
}
