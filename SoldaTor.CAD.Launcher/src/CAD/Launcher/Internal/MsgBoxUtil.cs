/*
 * Shows modal OK message boxes with the launcher's caption unless another caption is given, using
 * one icon per severity. Each box can optionally be copied to LaunchLogger at the matching level.
 */
using System.Windows.Forms;

namespace SoldaTor.CAD.Launcher.Internal
{
    internal static class MsgBoxUtil
	{
        static readonly string CaptionTitle = "Fs加载器";

        public static void InfoMsg(string message, bool bLogging = false, string strCaption = null)
        {
            if (strCaption == null)
            {
                strCaption = CaptionTitle;
            }
            MessageBox.Show(message, strCaption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            // Logs only after the user closes the box, because Show blocks until then.
            if (bLogging)
            {
                LaunchLogger.Info(message);
            }
        }

        public static void WarningMsg(string message, bool bLogging = false, string strCaption = null)
        {
            if (strCaption == null)
            {
                strCaption = CaptionTitle;
            }
            MessageBox.Show(message, strCaption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            if (bLogging)
            {
                // Warn is called without its alert flag, so no second box appears.
                LaunchLogger.Warn(message);
            }
        }

        public static void ErrorMsg(string message, bool bLogging = false, string strCaption = null)
        {
            if (strCaption == null)
            {
                strCaption = CaptionTitle;
            }
            // Unlike the other two, this logs before showing, so the error is recorded even while
            // the box stays open.
            if (bLogging)
            {
                LaunchLogger.Error(message);
            }
            MessageBox.Show(message, strCaption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        public static void NotImplemented()
        {
            // Shows fixed text and never writes to the log.
            MessageBox.Show("抱歉,此功能尚未实现!", CaptionTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }
}
