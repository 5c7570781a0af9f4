/*
 * Immutable outcome of a command dispatch with three shapes: success, plain failure, or failure
 * flagged as CAD busy. Only the factories can build it, because the constructor is private.
 */
namespace SoldaTor.OperateWizard.Abstractions;

public sealed class CommandDispatchResult
{
    private CommandDispatchResult(bool isSuccess, string? errorMessage, bool isCadBusy = false)
    {
        IsSuccess = isSuccess;
        IsCadBusy = isCadBusy;
        // A failure whose message is null or whitespace gets a fixed default text, so a failure
        // never has an empty message. Other messages are trimmed, and a success with no message
        // stays null. Failure("  ") gets the default text.
        ErrorMessage = isSuccess || !string.IsNullOrWhiteSpace(errorMessage)
            ? errorMessage?.Trim()
            : "命令执行失败。";
    }

    public bool IsSuccess { get; }

    public bool IsCadBusy { get; }

    public string? ErrorMessage { get; }

    public static CommandDispatchResult Success() => new(true, null);

    public static CommandDispatchResult Failure(string? errorMessage) => new(false, errorMessage);

    /// <summary>CAD 繁忙拒绝：调用方可通过 <see cref="IsCadBusy"/> 判定。</summary>
    public static CommandDispatchResult CadBusy(string? errorMessage) => new(false, errorMessage, isCadBusy: true);
}
