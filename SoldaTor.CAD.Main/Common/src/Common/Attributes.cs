namespace SoldaTor.CAD.Common.Attributes
{
    /// <summary>
    /// Command-line keyword of an enum value: Key is what the user types, Name what is shown.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Enum)]
    public sealed class KeywordAttribute : Attribute
    {
        public KeywordAttribute(string key, string name)
        {
            Key = key;
            Name = name;
        }

        public string Key { get; }
        public string Name { get; }
    }
}
