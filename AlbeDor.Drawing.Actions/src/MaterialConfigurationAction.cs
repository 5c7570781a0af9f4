/*
 * Opens the material configuration window inside an action. StartAction runs first, the window
 * named "MaterialConfigurationWindow" is created for this action and its editor and passed to
 * ShowDialog, and EndAction follows.
 */
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;

namespace AlbeDor.Drawing.Actions
{
    public class MaterialConfigurationAction : ViewPortRtAction
    {
        public DocumentRuntime docRt;
        public MaterialConfigurationAction(IDocumentEditor docEditor) : base(docEditor)
        {
            docRt = docEditor.DocRt;
        }
        public async void ExecCreate(string[] args)
        {
            StartAction();
            IMaterialConfiguration window = (IMaterialConfiguration)AppRuntime.UISystem.CreateWindow("MaterialConfigurationWindow", this, docEditor);
            AppRuntime.UISystem.ShowDialog(window, null);
            EndAction();
        }
       
    }
}
