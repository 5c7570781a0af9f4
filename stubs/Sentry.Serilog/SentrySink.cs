// Stand-in for Sentry.Serilog's sink (the Sentry.Serilog package is not served): initialises the
// served Sentry SDK with the configured options and sends each Serilog event it receives as a
// Sentry event.
using Sentry;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    /// <summary>The Sentry options the sink is configured with.</summary>
    public class SentrySerilogOptions : SentryOptions
    {
    }

    internal sealed class SentrySink : ILogEventSink, IDisposable
    {
        private readonly IDisposable _sdk;

        public SentrySink(SentrySerilogOptions options)
        {
            _sdk = SentrySdk.Init(options);
        }

        public void Emit(LogEvent logEvent)
        {
            var sentryEvent = new SentryEvent(logEvent.Exception)
            {
                Message = new SentryMessage
                {
                    Message = logEvent.MessageTemplate.Text,
                    Formatted = logEvent.RenderMessage()
                },
                Level = ToSentryLevel(logEvent.Level)
            };
            SentrySdk.CaptureEvent(sentryEvent);
        }

        public void Dispose() => _sdk.Dispose();

        private static SentryLevel ToSentryLevel(LogEventLevel level) => level switch
        {
            LogEventLevel.Fatal => SentryLevel.Fatal,
            LogEventLevel.Error => SentryLevel.Error,
            LogEventLevel.Warning => SentryLevel.Warning,
            LogEventLevel.Information => SentryLevel.Info,
            _ => SentryLevel.Debug
        };
    }
}
