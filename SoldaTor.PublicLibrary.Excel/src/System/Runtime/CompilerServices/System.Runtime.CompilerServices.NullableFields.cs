namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The fields of the two nullable-metadata attributes whose constructors are declared in the
    /// neighbouring partial files.
    /// </summary>
    internal sealed partial class NullableAttribute
    {
        public readonly byte[] NullableFlags;
    }

    internal sealed partial class NullableContextAttribute
    {
        public readonly byte Flag;
    }
}
