/*
 * Shows OK-only Windows Forms message boxes under a shared default caption, choosing the icon by
 * severity, and can copy the message into LaunchLogger. A null caption falls back to that default.
 * Info and warning messages are logged after the user closes the box, and error messages are
 * logged before it opens.
 */
using System.Windows.Forms;

namespace SoldaTor.CAD.Launcher.Internal;

internal static class MsgBoxUtil
{
    static readonly string CaptionTitle = $"Fs加载器";

    public static void InfoMsg(string message, bool bLogging = false, string strCaption = null)
    {
        strCaption ??= CaptionTitle;
        MessageBox.Show(message, strCaption, MessageBoxButtons.OK,
            MessageBoxIcon.Asterisk);

        if (bLogging) 
        {
            LaunchLogger.Info(message);
        }
    }

    public static void WarningMsg(string message, bool bLogging = false,
        string strCaption = null)
    {
        strCaption ??= CaptionTitle;
        MessageBox.Show(message, strCaption, MessageBoxButtons.OK,
            MessageBoxIcon.Exclamation);

        if (bLogging)
        {
            LaunchLogger.Warn(message);
        }
    }

    public static void ErrorMsg(string message, bool bLogging = false,
        string strCaption = null)
    {
        strCaption ??= CaptionTitle;

        // Logging comes first here, so the error is on file while the modal box is still waiting
        // for the user.
        if (bLogging)
        {
            LaunchLogger.Error(message);
        }

        MessageBox.Show(message, strCaption, MessageBoxButtons.OK,
            MessageBoxIcon.Hand);
    }

    public static void NotImplemented()
    {
        MessageBox.Show("抱歉,此功能尚未实现!",
            CaptionTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }
}
