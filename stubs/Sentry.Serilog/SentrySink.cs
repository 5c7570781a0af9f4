// Stand-in for Sentry.Serilog's sink (the Sentry.Serilog package is not served). Error reporting to Sentry is an
// outside service, which is not rebuilt: this plain sink takes the configured options and the log events and sends
// nothing anywhere, so no run reaches the reporting address the client names.
using Sentry;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    /// <summary>The Sentry options the sink is configured with.</summary>
    public class SentrySerilogOptions : SentryOptions
    {
    }

    internal sealed class SentrySink(SentrySerilogOptions options) : ILogEventSink
    {
        public SentrySerilogOptions Options { get; } = options;

        public void Emit(LogEvent logEvent)
        {
        }
    }
}
