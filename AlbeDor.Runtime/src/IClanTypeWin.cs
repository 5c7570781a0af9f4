/*
 * InitDoc loads a document and component definition, and OK returns a name with a
 * ParameterSetDefinition.
 */
using AlbeDor.Core;
using System;

namespace AlbeDor.Runtime
{
    public interface IClanTypeWin:IWindow
    {
        event Action OnIni;
        event Action<string, ParameterSetDefinition> OK;
        void InitDoc(DocumentRuntime docRt, LcComponentDefinition definition);
    }
}
