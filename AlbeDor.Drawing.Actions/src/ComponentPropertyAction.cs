/*
 * Opens the architectural component property window, passing this action to the window, between
 * StartExcute and EndExcute.
 */
using AlbeDor.Core;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;

namespace AlbeDor.Drawing.Actions
{
    public class ComponentPropertyAction : LcAction
    {
        public LcDocument lcDocument;
        public ComponentPropertyAction(IDocumentEditor docEditor) : base(docEditor)
        {
            lcDocument = docEditor.DocRt.Document;
        }

        public async void SetArchCompProp(string[] args)
        {
            StartExcute("SetArchCompProp");
            // The created window is cast to IComponentProperty; the cast throws if the window does
            // not implement it.
            var propertyWindos = (IComponentProperty)AppRuntime.UISystem.CreateWindow("ArchCompPropWindow",this);
            AppRuntime.UISystem.ShowDialog(propertyWindos, AppRuntime.UISystem.MainWindow);
            EndExcute();
        }
    }
}
