using System;
using System.Diagnostics;

namespace SoldaTor.Update.Core;

// Forwards progress reports to the publish callback, but drops a report that arrives within
// 200ms of the previously forwarded one when the stage and source are unchanged and the
// byte count has not gone backwards.
internal sealed class DownloadProgressReporter : IProgress<VerifiedDownloadProgress>
{
    private readonly Action<VerifiedDownloadProgress> _publish;
    private readonly Stopwatch _clock;
    private VerifiedDownloadProgress? _last;

    public DownloadProgressReporter( Action<VerifiedDownloadProgress> publish )
    {
        _publish = publish;
        _clock = Stopwatch.StartNew();
    }

    public void Report( VerifiedDownloadProgress value )
    {
        var previous = _last;
        // The first report always passes, since nothing has been forwarded yet.
        if (previous != null
            && previous.Stage == value.Stage
            && previous.SourceId == value.SourceId
            && value.BytesRead >= previous.BytesRead
            && _clock.ElapsedMilliseconds < 200)
        {
            return;
        }

        _last = value;
        // Restarting only when forwarding measures the window from the last published report, so a
        // steady stream still gets one update about every 200ms rather than none.
        _clock.Restart();
        _publish( value );
    }
}
