using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using SoldaTor.Client.Models;
using SoldaTor.Infrastructure.CadInterop;

namespace SoldaTor.Client.Services;

/// <summary>How handing a drawing to a running CAD ended.</summary>
public enum CadHostDispatchKind
{
    /// <summary>No running instance of this CAD answered; a new one may be started.</summary>
    NoRunningHost,
    /// <summary>The running CAD opens the drawing.</summary>
    Opened,
    /// <summary>The running CAD already had the drawing open and switched to it.</summary>
    Activated,
    /// <summary>The running CAD is busy and took nothing; a new one may be started.</summary>
    Busy,
    /// <summary>The running CAD refused or failed to open the drawing.</summary>
    Failed
}

public sealed class CadHostDispatchResult
{
    public CadHostDispatchResult(CadHostDispatchKind kind, int? processId = null, string? message = null)
    {
        Kind = kind;
        ProcessId = processId;
        Message = message;
    }

    public bool Success => Kind is CadHostDispatchKind.Opened or CadHostDispatchKind.Activated;

    public CadHostDispatchKind Kind { get; }

    public int? ProcessId { get; }

    public string? Message { get; }
}

/// <summary>
/// Hands a drawing to a CAD that is already running from the same program path, over the CAD
/// host pipe: every instance is asked to describe itself, the best one is chosen, then asked to
/// open the drawing.
/// </summary>
public sealed class CadHostOpenService
{
    private static readonly TimeSpan DescribeTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(10);

    private readonly CadHostPipeClient _pipeClient;

    public CadHostOpenService(CadHostPipeClient pipeClient)
    {
        _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
    }

    public async Task<CadHostDispatchResult> TryOpenDrawingAsync(CadVersionInfo cad, string drawingPath)
    {
        if (cad is null) throw new ArgumentNullException(nameof(cad));
        var responses = new List<CadHostPipeResponse>();
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(cad.InstallPath)))
        {
            using (process)
            {
                try
                {
                    responses.Add(await _pipeClient.SendAsync(process.Id,
                        new CadHostPipeRequest { Command = CadHostPipeProtocol.DescribeCommand }, DescribeTimeout)
                        .ConfigureAwait(false));
                }
                catch (Exception)
                {
                    // An instance without the plug-in's pipe, or one that does not answer in time,
                    // is not a candidate.
                }
            }
        }

        var host = CadHostCandidateSelector.Select(responses, cad.InstallPath, drawingPath);
        if (host is null) return new CadHostDispatchResult(CadHostDispatchKind.NoRunningHost);

        CadHostPipeResponse response;
        try
        {
            response = await _pipeClient.SendAsync(host.ProcessId, new CadHostPipeRequest
            {
                Command = CadHostPipeProtocol.OpenDrawingCommand,
                DrawingPath = drawingPath
            }, OpenTimeout).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The request may have reached the CAD, so no second CAD is started.
            return new CadHostDispatchResult(CadHostDispatchKind.Failed, host.ProcessId, "运行中的 CAD 未响应：" + ex.Message);
        }

        return response.Status switch
        {
            CadHostPipeProtocol.ActivatedStatus when response.Success => new CadHostDispatchResult(CadHostDispatchKind.Activated, host.ProcessId, response.Message),
            CadHostPipeProtocol.OpenedStatus when response.Success => new CadHostDispatchResult(CadHostDispatchKind.Opened, host.ProcessId, response.Message),
            CadHostPipeProtocol.BusyStatus => new CadHostDispatchResult(CadHostDispatchKind.Busy, host.ProcessId, response.Message),
            _ => new CadHostDispatchResult(CadHostDispatchKind.Failed, host.ProcessId, response.Message)
        };
    }
}
