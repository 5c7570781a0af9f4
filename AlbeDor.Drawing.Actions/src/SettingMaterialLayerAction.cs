/*
 * Opens the material layer settings window inside an action. StartAction runs first, the window
 * named "SettingMaterialLayerWindow" is created for this action and its editor and passed to
 * ShowDialog, and EndAction follows.
 */
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;

namespace AlbeDor.Drawing.Actions
{
    public class SettingMaterialLayerAction : ViewPortRtAction
    {
        public DocumentRuntime docRt;
        public SettingMaterialLayerAction(IDocumentEditor docEditor) : base(docEditor)
        {
            docRt = docEditor.DocRt;
        }
        public async void ExecCreate(string[] args)
        {
           
            StartAction();
            
            ISettingMaterialLayer window = (ISettingMaterialLayer)AppRuntime.UISystem.CreateWindow("SettingMaterialLayerWindow", this, docEditor);
            AppRuntime.UISystem.ShowDialog(window, null);
            EndAction();
        }
      
    }
}
