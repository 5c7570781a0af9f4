namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Marks the local shim types so they stay internal to this assembly.
    /// </summary>
    internal sealed partial class EmbeddedAttribute : System.Attribute
    {
    }
}
