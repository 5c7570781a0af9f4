/*
 * Sets up Sentry reporting for one named component, taking the release from the assembly's
 * informational version. A before-send hook strips variable data from each event before the
 * caller's addContext attaches its own.
 */
using System.Linq;
using System.Reflection;
using Sentry;

namespace SoldaTor.ProductRuntime;

internal static class SentryConfiguration
{
    internal static void Configure(
        SentryOptions options,
        Assembly assembly,
        string component,
        System.Action<SentryEvent> addContext)
    {
        options.Dsn = "https://SENTRY_PUBLIC_KEY@o0.ingest.us.sentry.io/0";
        options.Environment = "production";
        options.Release = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        options.DefaultTags["component"] = component;
        options.SendDefaultPii = false;
        // Returning null from this callback drops every breadcrumb, so events carry no trail of
        // earlier activity.
        options.SetBeforeBreadcrumb(_ => null);
        options.SetBeforeSend(sentryEvent =>
        {
            if (sentryEvent.Message is not null)
            {
                // Keeps the message template and drops its parameters, so the formatted text shows
                // placeholders instead of substituted values.
                sentryEvent.Message.Formatted = sentryEvent.Message.Message;
                sentryEvent.Message.Params = null;
            }

            // The keys are copied first so the loop does not enumerate the collection it writes
            // to; each extra keeps its key but loses its value.
            foreach (var key in sentryEvent.Extra.Keys.ToArray())
            {
                sentryEvent.SetExtra(key, null);
            }

            var exceptions = sentryEvent.SentryExceptions;
            if (exceptions is not null)
            {
                foreach (var exception in exceptions)
                {
                    exception.Value = null;
                }
            }

            // This runs after the scrubbing, so anything addContext attaches is sent as it is.
            addContext(sentryEvent);
            return sentryEvent;
        });
    }
}
