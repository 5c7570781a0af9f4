/*
 * 3D editor contract that adds model bounds, model access, camera state get and set, model
 * locating and camera reset.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using ThreeJs4Net;
namespace AlbeDor.Runtime
{
    public interface IDocument3dEditor : IDocumentEditor
    {
        /// <summary>
        /// 编辑器中的整体尺寸
        /// </summary>
        Box3 ModelBox { get; }
        ModelObject Model3d { get;  }
        /// <summary>
        /// GetCameraInfo and SetCameraInfo let a caller capture a camera state and apply it again
        /// later.
        /// </summary>
        CameraInfo GetCameraInfo();
        void SetCameraInfo(CameraInfo cameraInfo);
        /// <summary>
        /// 定位模型。单体定位，选中模型等
        /// </summary>
        /// <param name="locator"></param>
        void LocateModel(ModelLocator locator);
        /// <summary>
        /// 重置相机和Control
        /// </summary>
        void ResetCamera();
    }
}
