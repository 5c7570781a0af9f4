/*
 * Switches the static orthogonal-drawing flag on the command argument "ON" or "OFF" and writes an
 * info message each time. Any other argument, or none, changes nothing.
 */
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions
{
    public class OrthoAction : ViewPortRtAction
    {
        public OrthoAction()
        {
        }

        public OrthoAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }
        public void ExecOrtho(string[] args)
        {
            if (args.Length == 0)
            {
                return;
            }
            if (args[0].Equals("ON"))
            {
                commandCtrl.WriteInfo("正交 开");
                ViewportRuntime.IsOrthogonality = true;

                // On switching on, the pointer position is snapped orthogonally against the
                // document's previous snap point and stored as the current snap result, so the
                // cursor follows ortho mode at once. The null-conditional calls give null when
                // there is no viewport or snap runtime.
                Vector2 resultOnce = vportRt?.SnapRt?.SnapOnceOrtho(vportRt.PointerMovedWorldPosition,
                    this.docRt.Document.SnapPrePoint);
                if (resultOnce != null)
                {
                    SnapResult snapResult = new SnapResult();
                    snapResult.SnapPoint = resultOnce;
                    vportRt.SnapRt.Current = snapResult;
                    return;
                }
            }
            if (args[0].Equals("OFF"))
            {
                commandCtrl.WriteInfo("正交 关");
                ViewportRuntime.IsOrthogonality = false;
            }
        }
    }
}
