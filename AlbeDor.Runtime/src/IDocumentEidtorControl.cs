using System;

namespace AlbeDor.Runtime
{
    public interface IDocumentEidtorControl : IViewportControl, IGLControl
    {
        /// <summary>
        /// The editor that owns this control.
        /// </summary>
        IDocumentEditor Editor { get; }
        /// <summary>
        /// 由VIewCube调用
        /// </summary>
        /// <param name="isActive"></param>
        void SetActive(bool isActive);
        /// <summary>
        /// 编辑控件是否激活
        /// </summary>
        bool IsActive { get; }
        /// <summary>
        /// 在图形绘制线程中执行
        /// </summary>
        /// <param name="method"></param>
        void Invoke(Action method);
        /// <summary>
        /// 异步
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        IAsyncResult BeginInvoke(Action method);
        /// <summary>
        /// 控件Title文字
        /// </summary>
        string Title { get; set; }
        /// <summary>
        /// 附加监听处理KeyDown事件
        /// </summary>
        void AttachProcessKeyDown(Func<KeyEventRuntime,bool> keyDown);
        /// <summary>
        /// Pass the same delegate that was given to AttachProcessKeyDown.
        /// </summary>
        void DetachProcessKeyDown(Func<KeyEventRuntime, bool> keyDown);
    }
}
