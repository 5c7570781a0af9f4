using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// Runs the add parameter dialog for one parameter definition, optionally in family parameter
    /// mode.
    /// </summary>
    public class AddClanParamManager
    {
        public readonly DocumentRuntime DocRt;

        public ParameterDefinition Definition;

        bool isFamilyParam = false;
        public IAddClanParam Control { get; set; }

        public AddClanParamManager(DocumentRuntime docRt = null, ParameterDefinition definition = null, bool isFamilyParam = false)
        {
            DocRt = docRt;
            Definition = definition;
            this.isFamilyParam = isFamilyParam;
        }

        public LcDialogResult ShowControl()
        {
            // A manager shows its dialog only once; later calls return None without showing
            // anything.
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ShowAddClanParamWin();
                Control.OnIni += Control_OnIni;
                Control.OK += Control_OK;

                return AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
            }
            return LcDialogResult.None;
        }

        private void Control_OnIni()
        {
            Control.InitDoc(DocRt, Definition, isFamilyParam);
        }

        /// <summary>
        /// The definition confirmed in the dialog replaces the one passed to the constructor.
        /// </summary>
        private void Control_OK(ParameterDefinition arg1)
        {
            Definition = arg1;
        }
    }
}
