/*
 * Window contract: InitDoc loads a document and definition, and OK hands back a
 * ParameterDefinition.
 */
using AlbeDor.Core;
using System;

namespace AlbeDor.Runtime
{
    public interface IAddClanParam:IWindow
    {
        event Action<ParameterDefinition> OK;
        event Action OnIni;
        void InitDoc(DocumentRuntime docRt,ParameterDefinition definition,bool isFamilyParam=false);
    }
}
