namespace System.Runtime.CompilerServices;

/// <summary>
/// Attribute used to mark a type as required for a compiler lowering use case
/// </summary>
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class CompilerLoweringPreserveAttribute : Attribute
{
    /// <summary>
    /// Takes no arguments; only marks the class it is applied to.
    /// </summary>
    public CompilerLoweringPreserveAttribute()
    {
    }
}
