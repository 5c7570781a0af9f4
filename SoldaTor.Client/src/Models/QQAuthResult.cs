namespace SoldaTor.Client.Models;

/// <summary>The outcome of the QQ group check: the matched group, or why it failed.</summary>
public sealed class QQAuthResult
{
    private QQAuthResult(bool isSuccess, string? groupNumber, string? groupName, string? errorMessage)
    {
        IsSuccess = isSuccess;
        GroupNumber = groupNumber;
        GroupName = groupName;
        ErrorMessage = errorMessage;
    }

    public bool IsSuccess { get; }

    public string? GroupNumber { get; }

    public string? GroupName { get; }

    public string? ErrorMessage { get; }

    public static QQAuthResult Success(string groupNumber, string groupName) => new(true, groupNumber, groupName, null);

    public static QQAuthResult Fail(string errorMessage) => new(false, null, null, errorMessage);
}
