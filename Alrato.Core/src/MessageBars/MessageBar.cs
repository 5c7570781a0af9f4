using System.Collections.ObjectModel;

namespace Alrato.Core.MessageBars
{
    public enum MessageBarLevel
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// One message shown in a bar above a panel, with the exception it came from when there is one.
    /// </summary>
    public class MessageBar
    {
        public MessageBar(MessageBarLevel level, string message, Exception exception = null)
        {
            Level = level;
            Message = message;
            Exception = exception;
        }

        public MessageBarLevel Level { get; }
        public string Message { get; }
        public Exception Exception { get; }
    }

    public static class MessageBarCollectionExtensions
    {
        public static MessageBar AddError(this ObservableCollection<MessageBar> bars, string message, Exception exception = null)
        {
            var bar = new MessageBar(MessageBarLevel.Error, message, exception);
            bars.Add(bar);
            return bar;
        }
    }
}
