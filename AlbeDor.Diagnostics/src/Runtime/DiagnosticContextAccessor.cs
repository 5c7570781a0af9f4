namespace AlbeDor.Diagnostics.Runtime;

/// <summary>
/// The session of this process; null before a session is created.
/// </summary>
public static class DiagnosticContextAccessor
{
    private static volatile DiagnosticSession? _current;

    public static DiagnosticSession? Current
    {
        get => _current;
        internal set => _current = value;
    }
}
