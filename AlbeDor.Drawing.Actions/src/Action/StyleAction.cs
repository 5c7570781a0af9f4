/*
 * Opens the style dialog: ExecCreate marks the STYLE command as started, asks the UI system for
 * the window registered as "StyleWindow", passing this action, shows it as a dialog and then ends
 * the command.
 */
using AlbeDor.Core;
using AlbeDor.Runtime.Interface;
using AlbeDor.Runtime;
using System;

namespace AlbeDor.Drawing.Actions.Action
{
    public class StyleAction : LcAction
    {
        public LcDocument lcDocument;
        public StyleAction(IDocumentEditor docEditor) : base(docEditor)
        {
            this.docEditor = docEditor; 
            // Exposes the runtime's current document as a public field.
            this.lcDocument = base.docRt.Document;
        }

        public async void ExecCreate(string[] args)
        {
            this.StartExcute("STYLE");

            IStyleWindow styleWindow = AppRuntime.UISystem.CreateWindow("StyleWindow", this) as IStyleWindow;
            AppRuntime.UISystem.ShowDialog(styleWindow);

            this.EndExcute();
        }
    }
}
