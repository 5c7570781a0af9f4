/*
 * Declares optional drawer roles: auxiliary lines and temporary graphics while creating, a
 * transform matrix and cached drawing with a NeedUpdateCache flag, and temporary graphics while
 * editing.
 */
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// 实体绘制器可选接口：用于绘制与实体相关的辅助框。
    /// </summary>
    public interface ICreateDrawer
    {
        void DrawAuxLines(LcCanvas2d canvas);
        void DrawTemp(LcCanvas2d canvas);
    }
    public interface ITransformDrawer
    {
        Matrix3 DrawTrans(LcCanvas2d canvas);
        void DrawCache(LcCanvas2d canvas);
        bool NeedUpdateCache { get; set; }
    }
    public interface IEditDrawer
    {
        void DrawEditingTemp(LcCanvas2d canvas);
    }
}
