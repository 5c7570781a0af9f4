/*
 * Opens the document's global parameter list window and, when that window applies, shows the
 * runtime parameter window for the parameter set chosen there.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Runtime;
using System;

namespace AlbeDor.Drawing.Actions
{
    public class ParamListAction : ElementAction
    {
        public ParamListAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        /// <summary>
        /// Opens the global parameter list of the document with no dependence on the current
        /// selection.
        /// </summary>
        public async void ExecEdit(string[] args)
        {
            // The form receives the global definitions and Apply as its callback; the as-cast
            // yields null if the created window is not an IParamListForm.
            var paramListForm = AppRuntime.UISystem.CreateWindow("ParamListForm", new object[]
            {
                this.docRt.Document.GlobalDef,
                new Action<IParamListForm>(Apply)
            }) as IParamListForm;
            AppRuntime.UISystem.ShowWindow(paramListForm);
        }

        private void Apply(IParamListForm win)
        {
            // The chosen set is read from the form when the callback runs.
            ParamUtils.ShowRuntimeParamWindow(this.docRt.Document, win.SettedParamSetDef);
        }
    }
}
