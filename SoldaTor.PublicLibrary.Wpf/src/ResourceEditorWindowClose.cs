/*
 * Every window close is cancelled first while canLeave is awaited. Only a true result closes the
 * window again, through the dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace SoldaTor.PublicLibrary.Wpf;

public static class ResourceEditorWindowClose
{
    public static void Attach(Window window, Func<Task<bool>> canLeave)
    {
        var accepted = false;
        var checking = false;
        window.Closing += async (_, args) =>
        {
            if (accepted) return;
            // Must be set before the await, since Closing reads Cancel as soon as the handler
            // yields.
            args.Cancel = true;
            if (checking) return;
            checking = true;
            try
            {
                if (await canLeave())
                {
                    accepted = true;
                    // The queued second close passes because accepted is now true.
                    _ = window.Dispatcher.BeginInvoke(new Action(window.Close));
                }
            }
            finally
            {
                checking = false;
            }
        };
    }
}
