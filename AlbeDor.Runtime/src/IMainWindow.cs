namespace AlbeDor.Runtime
{
    public interface IMainWindow : IWindow
    {
        #region Panel Host
        ILocalSolutionControl LocalSolutionForm { get; set; }
        ICloudSolutionControl CloudSolutionForm { get; set; }
        #endregion

        /// <summary>
        /// 展开的面板：本地方案管理
        /// </summary>
        void ShowLocalSolution();
        /// <summary>
        /// 展开的面板：云端方案管理
        /// </summary>
        void ShowCloudSolution();
        /// <summary>
        /// AI生成图片
        /// </summary>
        void ShowAIGeneratedImages();
        /// <summary>
        /// 上传模型数据
        /// </summary>
        void ShowShareLightModel(IDocumentEditor docEditor);
        /// <summary>
        /// 是否隐藏属性窗口，需要控制是否显示更新属性
        /// </summary>
        /// <param name="hideDockState">展示标签不需要隐藏，2d3d都要隐藏</param>
        void HidePropertyWindow(string hideDockState);

        /// <summary>
        /// 打开模型窗口
        /// </summary>
        /// <param name="modeType">2d/3d</param>
        IDocumentEditor ShowModelWindow(string modeType);

        /// <summary>
        /// 打开绘图窗口
        /// </summary>
        IDocumentEditor ActivateDrawingWindow();
    }
}
