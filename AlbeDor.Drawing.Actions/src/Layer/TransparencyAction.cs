/*
 * Sets the document's current transparency value from command-line input. The prompt repeats until
 * it gets an integer from 0 to 90 or ByLayer/ByBlock, or the user cancels. The value is stored as
 * text, and the two keywords are stored with fixed casing.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Threading;

namespace AlbeDor.Drawing.Actions.Layer
{
    public class TransparencyAction : ViewPortRtAction
    {
        /// <summary>
        /// A static field assigned by every constructor and used to build the prompts.
        /// </summary>
        public static string CommandName;
        protected CancellationTokenSource cts;
        protected bool isFinish;
        private CmdTextInputer CmdTextInputer { get; set; }
        public TransparencyAction(IDocumentEditor docEditor) : base(docEditor)
        {
            CommandName = "CETRANSPARENCY";
        }

        /// <summary>
        ///设置图元透明度
        /// </summary>
        public async void ExecResetTransparency(string[] args)
        {
            currExcuteName = "CETRANSPARENCY";
            StartAction();
            CmdTextInputer = new CmdTextInputer(docEditor);
            CmdTextInputer.InputText text;
            string opretorStr;
            while (true)
            {
                // The document's current value is shown in angle brackets as the default.
                text = await CmdTextInputer.Execute("输入 " + CommandName + " 的新值 <" + docRt.Document.ActiveTransparency + ">: ");
                // This path must call EndAction itself, because the return skips the call at the
                // end.
                if (CmdTextInputer.isCancelled)
                {
                    CmdTextInputer.Cancel();
                    commandCtrl.WriteInfo("输入 " + CommandName + " 的新值 <ByLayer>: *取消*");
                    EndAction();
                    return;
                }
                else
                {
                    opretorStr = text.ValueX;

                    // && binds tighter than ||, so this reads as (integer in 0..90) or keyword.
                    // For example "45" passes, "91" fails, and "bylayer" passes without regard to
                    // case.
                    if (int.TryParse(opretorStr, out int index) && index >= 0 && index <= 90 || (opretorStr.ToUpper() == "ByLayer".ToUpper() || opretorStr.ToUpper() == "ByBlock".ToUpper()))
                    {
                        break;
                    }
                    else
                    {
                        commandCtrl.WriteInfo("需要一个介于 0 和 90 之间的整数或 ByLayer/ByBlock。");
                        continue;
                    }
                }
            }

            // Normalizes the keyword's casing, so "BYLAYER" is stored as "ByLayer". A number is
            // stored as the text that was typed.
            if (opretorStr.ToUpper() == "ByLayer".ToUpper()) { opretorStr = "ByLayer"; }
            if (opretorStr.ToUpper() == "ByBlock".ToUpper()) { opretorStr = "ByBlock"; }
            docRt.Document.ActiveTransparency = opretorStr;
            EndAction();
        }
    }
}
