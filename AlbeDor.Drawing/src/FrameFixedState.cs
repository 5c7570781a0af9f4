/*
 * Groups state for drawing a frame: the camera, render queues for active and inactive content plus
 * the reference-edit mask, the world-to-screen scale (1.0 until set) and the view box.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing
{
    public sealed class FrameFixedState
    {
        public Camera FixedCamera { get; set; }
        public StreamRenderQueue ActiveRenderQueue { get; set; }
        public StreamRenderQueue DeactiveRenderQueue { get; set; }
        /// <summary>
        /// 引用编辑状态下用于屏蔽未选引用内容的遮罩队列。
        /// </summary>
        public StreamRenderQueue RefEditMask { get; set; }
        public double WCSToScreenScale { get; set; } = 1.0;
        public Box2 ViewBox { get; set; }
    }
}
