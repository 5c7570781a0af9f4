/*
 * Action whose create command asks the application's main window to show AI-generated images.
 */
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// AI 出图
    /// </summary>
    public class AiGenRenderingsAction : ElementAction
    {
        public AiGenRenderingsAction() { }

        public AiGenRenderingsAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // The editor-bound constructor posts an info line to the inherited command output when
            // the action is built.
            commandCtrl.WriteInfo("命令：Line");
        }

        public void ExecCreate(string [] args = null)
        {
            // 调用 UI 框架，显示 AI 生成的图像

            if (AppRuntime.UISystem.MainWindow is IMainWindow mainWindow)
            {
                // Runs only when the main window implements IMainWindow; otherwise the command
                // does nothing.
                mainWindow.ShowAIGeneratedImages();
            }
        }

        private static readonly LcCreateMethod[] CreateMethods;
    }
}
