/*
 * Moves a parameter definition between this object and an externally assigned Control: InitDef
 * pushes ParamDef into it, and GetCurrentDef reads the edited definition back.
 */
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public class ParamsDataManager
    {
        public IParamsData Control;
        public ParameterDefinition ParamDef;
        public ParamsDataManager(ParameterDefinition paramDef = null)
        {
            ParamDef = paramDef;
        }

        public ParameterDefinition GetCurrentDef()
        {
            return Control.GetParamDef();
        }
        public void InitDef()
        {
            Control.SetParamDef(ParamDef);
        }
    }
}
