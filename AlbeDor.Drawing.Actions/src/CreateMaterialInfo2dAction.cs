/*
 * Opens the material window inside an action. StartAction runs first, the window named
 * "CreateMaterialWindow" is created for this action and its editor and passed to ShowDialog, and
 * EndAction follows.
 */
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;

namespace AlbeDor.Drawing.Actions
{
    public class CreateMaterialInfo2dAction : ViewPortRtAction
    {
        public DocumentRuntime docRt;
        public CreateMaterialInfo2dAction(IDocumentEditor docEditor) : base(docEditor)
        {
            docRt = docEditor.DocRt;
        }
        public async void ExecCreate(string[] args)
        {
            StartAction();
            IMaterialInfo2d window = (IMaterialInfo2d)AppRuntime.UISystem.CreateWindow("CreateMaterialWindow", this, docEditor);
            AppRuntime.UISystem.ShowDialog(window, null);
            EndAction();
        }
       
    }
}
