/*
 * Associates a parameter definition with another one in a modal window. On init the window
 * receives the parameter set and the definition given to the constructor. On OK the chosen
 * definition is stored in RelatedDefinition, and any definitions the window created are added to
 * that same set.
 */
using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public class AssociateFamilyParamsManager
    {
        public ParameterDefinition Definition;
        public IAssociateFamilyParams Control { get; set; }
        public LcComponentDefinition ThisDefinition;
        public ParameterDefinition RelatedDefinition { get; set; }
        public ParameterSetDefinition ParameterSetDefinitions;
        public AssociateFamilyParamsManager(ParameterSetDefinition setDef, ParameterDefinition def)
        {
            ParameterSetDefinitions = setDef;
            Definition = def;
        }


        public LcDialogResult ShowControl()
        {
            // Shown on each call; a call while it is open returns None.
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ShowAssociateGlobalParamsWin();
                Control.OnIni += Control_OnIni;
                Control.OK += Control_OK;

                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                Control = null;
                return result;
            }
            return LcDialogResult.None;
        }

        private void Control_OnIni()
        {
            Control.InitDoc(ParameterSetDefinitions, Definition);
        }

        private void Control_OK(ParameterDefinition arg1,List<ParameterDefinition> addNewDefs)
        {
            RelatedDefinition = arg1;
            // Adds to the set object given to the constructor, so the change reaches whoever else
            // holds that set.
            addNewDefs.ForEach(x => { ParameterSetDefinitions.Add(x); });
        }
    }
}
