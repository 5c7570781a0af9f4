/*
 * Shows a modal window for inserting the component definition Def into documents. Each ShowControl
 * call builds a new window and subscribes to its GetDocs event, and the document list that event
 * reports is stored in Docs.
 */
using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public class InsertComToDocRuntime
    {
        public IInsertComToDoc Control { get; set; }
        public List<DocumentRuntime> Docs { get; set; }
        public LcComponentDefinition Def { get; set; }
        public InsertComToDocRuntime(DocumentRuntime docRt, LcComponentDefinition def)
        {
            Def = def;
        }

        public LcDialogResult ShowControl()
        {
            // There is no guard for an open window here, so every call builds and shows a new one.
            InitControl();
            return AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
        }

        private void InitControl()
        {
            Control = AppRuntime.UISystem.InsertComToDoc();
            Control.GetDocs+=Control_GetDocs;
        }

        private void Control_GetDocs(List<DocumentRuntime> obj)
        {
            Docs = obj;
        }
    }
}
