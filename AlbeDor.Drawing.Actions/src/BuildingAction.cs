/*
 * Runs the building commands by opening modal windows through AppRuntime.UISystem and passing this
 * action as their context. The constructor needs an editor that is a DrawingEditRuntime; it takes
 * the active viewport runtime and the current document from it. LevelManagement and ExecCreate
 * wrap their dialog in StartExcute/EndExcute named "Building". After the dialog closes, they call
 * AppRuntime.CreateBuildings with PreDocument and lcDocument. FrameManagement only shows its
 * window and opens no execution.
 */
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;

namespace AlbeDor.Drawing.Actions
{
    public class BuildingAction : LcAction
    {
        public LcDocument lcDocument;
        protected ViewportRuntime vportRt;
        /// <summary>
        /// Not assigned anywhere in this class, yet passed to CreateBuildings after each dialog.
        /// </summary>
        public LcDocument PreDocument;
        public LcBuilding lcBuilding;
        public BuildingAction(IDocumentEditor docEditor) : base(docEditor)
        {
            vportRt = (docEditor as DrawingEditRuntime).ActiveViewportRt;
            lcDocument = docRt.Document;
        }

        public async void FrameManagement(string[] args)
        {
            IFrameManagement frameManagement = (IFrameManagement)AppRuntime.UISystem.CreateWindow("FrameManagement", this);
            // Shown with a null owner, unlike the other two dialogs, which are owned by the main
            // window.
            AppRuntime.UISystem.ShowDialog(frameManagement, null);

        }

        public async void LevelManagement(string[] args)
        {
            StartExcute("Building");

            ILevelManagement levelManagement = (ILevelManagement)AppRuntime.UISystem.CreateWindow("LevelManagement", this);

            AppRuntime.UISystem.ShowDialog(levelManagement, AppRuntime.UISystem.MainWindow);

            // Runs only after ShowDialog returns, so buildings are built from whatever state the
            // dialog left in this action.
            AppRuntime.CreateBuildings(PreDocument, lcDocument);
            EndExcute();

        }

        public async void ExecCreate(string[] args)
        {

            PointInputer pointInputer = new PointInputer(docEditor);
            ElementSetInputer elementSetInputer = new ElementSetInputer(docEditor);

            StartExcute("Building");
            IBuildingWindow buildSetWindow = (IBuildingWindow)AppRuntime.UISystem.CreateWindow("BuildingSettingWindow", this);

            AppRuntime.UISystem.ShowDialog(buildSetWindow, AppRuntime.UISystem.MainWindow);

            AppRuntime.CreateBuildings(PreDocument, lcDocument);

            EndExcute();

        }



    }
}
