/*
 * Shows the window named "SmsModuleAuthForm" through ShowDialog, passing the main window. The call
 * sits between StartExcute and EndExcute, which bracket the command named "ShowSmsAuth".
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using static System.Net.WebRequestMethods;

namespace AlbeDor.Drawing.Actions
{
    public class ModuleAuthAction : LcAction
    {
        public ModuleAuthAction(IDocumentEditor docEditor) : base(docEditor)
        {
           
        }
        public async void ShowSmsAuth(string[] args)
        {
            StartExcute("ShowSmsAuth");
            var moduleAuthForm = AppRuntime.UISystem.CreateWindow("SmsModuleAuthForm", "00000000-0000-0000-0000-000000000000");
            AppRuntime.UISystem.ShowDialog(moduleAuthForm, AppRuntime.UISystem.MainWindow);
            EndExcute();
        }
    }
}
