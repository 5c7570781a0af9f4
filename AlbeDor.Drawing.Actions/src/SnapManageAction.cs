/*
 * Snap commands. ExecCreate opens a snap settings dialog and passes this action to it, and
 * ExecSnap reads one answer to change SnapSettings. ExecSnap turns SnapSettings.SnapInt on or off
 * or sets SnapSettings.SnapIntLength, and both commands run between StartAction and EndAction.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using System;
using System.Text.RegularExpressions;


namespace AlbeDor.Drawing.Actions

{
    class SnapManageAction : ViewPortRtAction

    {
        private Vector2 firstPoint { get; set; }

        public AlbeDor.Core.LcDocument lcDocument;

        public SnapManageAction(IDocumentEditor docEditor) : base(docEditor)
        {
            lcDocument = this.docRt.Document;
        }


       
        public async void ExecCreate(String[] args)
        {
            this.currExcuteName = "SnapManage";
            StartAction();

            PointInputer pointInputer = new PointInputer(this.docEditor);
            ElementSetInputer elementSetInputer = new ElementSetInputer(this.docEditor);

            // The window is created by name with this action as its argument; EndAction runs after
            // ShowDialog returns.
            ISnapSettingFrom snapSettingFrom = (ISnapSettingFrom)AppRuntime.UISystem.CreateWindow("SnapSettingFrom", new object[] { this });
            AppRuntime.UISystem.ShowDialog(snapSettingFrom, null);
            EndAction();
        }

        /// <summary>
        /// 判断字符串是否为正整数
        /// </summary>
        public static bool IsNumeric(string input)
        {
            // The pattern accepts only ASCII digits, so "0" and "007" pass while "-5", "1.5" and
            // "" do not. A very long digit string still passes, so callers parse with TryParse.
            Regex reg = new Regex(@"^[0-9]+$");
            return reg.IsMatch(input);
        }

        public async void ExecSnap(String[] args)
        {
            this.currExcuteName = "Snap";
            StartAction();

            PointInputer pointInputer = new PointInputer(this.docEditor);
            // The current snap spacing is shown as the default in angle brackets.
            String message = "指定捕捉间距或 [打开(ON)/关闭(OFF)/纵横向间距(A)/传统(L)/样式(S)/类型(T)] <" + SnapSettings.SnapIntLength + ">: ";

            InputResult res = await pointInputer.Execute(message,false);
            // Only option text is acted on; a picked point, or option text that matches nothing,
            // changes no setting.
            if (res.ValueX==null&&res.Option!=null)
            {
                // ToUpper makes "on" and "off" work. Example: "12" sets the length to 12, while
                // "-5" or a digit string too large for int changes nothing.
                if (res.Option.ToUpper() == "ON")
                {
                    SnapSettings.SnapInt = true;
                }
                else if (res.Option.ToUpper() == "OFF")
                {
                    SnapSettings.SnapInt = false;
                }
                else if (IsNumeric(res.Option) && int.TryParse(res.Option, out int snapLength))
                {
                    SnapSettings.SnapIntLength = snapLength;
                }                
            }
            EndAction();
        }
    }
  
}
