/*
 * InitDoc loads a document, and OK carries a ParameterSetDefinition.
 */
using AlbeDor.Core;
using System;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 全局参数
    /// </summary>
    public interface IGlobalParamsWin:IWindow
    {
        event Action OnIni;
        event Action<ParameterSetDefinition> OK;
        void InitDoc(DocumentRuntime docRt);
    }
}
