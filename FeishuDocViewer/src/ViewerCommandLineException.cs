using System;

namespace FeishuDocViewer
{
    /// <summary>
    /// A bad command-line argument, URL or section title; its message is shown to the user
    /// together with the usage text.
    /// </summary>
    internal sealed class ViewerCommandLineException : Exception
    {
        public ViewerCommandLineException(string message)
            : base(message)
        {
        }
    }
}
