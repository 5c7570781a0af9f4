using AlbeDor.MathLib;
using System;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public interface IDocumentEditor
    { 
        /// <summary>
        /// Name of the editor.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// 所属的document
        /// </summary>
        DocumentRuntime DocRt { get; }
        /// <summary>
        /// 当前编辑器的类型
        /// </summary>
        EditorType EditorType { get; }
        /// <summary>
        /// 编辑器对应的命令执行中心
        /// </summary>
        CommandCenter CommandCenter { get; }
        /// <summary>
        /// 启动命令
        /// </summary>
        /// <param name="cmd"></param>
        void CommandExecute(LcCommand cmd);
        /// <summary>
        /// 编辑器被激活开始使用
        /// </summary>
        void OnActive();
        /// <summary>
        /// 编辑取消激活不再使用
        /// </summary>
        void OnInactive();
        /// <summary>
        /// 编辑标签提否被激活
        /// </summary>
        bool IsActive { get; }
        /// <summary>
        /// 当前编辑器的主控件
        /// </summary>
        IDocumentEidtorControl EidtorControl { get; }
        /// <summary>
        /// 闪出命令
        /// </summary>
        void CancelAll();
        /// <summary>
        /// 全选
        /// </summary>
        void SelectAll();
        /// <summary>
        /// 世界坐标和屏幕坐标的比值
        /// </summary>
        /// <returns></returns>
        double GetWcsToScrScale();
        /// <summary>
        /// 在GL列面的UI线程或图形处理线程中执行action
        /// </summary>
        /// <param name="action"></param>
        void Invoke(Action action);
        /// <summary>
        /// 刷新显示
        /// </summary>
        void RefreshControl();
        /// <summary>
        /// 在渲染线程上执行渲染方法
        /// </summary>
        ///  /// <param name="renderAction"></param>
        void InvokeRender(Action<WebGLRenderer> renderAction);
        /// <summary>
        /// Sends a command string to the editor.
        /// </summary>
        void SendCommand(string cmdString);
    }
}
