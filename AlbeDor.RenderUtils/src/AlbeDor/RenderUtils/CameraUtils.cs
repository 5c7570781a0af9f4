using System;
using ThreeJs4Net;
using AlbeDor.MathLib;

namespace AlbeDor.RenderUtils
{
    /// <summary>
    /// 相机工具类 - 处理正交和透视相机的各种计算
    /// 
    /// 正交相机：
    /// - 无透视变形，缩放不影响观察角度
    /// - 缩放通过修改 zoom 属性实现
    /// - 适合CAD图纸显示
    /// 
    /// 透视相机：
    /// - 有透视效果，远处物体变小
    /// - 缩放通过移动相机或修改 FOV 实现
    /// - 适合3D模型浏览
    /// </summary>
    public static class CameraUtils
    {
        /// <summary>
        /// 获取相机的缩放因子
        /// - 正交相机：直接返回 zoom 值
        /// - 透视相机：通过 FOV 和距离计算等效缩放
        /// </summary>
        /// <param name="camera">相机对象</param>
        /// <returns>缩放因子（值越大，显示越大）</returns>
        public static double GetZoomFactor(Camera camera)
        {
            if (camera is OrthographicCamera orthoCam)
            {
                return orthoCam.zoom;
            }
            else if (camera is PerspectiveCamera perspCam)
            {
                // 透视相机的缩放计算
                // 使用 FOV 计算等效缩放因子
                double fovRad = perspCam.fov * Math.PI / 180.0;
                // This is the cotangent of half the FOV; e.g. fov 60 gives about 1.732 and fov 90
                // gives 1. Distance plays no part here.
                return 1.0 / Math.Tan(fovRad / 2.0);
            }
            return 1.0;
        }

        /// <summary>
        /// 根据相机到目标的距离计算等效缩放
        /// </summary>
        /// <param name="camera">相机</param>
        /// <param name="distance">相机到目标的距离</param>
        /// <param name="canvasHeight">画布高度（像素）</param>
        /// <returns>等效缩放因子</returns>
        public static double GetZoomFactorWithDistance(Camera camera, double distance, double canvasHeight)
        {
            if (camera is OrthographicCamera orthoCam)
            {
                return orthoCam.zoom;
            }
            else if (camera is PerspectiveCamera perspCam)
            {
                // 透视相机：计算距离下的有效可见高度
                double visibleHeight = Math.Tan(perspCam.fov * Math.PI / 360.0) * distance;

                // 计算缩放因子：使目标在画面中有合适的大小
                // 这里使用画布高度与可见高度的比例
                return canvasHeight / (2.0 * visibleHeight);
            }
            return 1.0;
        }

        /// <summary>
        /// 获取指定距离下的世界单位/像素比例
        /// </summary>
        /// <param name="camera">相机</param>
        /// <param name="distance">距离目标点的距离</param>
        /// <param name="canvasHeight">画布高度</param>
        /// <returns>每像素对应的世界单位</returns>
        public static double GetWorldSizePerPixel(Camera camera, double distance, double canvasHeight)
        {
            if (camera is OrthographicCamera orthoCam)
            {
                // The ortho frustum height divided by zoom; e.g. top 10, bottom -10 and zoom 2
                // give 10 world units spread over the canvas.
                double visibleHeight = (orthoCam.top - orthoCam.bottom) / orthoCam.zoom;
                return visibleHeight / canvasHeight;
            }
            else if (camera is PerspectiveCamera perspCam)
            {
                double visibleHeight = Math.Tan(perspCam.fov * Math.PI / 360.0) * distance;
                return (2.0 * visibleHeight) / canvasHeight;
            }
            return 1.0;
        }

        /// <summary>
        /// 设置相机缩放
        /// - 正交相机：设置 zoom 属性
        /// - 透视相机：通过调整 FOV 模拟缩放效果
        /// </summary>
        /// <param name="camera">相机</param>
        /// <param name="zoom">目标缩放值（大于1放大，小于1缩小）</param>
        public static void SetZoom(Camera camera, double zoom)
        {
            if (camera is OrthographicCamera orthoCam)
            {
                orthoCam.zoom = zoom;
                orthoCam.updateProjectionMatrix();
            }
            else if (camera is PerspectiveCamera perspCam)
            {
                // 透视相机：通过调整 FOV 来模拟缩放效果
                // zoom 与 FOV 成反比
                double targetFov = 60.0; // 默认 FOV

                // 根据 zoom 调整 FOV（反相关）
                // zoom=1 -> fov=60, zoom=0.5 -> fov=120, zoom=2 -> fov=30
                double newFov = targetFov / zoom;

                // 限制 FOV 范围
                newFov = Math.Max(10, Math.Min(120, newFov));

                // The result is clamped to 10..120 degrees, so zoom values above 6 or below 0.5
                // have no further effect.
                perspCam.fov = newFov;
                perspCam.updateProjectionMatrix();
            }
        }

        /// <summary>
        /// 获取相机到目标点的距离
        /// </summary>
        public static double GetDistanceToTarget(Camera camera, Vector3 target)
        {
            return camera.position.DistanceTo(target);
        }

        /// <summary>
        /// 正交相机转透视相机
        /// </summary>
        /// <param name="ortho">正交相机</param>
        /// <param name="aspect">宽高比</param>
        /// <returns>对应的透视相机</returns>
        public static PerspectiveCamera ConvertToPerspective(OrthographicCamera ortho, double aspect)
        {
            // Only position, orientation and clip planes carry over. FOV is fixed at 60 and the
            // ortho zoom is dropped, so the visible size can change.
            var persp = new PerspectiveCamera(60, aspect, ortho.near, ortho.far);
            persp.position.Copy(ortho.position);
            persp.quaternion.Copy(ortho.quaternion);
            persp.updateMatrixWorld();
            return persp;
        }

        /// <summary>
        /// 透视相机转正交相机
        /// </summary>
        /// <param name="persp">透视相机</param>
        /// <param name="aspect">宽高比</param>
        /// <param name="viewSize">视图大小</param>
        /// <returns>对应的正交相机</returns>
        public static OrthographicCamera ConvertToOrthographic(PerspectiveCamera persp, double aspect, double viewSize)
        {
            // The frustum spans 2*viewSize vertically and 2*viewSize*aspect horizontally, and zoom
            // is reset to 1.
            var ortho = new OrthographicCamera(
                -viewSize * aspect, viewSize * aspect,
                viewSize, -viewSize,
                persp.near, persp.far
            );
            ortho.position.Copy(persp.position);
            ortho.quaternion.Copy(persp.quaternion);
            ortho.zoom = 1.0;
            ortho.updateMatrixWorld();
            return ortho;
        }

        /// <summary>
        /// 检查是否为透视相机
        /// </summary>
        public static bool IsPerspectiveCamera(Camera camera)
        {
            return camera is PerspectiveCamera;
        }

        /// <summary>
        /// 检查是否为正交相机
        /// </summary>
        public static bool IsOrthographicCamera(Camera camera)
        {
            return camera is OrthographicCamera;
        }

        /// <summary>
        /// 计算缩放对应的 FOV 变化
        /// 正交 zoom > 1 时：FOV 应该减小（视角收窄）
        /// </summary>
        public static double FovToZoom(double fov)
        {
            // The same formula as the perspective case of GetZoomFactor, taking degrees; e.g. fov
            // 60 gives about 1.732.
            return 1.0 / Math.Tan(fov * Math.PI / 360.0);
        }

        /// <summary>
        /// 反向计算：从 zoom 获取 FOV
        /// </summary>
        public static double ZoomToFov(double zoom)
        {
            // A non-positive zoom has no real FOV, so the function falls back to 60. Note that it
            // computes 2*atan(1/zoom), which is not the exact inverse of FovToZoom (zoom 1.732
            // gives 60 there but 60 here corresponds to zoom of about 1.732 via 2*atan(0.577) =
            // 60, while zoom 1 gives 90).
            if (zoom <= 0) return 60;
            return 2 * Math.Atan(1.0 / zoom) * 180.0 / Math.PI;
        }

        /// <summary>
        /// 获取当前视野内的世界空间高度（透视相机）
        /// </summary>
        public static double GetPerspectiveViewHeight(PerspectiveCamera persp, double distance)
        {
            return 2.0 * Math.Tan(persp.fov * Math.PI / 360.0) * distance;
        }

        /// <summary>
        /// 获取当前视野内的世界空间宽度（透视相机）
        /// </summary>
        public static double GetPerspectiveViewWidth(PerspectiveCamera persp, double distance)
        {
            var height = GetPerspectiveViewHeight(persp, distance);
            var aspect = persp.aspect;
            return height * aspect;
        }

        /// <summary>
        /// 调整 Sprite 大小以实现"恒定屏幕大小"效果
        /// 正交相机：始终保持固定大小
        /// 透视相机：根据距离调整大小以保持相对屏幕大小
        /// </summary>
        /// <param name="sprite">Sprite对象</param>
        /// <param name="camera">相机</param>
        /// <param name="canvasHeight">画布高度</param>
        /// <param name="baseSize">基准大小（像素）</param>
        public static void AdjustSpriteScale(Sprite sprite, Camera camera, double canvasHeight, double baseSize = 250.0)
        {
            // Other camera types leave the scale unchanged.
            if (camera is OrthographicCamera orthoCam)
            {
                // 正交相机：始终保持固定大小
                double scale = baseSize / orthoCam.zoom;
                sprite.scale.Set(scale, scale, scale);
            }
            else if (camera is PerspectiveCamera)
            {
                // 透视相机：根据距离调整大小
                double distance = camera.position.DistanceTo(sprite.position);
                double zoomFactor = GetZoomFactorWithDistance(camera, distance, canvasHeight);

                // A distance of zero makes zoomFactor infinite, and the scale then becomes zero.
                double scale = baseSize / zoomFactor;

                sprite.scale.Set(scale, scale, scale);
            }
        }

        /// <summary>
        /// Object3D 版本的 Sprite 缩放调整（支持 LineSegments2 等 Object3D 类型）
        /// </summary>
        /// <param name="obj3d">Object3D对象（如 LineSegments2）</param>
        /// <param name="camera">相机</param>
        /// <param name="canvasHeight">画布高度</param>
        /// <param name="baseSize">基准大小</param>
        public static void AdjustObject3DScale(Object3D obj3d, Camera camera, double canvasHeight, double baseSize = 1.0)
        {
            if (camera is OrthographicCamera orthoCam)
            {
                // 正交相机：保持固定大小（除以 zoom 补偿缩放）
                double scale = baseSize / orthoCam.zoom;
                obj3d.scale.Set(scale, scale, scale);
            }
            else if (camera is PerspectiveCamera)
            {
                // 透视相机：根据距离调整大小
                double distance = camera.position.DistanceTo(obj3d.position);
                double zoomFactor = GetZoomFactorWithDistance(camera, distance, canvasHeight);

                double scale = baseSize / zoomFactor;

                obj3d.scale.Set(scale, scale, scale);
            }
        }

        /// <summary>
        /// 设置 Sprite Material 的 sizeAttenuation 属性
        /// 确保 Sprite 在不同相机模式下有正确的大小响应
        /// </summary>
        /// <param name="spriteMaterial">Sprite材质</param>
        /// <param name="camera">相机</param>
        public static void SetSpriteMaterialSizeAttenuation(SpriteMaterial spriteMaterial, Camera camera)
        {
            if (camera is OrthographicCamera)
            {
                // 正交相机：sizeAttenuation = false，大小不随距离变化
                spriteMaterial.sizeAttenuation = false;
            }
            else if (camera is PerspectiveCamera)
            {
                // 透视相机：sizeAttenuation = true，大小会随距离自动变化
                spriteMaterial.sizeAttenuation = true;
            }
        }
    }
}
