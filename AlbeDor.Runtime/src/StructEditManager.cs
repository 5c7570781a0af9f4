/*
 * Drives a docked panel that edits structural parameters for one category of a document.
 * ShowControl creates and docks the panel once, and the panel's init event loads CateName and the
 * document into it.
 */
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public class StructEditManager
    {
        public DocumentRuntime DocRt { get; set; }
        public IStructEditControl Control { get; set; }
        public string CateName { get; set; }
        public StructEditManager(DocumentRuntime docRt, string cateName)
        {
            DocRt = docRt;
            CateName = cateName;
        }
        public void ShowControl()
        {
            if (Control == null)
            {
                Control = AppRuntime.UISystem.StructEditControl();
                Control.OnInit += Control_OnInit;
                Control.OnConfirm += Control_OnConfirm;
                Control.AddCustomDesign += Control_AddCustomDesign;
                AppRuntime.UISystem.ShowDock(Control, LcDockState.DockRight, 290);
            }
        }

        /// <summary>
        /// Returns false and leaves the state untouched when the panel reports no dock panel.
        /// Otherwise it switches the document and category and reloads the panel. Control must
        /// already exist.
        /// </summary>
        public bool RefreshControl(DocumentRuntime docRt, string cateName)
        {
            if (Control.HasNotDockPanel)
            {
                return false;
            }
            DocRt = docRt;
            CateName = cateName;
            Control_OnInit();
            return true;
        }

        public void Control_OnInit()
        {
            Control.LoadParams(CateName, DocRt);
        }

        public void Control_OnConfirm()
        {

        }

        public void Control_AddCustomDesign(LcComponentDefinition definition)
        {

        }

    }
}
