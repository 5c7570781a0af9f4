/*
 * InitDoc loads a document, and OK reports definition and string-list pairs along with a separate
 * definition list.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IAddDocParam:IWindow
    {
        event Action<List<(ParameterDefinition, List<string>)>,List<ParameterDefinition>> OK;
        void InitDoc(DocumentRuntime docRt);
        event Action OnIni;
    }
}
