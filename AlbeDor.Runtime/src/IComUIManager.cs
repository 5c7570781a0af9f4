using AlbeDor.Core;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 构建组件界面管理器
    /// </summary>
    public interface IComUIManager : IWindow
    {
        /// <summary>
        /// Raised when the manager initialises.
        /// </summary>
        event Action OnIni;
        /// <summary>
        /// Raised while the manager is closing.
        /// </summary>
        event Action OnClosing;
        /// <summary>
        /// Passes a name string and two string lists when the library changes.
        /// </summary>
        event Action<string, List<string>, List<string>> LibChange;
        /// <summary>
        /// Passes the list of selected definitions.
        /// </summary>
        event Action<List<LcComponentDefinition>> SelSelectedDefs;
            /// <summary>
        /// 触发选中事件
        /// </summary>
        event Action<LcComponentDefinition, LcComponentSymbol> SelectedDef;
        /// <summary>
        /// 定义发生改变的事件
        /// </summary>
        event Action<LcComponentDefinition> SelDefChange;
        /// <summary>
        /// 符号变化事件
        /// </summary>
        event Action<LcComponentSymbol> SelSymbolChange;
        /// <summary>
        /// 折叠事件
        /// </summary>
        event Action<Boolean> Collapsed;
        /// <summary>
        /// Uses the same signature as LibChange: a string and two string lists.
        /// </summary>
        event Action<string, List<string>, List<string>> TreeNodeChange;
        /// <summary>
        /// 初始化算法一
        /// </summary>
        /// <param name="docRt"></param>
        /// <param name="comlibDataManager"></param>
        void Init(DocumentRuntime docRt, ComlibDataManager comlibDataManager);
        /// <summary>
        /// 算法2,按需加载
        /// </summary>
        /// <param name="defs"></param>
        void InitDefs(Dictionary<string, List<LcComponentDefinition>> defs);
        /// <summary>
        /// 加载树
        /// </summary>
        void InitTree();
        /// <summary>
        /// 加载树
        /// </summary>
        void InitTreeSafe();
        /// <summary>
        /// 符号样式DGV加载
        /// </summary>
        /// <param name="definition"></param>
        void InitDgvSymbol(LcComponentDefinition definition);
        /// <summary>
        /// 属性DGV初始化
        /// </summary>
        /// <param name="definition"></param>
        void InitProperty(LcComponentDefinition definition);
        /// <summary>
        /// 初始化详情列表
        /// </summary>
        /// <param name="definitions"></param>
        void InitLVDetail(List<Com_CategoryDetails> definitions);
    }
}
