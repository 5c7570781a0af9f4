/*
 * Shows a modal window for a component definition's clan type. When the window raises its init
 * event, the document runtime and the definition are passed to it through InitDoc, and the dialog
 * result is returned to the caller.
 */
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public class ClanTypeWinManager
    {
        public readonly DocumentRuntime DocRt;
        public CateParams CateParams;

        public LcComponentDefinition Definition;

        public IClanTypeWin Control { get; set; }

        public ClanTypeWinManager(DocumentRuntime docRt, LcComponentDefinition definition)
        {
            DocRt = docRt;
            Definition = definition;
        }

        public LcDialogResult ShowControl()
        {
            // The dialog is created and shown on each call; a call while it is open returns None.
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ShowClanTypeWin();
                Control.OnIni += Control_OnIni;
                Control.OK += Control_OK;

                // The window is owned by the application's active window. Control is cleared
                // afterwards so a later call can show it again.
                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                Control = null;
                return result;
            }
            return LcDialogResult.None;
        }

        private void Control_OK(string arg1, ParameterSetDefinition arg2)
        {

        }

        private void Control_OnIni()
        {
            Control.InitDoc(DocRt, Definition);
        }
    }
}
