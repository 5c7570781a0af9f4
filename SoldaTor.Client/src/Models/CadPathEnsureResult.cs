namespace SoldaTor.Client.Models;

public enum CadPathEnsureStatus
{
    Success,
    SkippedMissingPlugin,
    Failed
}

/// <summary>The outcome of making sure a CAD's support paths point at the plug-in.</summary>
public sealed class CadPathEnsureResult
{
    private CadPathEnsureResult(CadPathEnsureStatus status, string? message)
    {
        Status = status;
        Message = message;
    }

    public CadPathEnsureStatus Status { get; }

    public string? Message { get; }

    public static CadPathEnsureResult Success(string? message) => new(CadPathEnsureStatus.Success, message);

    public static CadPathEnsureResult SkippedMissingPlugin(string? message) => new(CadPathEnsureStatus.SkippedMissingPlugin, message);

    public static CadPathEnsureResult Failed(string? message) => new(CadPathEnsureStatus.Failed, message);
}
