/*
 * A write-only DwgFiler that turns the data an object files out into one text record, so that two
 * snapshots of the same object can be compared as plain strings. Each value is appended as kind,
 * length and value. Identity values such as handles, native addresses, owner ids and optionally 3D
 * positions are swapped for fixed labels, so the text does not change with them. Owned ids are
 * collected into OwnedIds, and byte data that follows a hard pointer to a listed extended-data
 * application is masked. Every read method and Seek throw NotSupportedException.
 * NormalizeReferencePosition, CanonicalIds and ExtendedDataApplications only affect writes made
 * after they are set.
 */
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Alrato.CAD.Kit.Blocks.BasePoint.Services;
internal sealed class BasePointStateFiler : DwgFiler
{
    /// <summary>
    /// Ids that stand for the object being filed: Id writes "owner" for these, as it does for a
    /// null id.
    /// </summary>
    private readonly HashSet<ObjectId> _ownership;
    private readonly StringBuilder _data = new();
    /// <summary>
    /// Set by every hard-pointer write and kept until the next one, so all bytes and chunks written
    /// in between are masked or all are encoded.
    /// </summary>
    private bool _extendedData;
    internal List<Point3d> ReferencePositions { get; } = [];
    internal List<ObjectId> OwnedIds { get; } = [];
    public override ErrorStatus FilerStatus { get; set; } = ErrorStatus.OK;
    internal BasePointStateFiler(params ObjectId[] ownership) =>
        _ownership = new(ownership);
    internal string Data => _data.ToString();
    internal bool NormalizeReferencePosition { get; set; }
    internal int Point3dWrites { get; private set; }
    internal IReadOnlyDictionary<ObjectId, string>? CanonicalIds { get; set; }
    internal HashSet<ObjectId>? ExtendedDataApplications { get; set; }
    public override long Position => _data.Length;
    public override FilerType FilerType => FilerType.CopyFiler;
    public override void ResetFilerStatus() => FilerStatus = ErrorStatus.OK;
    /// <summary>
    /// Example: Put("i32", "42") appends "i32:2:42;". The length prefix keeps a value that contains
    /// ':' or ';' from merging with the next entry.
    /// </summary>
    private void Put(string kind, string value) =>
        _data.Append(kind).Append(':').Append(value.Length).Append(':').Append(value).Append(';');
    /// <summary>
    /// Uses the invariant culture so the text does not depend on the machine's locale; a bool
    /// becomes "True" or "False".
    /// </summary>
    private void Number(string kind, object value) => Put(kind, Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
    /// <summary>
    /// The "R" round-trip format gives doubles that differ in any bit different text, so small
    /// changes still alter the record.
    /// </summary>
    private void Real(string kind, double value) => Put(kind, value.ToString("R", CultureInfo.InvariantCulture));
    private void Id(string kind, ObjectId value)
    {
        string? label;
        // Precedence: a null or owned id gives "owner", then a CanonicalIds label if one is
        // present, otherwise the handle text.
        Put(kind, value.IsNull || _ownership.Contains(value) ? "owner" : CanonicalIds is not null && CanonicalIds.TryGetValue(value, out label) ? label : value.Handle.ToString());
    }
    /// <summary>
    /// The owned id itself is not written; only its slot is marked, so the record does not depend
    /// on child handles, while OwnedIds keeps the ids in filing order.
    /// </summary>
    public override void WriteHardOwnershipId(ObjectId value) { if (!value.IsNull) OwnedIds.Add(value); Put("hard-owner", "collection"); }
    public override void WriteSoftOwnershipId(ObjectId value) { if (!value.IsNull) OwnedIds.Add(value); Put("soft-owner", "collection"); }
    /// <summary>
    /// The flag is updated before the id is written, so the bytes that follow this pointer see the
    /// new value.
    /// </summary>
    public override void WriteHardPointerId(ObjectId value) { _extendedData = ExtendedDataApplications?.Contains(value) == true; Id("hard-pointer", value); }
    public override void WriteSoftPointerId(ObjectId value) => Id("soft-pointer", value);
    public override void WriteString(string value) => Put("string", value ?? "");
    /// <summary>
    /// Every handle gives the same entry, so the object's own handle does not affect the
    /// comparison.
    /// </summary>
    public override void WriteHandle(Handle handle) => Put("handle", "identity");
    public override void WriteInt64(long value) => Number("i64", value);
    public override void WriteInt32(int value) => Number("i32", value);
    public override void WriteInt16(short value) => Number("i16", value);
    public override void WriteUInt64(ulong value) => Number("u64", value);
    public override void WriteUInt32(uint value) => Number("u32", value);
    public override void WriteUInt16(ushort value) => Number("u16", value);
    public override void WriteByte(byte value) => Number("byte", value);
    public override void WriteBoolean(bool value) => Number("bool", value);
    public override void WriteDouble(double value) => Real("double", value);
    public override void WritePoint2d(Point2d value) { Real("p2x", value.X); Real("p2y", value.Y); }
    public override void WritePoint3d(Point3d value)
    {
        // Counted on both paths, so callers can see how many positions were filed even when they
        // were diverted.
        Point3dWrites++;
        // When normalizing, the raw point goes to ReferencePositions for a separate check, and the
        // record only holds a fixed marker.
        if (NormalizeReferencePosition) { ReferencePositions.Add(value); Put("reference-position", "checked-in-wcs"); return; }
        Real("p3x", value.X); Real("p3y", value.Y); Real("p3z", value.Z);
    }
    public override void WriteVector2d(Vector2d value) { Real("v2x", value.X); Real("v2y", value.Y); }
    public override void WriteVector3d(Vector3d value) { Real("v3x", value.X); Real("v3y", value.Y); Real("v3z", value.Z); }
    public override void WriteScale3d(Scale3d value) { Real("sx", value.X); Real("sy", value.Y); Real("sz", value.Z); }
    /// <summary>
    /// Bytes under an extended-data pointer are replaced by a marker; all other bytes are stored as
    /// Base64.
    /// </summary>
    public override void WriteBytes(byte[] value) => Put("bytes", _extendedData ? "checked-separately" : Convert.ToBase64String(value));
    public override void WriteBinaryChunk(byte[] chunk) => Put("chunk", _extendedData ? "checked-separately" : Convert.ToBase64String(chunk));
    /// <summary>
    /// Native addresses vary from run to run, so only a constant is recorded.
    /// </summary>
    public override void WriteAddress(nint value) => Put("address", "native-runtime");
    /// <summary>
    /// Objects whose filing seeks cannot be captured by this filer.
    /// </summary>
    public override void Seek(long offset, int method) => throw new NotSupportedException("该实体需要可定位的原生文件流，首版不能证明状态保持。");
    /// <summary>
    /// Shared exception for all read overrides.
    /// </summary>
    private static NotSupportedException ReadOnly() => new("状态快照只支持写出。");
    public override ObjectId ReadHardOwnershipId() => throw ReadOnly();
    public override ObjectId ReadSoftOwnershipId() => throw ReadOnly();
    public override ObjectId ReadHardPointerId() => throw ReadOnly();
    public override ObjectId ReadSoftPointerId() => throw ReadOnly();
    public override string ReadString() => throw ReadOnly();
    public override Handle ReadHandle() => throw ReadOnly();
    public override long ReadInt64() => throw ReadOnly();
    public override int ReadInt32() => throw ReadOnly();
    public override short ReadInt16() => throw ReadOnly();
    public override ulong ReadUInt64() => throw ReadOnly();
    public override uint ReadUInt32() => throw ReadOnly();
    public override ushort ReadUInt16() => throw ReadOnly();
    public override byte ReadByte() => throw ReadOnly();
    public override bool ReadBoolean() => throw ReadOnly();
    public override double ReadDouble() => throw ReadOnly();
    public override Point2d ReadPoint2d() => throw ReadOnly();
    public override Point3d ReadPoint3d() => throw ReadOnly();
    public override Vector2d ReadVector2d() => throw ReadOnly();
    public override Vector3d ReadVector3d() => throw ReadOnly();
    public override Scale3d ReadScale3d() => throw ReadOnly();
    public override void ReadBytes(byte[] value) => throw ReadOnly();
    public override byte[] ReadBinaryChunk() => throw ReadOnly();
    public override nint ReadAddress() => throw ReadOnly();
}
