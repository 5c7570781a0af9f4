/*
 * InitForm receives one definition with its string list, and OK returns a definition and string
 * list.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IAddEditParams:IWindow
    {
        event Action<ParameterDefinition,List<string>> OK;
        event Action Init;
        void InitForm((ParameterDefinition, List<string>) Item);
    }
}
