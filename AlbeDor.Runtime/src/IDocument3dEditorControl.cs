/*
 * 3D editor control made of the drawing, editor, viewport and GL contracts, plus a model cube
 * control.
 */
using ThreeJs4Net;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public interface IDocument3dEditorControl : IDrawingEditControl, IDocumentEidtorControl, IViewportControl, IGLControl
    {
        IModelCubeControl ModelCubeControl { get; }
    }
}
