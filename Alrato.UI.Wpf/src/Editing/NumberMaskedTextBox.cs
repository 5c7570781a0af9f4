namespace Alrato.UI.Wpf.Editing;

/// <summary>
/// Defines how a numeric masked editor handles invalid user input.
/// </summary>
public enum NumberInvalidInputBehavior
{
    /// <summary>Preserves the original editor behavior.</summary>
    Legacy,

    /// <summary>Preserves invalid user text.</summary>
    PreserveText,

    /// <summary>Restores unacceptable user text to the committed value.</summary>
    RestoreValue,
}

/// <summary>
/// Describes the outcome of committing pending input.
/// </summary>
public enum InputCommitStatus
{
    /// <summary>No uncommitted user edit was present.</summary>
    Unchanged,

    /// <summary>The current text was accepted.</summary>
    Accepted,

    /// <summary>The current text was rejected and remains in edit.</summary>
    Rejected,

    /// <summary>The current text was unacceptable and the committed value was restored.</summary>
    Restored
}

/// <summary>Opt-in commit/cancel participant for an editor with pending input.</summary>
public interface IInputCommitParticipant
{
    /// <summary>True while this participant owns an uncommitted edit.</summary>
    bool HasUncommittedText { get; }

    /// <summary>Increments after a failed commit.</summary>
    long CommitFailureVersion { get; }

    /// <summary>Attempts to commit the current presentation.</summary>
    bool CommitInput();

    /// <summary>Discards the current presentation and restores the source value.</summary>
    void CancelInput();
}
