/*
 * Runs a modal dialog for adding a clan parameter. ShowControl creates the window, wires its init
 * and OK events and shows it over the active window. On init the window gets the document runtime,
 * the current definition and the family flag, and on OK the window's definition replaces
 * Definition.
 */
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public class AddClanParamManager
    {
        public readonly DocumentRuntime DocRt;

        public ParameterDefinition Definition;

        bool isFamilyParam = false;
        public IAddClanParam Control { get; set; }

        public AddClanParamManager(DocumentRuntime docRt = null, ParameterDefinition definition = null, bool isFamilyParam = false)
        {
            DocRt = docRt;
            Definition = definition;
            this.isFamilyParam = isFamilyParam;
        }

        public LcDialogResult ShowControl()
        {
            // The dialog is shown on each call; a call made while it is still open returns None
            // without showing it.
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ShowAddClanParamWin();
                Control.OnIni += Control_OnIni;
                Control.OK += Control_OK;

                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                // Control is cleared after the modal call returns, so the next ShowControl builds
                // a fresh window.
                Control = null;
                return result;
            }
            return LcDialogResult.None;
        }

        private void Control_OnIni()
        {
            // Passes the definition given to the constructor, or the one an earlier OK stored, so
            // the window opens with it.
            Control.InitDoc(DocRt, Definition, isFamilyParam);
        }

        private void Control_OK(ParameterDefinition arg1)
        {
            Definition = arg1;
        }
    }
}
