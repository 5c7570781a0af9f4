using System;

namespace Alrato.CAD.Kit.Navigation.Toolbox.Interaction
{
    internal sealed partial class ToolboxPalette
    {
        /// <summary>
        /// Idempotent. Every step runs through Cleanup, so one failing release does not keep the
        /// later ones from running: document handlers first, then the view's and palette's events,
        /// the view and finally the palette host.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            StopListening();
            _disposed = true;
            Cleanup(() => _palette.Shown -= OnShown, "palette.shown");
            Cleanup(() => _palette.Hidden -= OnHidden, "palette.hidden");
            Cleanup(() => _view.InteractionStarted -= OnInteractionStarted, "view.interaction");
            Cleanup(() => _view.DrawingFocusRequested -= OnDrawingFocusRequested, "view.focus");
            Cleanup(() => _model.HelpRequested -= OnHelpRequested, "model.help");
            Cleanup(_view.Dispose, "view");
            Cleanup(_palette.Dispose, "palette");
        }
    }
}
