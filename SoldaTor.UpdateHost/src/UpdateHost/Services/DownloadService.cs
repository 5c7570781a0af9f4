using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Update.Contracts;
using SoldaTor.Update.Core;
using SoldaTor.UpdateHost.Infrastructure;

namespace SoldaTor.UpdateHost.Services;

/// <summary>
/// The host's downloads, done by the shared VerifiedDownloadEngine (one attempt per call; the
/// package handler retries). Progress is shown in the Preparing phase and each failed attempt is
/// written to the operation log.
/// </summary>
internal sealed class DownloadService : IDownloadService
{
    private readonly UpdateLog _log;
    private readonly HttpClient _httpClient = new HttpClient();
    private readonly VerifiedDownloadEngine _engine;

    public DownloadService(UpdateLog log)
    {
        _log = log;
        _engine = new VerifiedDownloadEngine(_httpClient, null, null);
    }

    public Task DownloadManifestAsync(
        Uri uri,
        string destinationPath,
        string expectedSha256,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        return _engine.DownloadManifestAsync(
            uri.AbsoluteUri, destinationPath, expectedSha256,
            new ProgressAdapter(progress, "正在下载安装清单"), cancellationToken, LogFailure);
    }

    public Task DownloadPackageAsync(
        Uri uri,
        string destinationPath,
        long expectedLength,
        string expectedSha256,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        var source = new UpdatePackageSourceDescriptor
        {
            Id = UpdateSourcePolicy.InferSourceId(uri),
            Url = uri.AbsoluteUri,
            Automatic = true
        };
        return _engine.DownloadPackageAsync(
            source, destinationPath, expectedLength, expectedSha256,
            new ProgressAdapter(progress, "正在下载更新包"), cancellationToken, LogFailure);
    }

    private void LogFailure(VerifiedDownloadFailure failure)
    {
        _log.Error(string.Format(CultureInfo.InvariantCulture,
            "Download from {0} failed (attempt {1}): {2}", failure.SourceId, failure.Attempt, failure.Message));
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private sealed class ProgressAdapter : IProgress<VerifiedDownloadProgress>
    {
        private readonly IProgress<UpdateProgress> _target;
        private readonly string _status;

        public ProgressAdapter(IProgress<UpdateProgress> target, string status)
        {
            _target = target;
            _status = status;
        }

        public void Report(VerifiedDownloadProgress value)
        {
            if (value.Stage is VerifiedDownloadStage.Verifying or VerifiedDownloadStage.Verified)
            {
                _target.Report(new UpdateProgress(UpdatePhase.Preparing, "正在校验下载内容", string.Empty, 100));
                return;
            }

            var total = value.TotalBytes;
            var detail = total is > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0:0.0} / {1:0.0} MB", value.BytesRead / 1048576.0, total.Value / 1048576.0)
                : string.Format(CultureInfo.InvariantCulture, "{0:0.0} MB", value.BytesRead / 1048576.0);
            int? percent = total is > 0 ? (int)(value.BytesRead * 100 / total.Value) : null;
            _target.Report(new UpdateProgress(UpdatePhase.Preparing, _status, detail, percent));
        }
    }
}
