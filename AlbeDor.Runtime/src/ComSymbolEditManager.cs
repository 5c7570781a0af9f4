/*
 * Opens a modal editor for a component definition's symbol. When the window initialises, it is
 * handed the definition and the symbol. The caller gets the dialog's result.
 */
using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public class ComSymbolEditManager
    {
        public readonly DocumentRuntime DocRt;

        public LcComponentDefinition Definition;
        public LcComponentSymbol Symbol;

        public IComSymbolEditWin Control { get; set; }

        public ComSymbolEditManager(DocumentRuntime docRt, LcComponentDefinition definition, LcComponentSymbol symbol)
        {
            DocRt = docRt;
            Definition = definition;
            Symbol = symbol;
        }

        /// <summary>
        /// Returns None without opening when a window is already open. Control is cleared after the
        /// dialog closes so that the editor can be opened again.
        /// </summary>
        public LcDialogResult ShowControl()
        {
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ShowComSymbolEdiWin();
                Control.OnIni += Control_OnIni;
                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                Control = null;
                return result;
            }
            else
                return LcDialogResult.None;

        }

        private void Control_OnIni()
        {
            Control.InitDoc(Definition, Symbol);
        }

        private void Control_OK(List<(ParameterDefinition, List<string>)> arg1)
        {
            return;

        }
    }
}
