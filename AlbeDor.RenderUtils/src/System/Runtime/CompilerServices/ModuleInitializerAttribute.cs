namespace System.Runtime.CompilerServices;

/// <summary>
/// Used to indicate to the compiler that a method should be called
/// in its containing module's initializer.
/// </summary>
/// <remarks>
/// When one or more valid methods are annotated with this attribute, the compiler will emit
/// a module initializer which calls each of the annotated methods.
///
/// Annotated methods must be <c>static</c>, parameterless, non-generic, and return <c>void</c>.
/// Further, they must be either <c>internal</c> or <c>public</c>, and be defined in either
/// a <c>public</c> or <c>internal</c> type.
///
/// Modules may have at most one module initializer.
/// The compiler is free to call the attributed methods in any order.
/// </remarks>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class ModuleInitializerAttribute : Attribute
{
    /// <summary>
    /// Creates new ModuleInitializerAttribute instance.
    /// </summary>
    public ModuleInitializerAttribute()
    {
    }
}
