namespace System.Runtime.CompilerServices;

/// <summary>
/// Specifies the priority of a member in overload resolution.
/// </summary>
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
[AttributeUsage(
    AttributeTargets.Constructor |
        AttributeTargets.Method |
        AttributeTargets.Property,
    AllowMultiple = false,
    Inherited = false)]
internal sealed class OverloadResolutionPriorityAttribute : Attribute
{
    /// <summary>
    /// Creates new OverloadResolutionPriorityAttribute instance.
    /// </summary>
    public OverloadResolutionPriorityAttribute(int priority)
    {
        // Higher values win when several overloads would otherwise be equally good.
        Priority = priority;
    }

    public int Priority { get; }
}
