/*
 * Collects the elevations, scale and level names for a plane projection detail view through a
 * modal dialog. The constructor's values seed the dialog through its init event, and the OK event
 * writes the user's values back into these properties for the caller to read after ShowControl
 * returns.
 */
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public class PlaneProjectDetailViewManager
    {
        public readonly LcDocument Doc;
        public IPlaneProjectDetailView Control { get; set; }
        public double Top { get; set; }
        public double Bot { get; set; }
        /// <summary>
        /// 从全局选到的底标高
        /// </summary>
        public double GlobalBot { get; set; }
        public double Cut { get; set; }
        public int Scale { get; set; }
        public string LevelName { get; set; }
        public string BotLevelName { get; set; }
        public bool Global { get; set; }
        public PlaneProjectDetailViewManager(LcDocument doc,bool global, double bot = 0, double top = 3000, double cut=1200, int scale=20)
        {
            Doc = doc;
            Global = global;
            Top = top;
            Cut = cut;
            Bot = bot;
            Scale = scale;
        }

        public LcDialogResult ShowControl()
        {
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ShowPlaneProjectDetailView();
                Control.OnIni += Control_OnIni;
                Control.OK += Control_OK;
                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                Control = null;
                return result;
            }
            return LcDialogResult.None;
        }

        /// <summary>
        /// Arguments map as top, cut, bottom, scale, level name, bottom level name and global
        /// bottom. Global decides which name is kept: with Global true, LevelName becomes "-1" and
        /// BotLevelName takes arg6; with it false, LevelName takes arg5 and BotLevelName becomes
        /// "-1".
        /// </summary>
        private void Control_OK(double arg1, double arg2,double arg3, int arg4,string arg5,string arg6, double arg7)
        {
            Top = arg1;
            Cut = arg2;
            Bot = arg3;
            GlobalBot = arg7;
            Scale = arg4;
            LevelName = Global ? "-1" : arg5;
            BotLevelName = !Global ? "-1" : arg6;
        }

        private void Control_OnIni()
        {
            Control.InitDoc(Doc?.Document, Global, Bot,Cut, Top, Scale);
        }
    }


}
