using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// Modal dialog for pipe bend settings; Param stays null unless the user confirms.
    /// </summary>
    public class PipeBendingmManager
    {
        public readonly DocumentRuntime DocRt;
        public TurnClass Param;//参数
        public bool IsObstacleBend = false;//管道绕障
        public bool OnlyOneWayBend = false;
        public IPipeBending Control { get; set; } 
        public PipeBendingmManager(DocumentRuntime docRt, bool isObstacleBend = false, bool onlyOneWayBend = false)
        {
            DocRt = docRt;
            IsObstacleBend = isObstacleBend;
            OnlyOneWayBend = onlyOneWayBend;
        }

        /// <summary>
        /// pipeRadius is handed to the window when it is created; a call made while it is still
        /// open ignores it and returns None.
        /// </summary>
        public LcDialogResult ShowControl(double pipeRadius = 0)
        {
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ShowPipeBendingWin(pipeRadius);
                Control.OnIni += Control_OnIni;
                Control.OK += Control_OK;
                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                Control = null;
                return result;
            }
            return LcDialogResult.None;
        }

        private void Control_OK(TurnClass c)
        {
            Param = c;
        }

        private void Control_OnIni()
        {
            // The obstacle and one-way flags are fixed at construction and passed to the window
            // when it initialises.
            Control.InitDoc(IsObstacleBend, OnlyOneWayBend);
        }
    }

    /// <summary>
    /// Bend settings returned by the pipe bending dialog.
    /// </summary>
    public class TurnClass
    {
        /// <summary>
        /// 弯折的角度
        /// </summary> 
        public double TurnAngle { get; set; }
        /// <summary>
        /// 向上偏移的高度，可以为负数
        /// </summary> 
        public double TurnHeight { get; set; }
        /// <summary>
        /// 水平距离
        /// </summary>
        public double TurnDis { get; set; }

        /// <summary>
        /// 弯折方向(true上边,false下边)
        /// </summary>
        public bool TurnUp{ get; set; } //管道绕障使用
        /// <summary>
        /// 弯折方向(false左边,true右边)
        /// </summary>
        public bool TurnRight { get; set; }//管道绕柱使用

        /// <summary>
        /// 弯折类型
        /// </summary>
        public bool DoubleTurn { get; set; }
    }




}
