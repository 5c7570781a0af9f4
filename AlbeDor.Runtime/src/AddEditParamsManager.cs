/*
 * Edits one parameter definition together with its list of strings in a modal window. The
 * constructor stores the pair in Item, and the window's Init event hands that pair to InitForm.
 * The OK event overwrites Item with the values the window returns, so the starting pair is
 * replaced only when OK is raised.
 */
using System.Collections.Generic;
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public class AddEditParamsManager
    {
        public readonly DocumentRuntime DocRt;
        /// <summary>
        /// Starts as the constructor's pair; either part is null when the defaults are used.
        /// </summary>
        public (ParameterDefinition Item1, List<string> Item2) Item;

        public IAddEditParams Control { get; set; }

        public AddEditParamsManager(DocumentRuntime docRt, ParameterDefinition def=null, List<string> cates = null)
        {
            DocRt = docRt;
            Item = (def, cates);
        }

        public LcDialogResult ShowControl()
        {
            // Each call shows the dialog; a call while it is open returns None.
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ShowAddEditParamsForm();
                Control.OK += Control_OK;
                Control.Init += Control_Init;

                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                // Cleared after the modal call so the next call can show the window again.
                Control = null;
                return result;
            }
            return LcDialogResult.None;
        }

        private void Control_Init()
        {
            Control.InitForm(Item);
        }

        private void Control_OK(ParameterDefinition arg1, List<string> arg2)
        {
            Item = (arg1, arg2);
        }
    }
}
