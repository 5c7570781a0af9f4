// Stand-in for Sentry.Serilog's WriteTo.Sentry extension (the Sentry.Serilog package is not
// served): adds the stand-in sink configured by the caller.
using Sentry.Serilog;
using Serilog.Configuration;

namespace Serilog
{
    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(
            this LoggerSinkConfiguration loggerConfiguration,
            Action<SentrySerilogOptions> configure)
        {
            var options = new SentrySerilogOptions();
            configure(options);
            return loggerConfiguration.Sink(new SentrySink(options));
        }
    }
}
