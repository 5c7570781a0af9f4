using AlbeDor.Core;
using AlbeDor.MathLib;
using Newtonsoft.Json.Linq;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 3D元素编辑器的接口,一个自定义的模型对象只能响应一种编辑.
    /// 指令执行器会声明执行编辑指令,然后执行编辑任务,最后结束成功或取消.
    /// </summary>
    public interface IElement3dEditor
    {
        /// <summary>
        /// 开始执行一个编辑任务,如果执行者未开始执行任务,则需要抛出异常中断.
        /// </summary>
        /// <param name="editorName"></param>
        void BeginExcuteEdit(string editorName);
        /// <summary>
        /// 完成编辑执行,启动保存/历史记录,结束正在操作的编辑,操作的源对象将会被清理
        /// </summary>
        /// <param name="editorName"></param>
        void EndExcuteEdit(string editorName);
        /// <summary>
        /// 取消当前执行的编辑,结束正在操作的编辑,并还原撤销编辑中的所有资源修改,恢复操作的源对象
        /// </summary>
        /// <param name="editorNamet"></param>
        void CancleExcuteEdit(string editorNamet);
    }
}
