namespace Alrato.CAD.Kit.ExternalReferences.Management.Models;

/// <summary>
/// The explicit audit outcome. A failed or interrupted operation is not hidden as
/// successful maintenance.
/// </summary>
public sealed record XrefExecutionResult(
    int PathsCommitted,
    bool NativeOperationStarted,
    bool Succeeded,
    string ObservedHostState,
    string Message)
{
    /// <summary>
    /// Defaults to empty rather than null when left out of the initializer.
    /// </summary>
    public string LoadedFilePath { get; init; } = "";
}
