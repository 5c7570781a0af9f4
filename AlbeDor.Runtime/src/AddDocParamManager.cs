/*
 * Shows a modal window for adding document parameters over the active window. ShowControl builds
 * the window, subscribes to its init and OK events and returns the dialog result. On init it
 * passes the document runtime to the window through InitDoc.
 */
using System.Collections.Generic;
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public class AddDocParamManager
    {
        public readonly DocumentRuntime DocRt;
        public IAddDocParam Control { get; set; }

        public AddDocParamManager(DocumentRuntime docRt)
        {
            DocRt = docRt;
        }

        public LcDialogResult ShowControl()
        {
            // The dialog is created and shown on each call; a call while it is open returns None.
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ShowAddDocParamsForm();
                Control.OnIni += Control_OnIni;
                Control.OK += Control_OK1;

                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                // Reset once the modal call returns, so a later call builds a new window instead
                // of returning None.
                Control = null;
                return result;
            }
            return LcDialogResult.None;
        }

        private void Control_OK1(List<(ParameterDefinition Item1, List<string> Item2)> arg1, List<ParameterDefinition> arg2)
        {
            
        }

        private void Control_OnIni()
        {
            // Runs when the window raises OnIni, after the handlers above are attached.
            Control.InitDoc(DocRt);
        }

        private void Control_OK(List<(ParameterDefinition Item1, List<string> Item2)> arg1)
        {
            
        }
    }
}
