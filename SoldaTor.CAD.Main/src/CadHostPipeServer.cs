using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Serilog;
using SoldaTor.Infrastructure.CadInterop;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SoldaTor.CAD.Main
{
    /// <summary>
    /// The CAD end of the host pipe (CadHostPipeProtocol) the desktop client uses to hand a drawing to
    /// a running CAD: it tells the client which program, process and drawing this is, and opens or
    /// switches to the drawing asked for on AutoCAD's main thread, when AutoCAD next goes idle.
    /// </summary>
    internal sealed class CadHostPipeServer : IDisposable
    {
        /// <summary>Shorter than the client's open timeout, so a CAD that stays in a command answers busy.</summary>
        static readonly TimeSpan MainThreadWait = TimeSpan.FromSeconds(5);

        readonly CancellationTokenSource _stop = new CancellationTokenSource();
        readonly object _gate = new object();
        readonly int _processId;
        readonly string? _executablePath;
        readonly DateTimeOffset? _startedAtUtc;
        NamedPipeServerStream? _pipe;
        string? _activePath;
        DateTimeOffset? _activatedAtUtc;
        OpenJob? _job;

        sealed class OpenJob
        {
            public CadHostPipeRequest Request = null!;
            public readonly TaskCompletionSource<CadHostPipeResponse> Done = new TaskCompletionSource<CadHostPipeResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public CadHostPipeServer()
        {
            using (var process = Process.GetCurrentProcess())
            {
                _processId = process.Id;
                _executablePath = process.MainModule?.FileName;
                _startedAtUtc = new DateTimeOffset(process.StartTime.ToUniversalTime());
            }
            _activePath = AcApp.DocumentManager.MdiActiveDocument?.Name;
            AcApp.DocumentManager.DocumentActivated += OnDocumentActivated;
            AcApp.Idle += OnIdle;
            Task.Run(ListenAsync);
        }

        void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            lock (_gate) { _activePath = e.Document?.Name; _activatedAtUtc = DateTimeOffset.UtcNow; }
        }

        /// <summary>Runs a waiting openDrawing request; AutoCAD raises Idle on its main thread.</summary>
        void OnIdle(object sender, EventArgs e)
        {
            var job = Interlocked.Exchange(ref _job, null);
            job?.Done.TrySetResult(OpenDrawing(job.Request));
        }

        async Task ListenAsync()
        {
            try
            {
                NamedPipeServerStream? next = null;
                while (true)
                {
                    NamedPipeServerStream pipe;
                    lock (_gate)
                    {
                        if (_stop.IsCancellationRequested) return;
                        _pipe = pipe = next ?? CreatePipe();
                    }
                    using (pipe)
                    {
                        await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                        // The next instance listens before this one closes, so a client that connects
                        // meanwhile is not dropped with the closing one.
                        lock (_gate)
                        {
                            if (_stop.IsCancellationRequested) return;
                            _pipe = next = CreatePipe();
                        }
                        try
                        {
                            var request = await CadHostPipeTransport.ReadAsync<CadHostPipeRequest>(pipe, _stop.Token).ConfigureAwait(false);
                            var response = await AnswerAsync(request).ConfigureAwait(false);
                            await CadHostPipeTransport.WriteAsync(pipe, response, _stop.Token).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (!_stop.IsCancellationRequested)
                        {
                            Log.Warning(ex, "CAD 通信请求未能应答");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Dispose ends the wait by closing the pipe; anything else is logged.
                if (!_stop.IsCancellationRequested) Log.Error(ex, "CAD 通信管道已停止");
            }
        }

        NamedPipeServerStream CreatePipe() =>
            new NamedPipeServerStream(CadHostPipeProtocol.GetPipeName(_processId), PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        async Task<CadHostPipeResponse> AnswerAsync(CadHostPipeRequest request)
        {
            if (request.ProtocolVersion != CadHostPipeProtocol.CurrentVersion)
                return Reply(request, CadHostPipeProtocol.RejectedStatus, "CAD 通信协议版本不匹配。");
            if (request.Command == CadHostPipeProtocol.DescribeCommand)
                return Reply(request, CadHostPipeProtocol.ReadyStatus);
            if (request.Command != CadHostPipeProtocol.OpenDrawingCommand)
                return Reply(request, CadHostPipeProtocol.RejectedStatus, "未知的 CAD 通信命令：" + request.Command);
            if (string.IsNullOrWhiteSpace(request.DrawingPath))
                return Reply(request, CadHostPipeProtocol.RejectedStatus, "图纸路径为空。");

            var job = new OpenJob { Request = request };
            Volatile.Write(ref _job, job);
            await Task.WhenAny(job.Done.Task, Task.Delay(MainThreadWait, _stop.Token)).ConfigureAwait(false);
            // Taken back while still waiting, it never runs; once the main thread has it, it is waited for.
            if (Interlocked.CompareExchange(ref _job, null, job) == job)
                return Reply(request, CadHostPipeProtocol.BusyStatus, "CAD 正在执行命令，请稍后再试。");
            return await job.Done.Task.ConfigureAwait(false);
        }

        CadHostPipeResponse OpenDrawing(CadHostPipeRequest request)
        {
            try
            {
                var documents = AcApp.DocumentManager;
                if (documents.MdiActiveDocument is { } active && !active.Editor.IsQuiescent)
                    return Reply(request, CadHostPipeProtocol.BusyStatus, "CAD 正在执行命令，请稍后再试。");
                var open = documents.Cast<Document>().FirstOrDefault(d => CadHostCandidateSelector.PathsEqual(d.Name, request.DrawingPath));
                if (open != null)
                {
                    documents.MdiActiveDocument = open;
                    return Reply(request, CadHostPipeProtocol.ActivatedStatus);
                }
                documents.Open(request.DrawingPath, false);
                return Reply(request, CadHostPipeProtocol.OpenedStatus);
            }
            catch (Exception ex)
            {
                return Reply(request, CadHostPipeProtocol.FailedStatus, ex.Message);
            }
        }

        /// <summary>Every answer names this process, which the client checks, and the drawing now active.</summary>
        CadHostPipeResponse Reply(CadHostPipeRequest request, string status, string? message = null)
        {
            lock (_gate)
            {
                return new CadHostPipeResponse
                {
                    RequestId = request.RequestId,
                    Status = status,
                    Success = status == CadHostPipeProtocol.ReadyStatus || status == CadHostPipeProtocol.OpenedStatus || status == CadHostPipeProtocol.ActivatedStatus,
                    Message = message,
                    ProcessId = _processId,
                    ExecutablePath = _executablePath,
                    ProcessStartedAtUtc = _startedAtUtc,
                    ActiveDocumentPath = _activePath,
                    LastDocumentActivatedAtUtc = _activatedAtUtc
                };
            }
        }

        public void Dispose()
        {
            AcApp.Idle -= OnIdle;
            AcApp.DocumentManager.DocumentActivated -= OnDocumentActivated;
            lock (_gate)
            {
                _stop.Cancel();
                _pipe?.Dispose();
            }
        }
    }
}
