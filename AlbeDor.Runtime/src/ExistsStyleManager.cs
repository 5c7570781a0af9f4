/*
 * Runs a modal picker for an existing style and keeps the last confirmed choice. ShowControl
 * builds the window, hooks its init, confirm and cancel events, and blocks in ShowDialog, while
 * the init handler loads the document into the window. Confirm stores the chosen style id and the
 * two provider strings, then closes with OK. Cancel closes with Cancel and disposes the window.
 */
using AlbeDor.Core;
namespace AlbeDor.Runtime
{
    public class ExistsStyleManager
    {
        public readonly DocumentRuntime DocRt;
        public string LastShape2dProvder { get; set; }
        public string LastSec2dProvder { get; set; }
        public long LastCustomStyle { get; set; }
        public IExistsStyleWindow Control { get; set; }
        public ExistsStyleManager(DocumentRuntime docRt)
        {
            DocRt = docRt;
        }

        public LcDialogResult ShowControl()
        {
            // The dialog is shown on each call; a call made while it is still open returns None
            // without showing it.
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ExistsStyleWindow();
                Control.OnIni += Control_OnIni;
                Control.Confirm += Control_Confirm;
                Control.Cancel += Control_Cancel;
                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                // Handlers are removed and Control cleared after the dialog returns, so the next
                // call builds a fresh window.
                Control.OnIni -= Control_OnIni;
                Control.Confirm -= Control_Confirm;
                Control.Cancel -= Control_Cancel;
                Control = null;
                return result;
            }
            return LcDialogResult.None;
        }

        private void Control_Confirm(long arg1, string arg2, string arg3)
        {
            LastCustomStyle = arg1;
            LastShape2dProvder = arg2;
            LastSec2dProvder = arg3;
            AppRuntime.UISystem.SetDialogResult(Control, LcDialogResult.OK);
        }

        private void Control_Cancel()
        {
            AppRuntime.UISystem.SetDialogResult(Control, LcDialogResult.Cancel);
            AppRuntime.UISystem.Dispose(Control);
        }

        private void Control_OnIni()
        {
            Control.LoadInitParams(DocRt);
        }
    }
}
