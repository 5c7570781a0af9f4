/*
 * Shows a modal dialog for the document's global parameters and applies what the user confirms.
 * The window's OK event hands back an edited definition, which is diffed against the document's
 * GlobalDef, and only the resulting edits are applied. Control is cleared after the dialog so each
 * call opens a new window.
 */
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public class GlobalParamsManager
    {
        public readonly DocumentRuntime DocRt;
        public IGlobalParamsWin Control { get; set; }
        public GlobalParamsManager(DocumentRuntime docRt)
        {
            DocRt = docRt;
        }

        public LcDialogResult ShowControl()
        {
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ShowGlobalParamsWin();
                Control.OnIni += Control_OnIni;
                Control.OK += Control_OK;
                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                Control = null;
                return result;
            }
            return LcDialogResult.None;
        }

        private void Control_OK(ParameterSetDefinition definition)
        {
            var list = ParameterEditResolver.Diff(DocRt.Document.GlobalDef, definition);
            ParamExecutor.ApplyGlobalParameterEdits(DocRt.Document, list);
        }

        private void Control_OnIni()
        {
            Control.InitDoc(DocRt);
        }
    }
}
