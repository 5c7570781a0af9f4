namespace Alrato.UI.Wpf.Editing;

/// <summary>Requested behavior for an unacceptable committed number.</summary>
public enum NumberInvalidInputBehavior
{
    /// <summary>
    /// The number box's default handling of invalid input.
    /// </summary>
    Legacy,

    /// <summary>
    /// Keeps the rejected text in the editor.
    /// </summary>
    PreserveText,

    /// <summary>
    /// Puts back the last accepted value.
    /// </summary>
    RestoreValue,
}

/// <summary>Outcome for an explicit editor commit attempt.</summary>
public enum InputCommitStatus
{
    Unchanged,

    Accepted,

    Rejected,

    /// <summary>
    /// The previous valid value was put back.
    /// </summary>
    Restored,
}
