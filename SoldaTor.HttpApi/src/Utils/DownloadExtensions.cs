/*
 * Downloads a URL completely into memory and reports progress as it goes.
 * DownloadStreamWithProgressAsync reads the body in fixed 400 KB chunks into a MemoryStream. After
 * each chunk it reports a StreamProgressArgs holding bytes received, the Content-Length total, a
 * speed figure and elapsed time. StreamProgressArgs turns these into a percentage and a readable
 * speed string.
 */
using Flurl.Http;
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using Stream = System.IO.Stream;

namespace SoldaTor.HttpApi.Utils;

internal static class DownloadExtensions
{
    const int SegmentByteSize = 1024 * 400;

    public static async Task<Stream> DownloadStreamWithProgressAsync(this string url, CancellationToken cancellationToken, IProgress<StreamProgressArgs> progressReporter, int timeoutSeconds)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed chunk by
        // chunk below rather than buffered up front.
        using var response = await url.WithTimeout(timeoutSeconds).GetAsync(HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        using var stream = await response.GetStreamAsync();

        int receivedBytes = 0;

        byte[] buffer = new byte[SegmentByteSize];
        // When the server sends no Content-Length, the null converts to 0 and the reported total
        // is 0.
        double totalBytes = Convert.ToDouble(response.ResponseMessage.Content.Headers.ContentLength);

        MemoryStream memStream = new();

        DateTime startTime = DateTime.UtcNow;
        DateTime lastReportTime = startTime;
        int lastReportBytes = 0;
        double speed = 0;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
            await memStream.WriteAsync(buffer, 0, bytesRead);

            if (bytesRead == 0) // Nothing left to read
            {
                break;
            }

            receivedBytes += bytesRead;

            // 进度回调(一秒一次)
            var now = DateTime.UtcNow;
            double totalSeconds = (now - lastReportTime).TotalSeconds;
            // Speed is recomputed once more than a second has passed since the last recompute, or
            // while it is still below 1 B/s, as on the first chunk. For example, 819,200 bytes
            // over 1.6 s gives 512,000 B/s. Otherwise the previous value is reported again.
            if (totalSeconds > 1 || speed < 1)
            {
                speed = (receivedBytes - lastReportBytes) / totalSeconds;
                lastReportTime = now; // 更新上次上报时间
                lastReportBytes = receivedBytes; //更新上次上报字节数
            }

            progressReporter?.Report(new(receivedBytes, totalBytes, speed, lastReportTime - startTime));
        }

        // The stream is rewound so the caller reads from the start; the returned stream belongs to
        // the caller.
        memStream.Position = 0;
        return memStream;
    }

}

public class StreamProgressArgs : EventArgs
{
    public double TotalBytes { get; }
    public double BytesReceived { get; }
    public double SpeedBytesPerSecond { get; }
    public TimeSpan TimeSpan { get; }

    public string ReadableSpeed
    {
        get
        {
            double speed = SpeedBytesPerSecond;
            string[] units = new string[4] { "B/s", "KB/s", "MB/s", "GB/s" };
            int unitIndex = 0;
            // For example, 1,572,864 B/s is divided twice by 1024 to give 1.5 MB/s, and 75 s
            // elapsed gives "1.5 MB/s / 1分15秒". GB/s is the last unit, so larger speeds stay in
            // GB/s.
            while (speed >= 1024.0 && unitIndex < units.Length - 1)
            {
                speed /= 1024.0;
                unitIndex++;
            }

            string elapsed;
            if (TimeSpan.TotalMinutes < 1.0)
            {
                elapsed = $"{TimeSpan.Seconds}秒";
            }
            else
            {
                int minutes = TimeSpan.Minutes + TimeSpan.Hours * 60;
                int seconds = TimeSpan.Seconds;
                elapsed = $"{minutes}分{seconds}秒";
            }

            return $"{speed:0.##} {units[unitIndex]} / {elapsed}";
        }
    }

    public double PercentComplete
        => 100 * (BytesReceived / TotalBytes);

    public StreamProgressArgs(int bytesReceived, double totalBytes, double speedBytesPerSecond, TimeSpan timeSpan)
    {
        TotalBytes = totalBytes;
        BytesReceived = bytesReceived;
        SpeedBytesPerSecond = speedBytesPerSecond;
        TimeSpan = timeSpan;
    }

    public override string ToString()
    {
        return $"StreamProgressArgs: {BytesReceived} bytes received out of {TotalBytes} total bytes (" +
            $"{PercentComplete:0.00}% complete)";
    }
}
