using System;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 选择构件类型窗体 
    /// </summary>
    public interface IInsertElecEquptWin:IWindow
    {
        //change type 改变时触发
        event Action<InsertElecEquptType> InsertTypeChanged;
        /// <summary>
        /// 关闭窗体
        /// </summary>
        void CloseWin();
    }
}
