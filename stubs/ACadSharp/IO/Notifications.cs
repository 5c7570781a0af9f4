// Stand-in for ACadSharp (not served): how the readers report problems to their caller.
using System;

namespace ACadSharp.IO
{
    public enum NotificationType
    {
        Warning,
        Error,
    }

    public sealed class NotificationEventArgs : EventArgs
    {
        internal NotificationEventArgs(string message, NotificationType type)
        {
            Message = message;
            NotificationType = type;
        }

        public string Message { get; }
        public NotificationType NotificationType { get; }
    }

    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);
}
