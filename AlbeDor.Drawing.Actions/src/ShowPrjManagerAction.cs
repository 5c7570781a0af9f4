/*
 * Two commands that ask the application's main window to show its local or cloud project manager.
 * Each command does nothing when the main window does not implement IMainWindow.
 */
using System;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Drawing;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions
{
    public class ShowPrjManagerAction : ViewPortRtAction

    {
        public AlbeDor.Core.LcDocument lcDocument;

        public ShowPrjManagerAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // The document is read from the runtime once, when the action is constructed.
            lcDocument = this.docRt.Document;
        }

        public async void ShowLocalPrjManager(String[] args)
        {

            if (AppRuntime.UISystem.MainWindow is IMainWindow)
            {
                var w = AppRuntime.UISystem.MainWindow as IMainWindow;
                w.ShowLocalSolution();

            }
        }

        public async void ShowCloudPrjManager(String[] args)
        {
         
            if (AppRuntime.UISystem.MainWindow is IMainWindow)
            {
                var w = AppRuntime.UISystem.MainWindow as IMainWindow;
                w.ShowCloudSolution();
            }
        }

       
    }

}
