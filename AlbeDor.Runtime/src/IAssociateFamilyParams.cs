/*
 * InitDoc supplies a parameter set and one definition, and OK returns a definition together with a
 * list of definitions.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IAssociateFamilyParams:IWindow
    {
        event Action<ParameterDefinition, List<ParameterDefinition>> OK;
        event Action OnIni;
        void InitDoc(ParameterSetDefinition setDef, ParameterDefinition definition);
    }
}
