/*
 * Component editing control that combines the 3D, drawing, editor, viewport and GL control
 * contracts. It adds a custom bitmap cursor with a hot point and a settable default work plane.
 */
using AlbeDor.Core.Elements;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 构件编辑设置配置器
    /// </summary>
    public interface IComEditControl : IDocument3dEditorControl, IDrawingEditControl, IDocumentEidtorControl, IViewportControl,IGLControl
    {
        void SetCursor(System.Drawing.Bitmap cursor, System.Drawing.Point hotPoint);
        /// <summary>
        /// 当前的工作平面
        /// </summary>
        LcWorkPlane3d DefaultWorkPlane { get; set; }
    }
}
