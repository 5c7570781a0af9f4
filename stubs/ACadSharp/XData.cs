// Stand-in for ACadSharp (not served): extended data (groups 1001..1071) as DwgPreview.AlbeDor reads it
// from text styles; only string records (1000) are kept, the only kind it reads.
using System.Collections.Generic;
using ACadSharp.Tables;

namespace ACadSharp.XData
{
    /// <summary>The extended data of one object, by application.</summary>
    public sealed class ExtendedDataDictionary : IEnumerable<KeyValuePair<AppId, ExtendedData>>
    {
        private readonly List<KeyValuePair<AppId, ExtendedData>> items = new List<KeyValuePair<AppId, ExtendedData>>();

        internal void Add(AppId app, ExtendedData data) => items.Add(new KeyValuePair<AppId, ExtendedData>(app, data));

        public IEnumerator<KeyValuePair<AppId, ExtendedData>> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The records one application stored (after a 1001 group).</summary>
    public sealed class ExtendedData
    {
        public List<ExtendedDataRecord> Records { get; } = new List<ExtendedDataRecord>();
    }

    public abstract class ExtendedDataRecord
    {
    }

    /// <summary>A 1000 group.</summary>
    public sealed class ExtendedDataString : ExtendedDataRecord
    {
        internal ExtendedDataString(string value) => Value = value;

        public string Value { get; }
    }
}
