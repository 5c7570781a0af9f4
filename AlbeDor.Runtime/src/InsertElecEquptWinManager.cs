/*
 * Opens a non-modal window for choosing what kind of electrical equipment to insert and re-raises
 * its InsertTypeChanged event to this manager's subscribers. The window is created only while
 * Control is null.
 */
using System;

namespace AlbeDor.Runtime
{
    public class InsertElecEquptWinManager
    {
        public readonly DocumentRuntime DocRt;
        public IInsertElecEquptWin Control { get; set; }
        public event Action<InsertElecEquptType> InsertTypeChanged;
        public InsertElecEquptWinManager(DocumentRuntime docRt)
        {
            DocRt = docRt;
        }

        public void ShowControl()
        {
            if (Control == null)
            {
                Control = AppRuntime.UISystem.InsertElecEquptWin();
                Control.InsertTypeChanged += Control_InsertTypeChanged;
                AppRuntime.UISystem.ShowWindow(Control, AppRuntime.App.ActiveWindow);
            }
        }

        private void Control_InsertTypeChanged(InsertElecEquptType obj)
        {
            InsertTypeChanged?.Invoke(obj);
        }

        public void CloseWin()
        {
            // ShowControl must have run first, because Control is used here without a null check.
            Control.CloseWin();
        }
    }
}
