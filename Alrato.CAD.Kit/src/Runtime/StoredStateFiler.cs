/*
 * Captures what a DBObject writes through DwgOut as text, turning each write call into a
 * length-prefixed entry. It supports no reading or seeking. Read returns the raw text, while
 * ReadReferences and ReadOwned return the object ids met along the way. Canonical rewrites ids,
 * handles and native addresses, so that equal content gives equal text across different ids. Each
 * entry point runs one DwgOut on a new filer and throws if the filer status is not OK afterwards.
 */
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Alrato.CAD.Kit.Runtime;

/// <summary>将对象的 DWG 输出完整序列化为文本，并收集其引用与所有权对象。</summary>
sealed class StoredStateFiler : DwgFiler {
    /// <summary>
    /// Holds entries of the form kind:length:value; in the order DwgOut writes them.
    /// </summary>
    readonly StringBuilder _data = new();
    /// <summary>
    /// Ids from all four id writes go to _references, and only hard and soft ownership ids also go
    /// to _owned. Null ids are left out, and repeats are kept once.
    /// </summary>
    readonly HashSet<ObjectId> _references = [], _owned = [];
    /// <summary>
    /// Null except in Canonical; when set, ids are written as their mapped labels.
    /// </summary>
    IReadOnlyDictionary<ObjectId, string>? _canonical;
    /// <summary>
    /// Matters only in canonical mode: when true, WriteHandle writes a fixed word in place of the
    /// handle.
    /// </summary>
    bool _normalizeHandles = true;
    public override long Position => _data.Length;
    public override FilerType FilerType => FilerType.CopyFiler;
    public override ErrorStatus FilerStatus { get; set; } = Autodesk.AutoCAD.Runtime.ErrorStatus.OK;
    internal static string Read(DBObject value) {
        using var filer = new StoredStateFiler();
        value.DwgOut(filer);
        if (filer.FilerStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.OK) throw new InvalidOperationException("无法读取对象完整状态：" + value.Handle);
        return filer._data.ToString();
    }
    internal static IReadOnlyCollection<ObjectId> ReadReferences(DBObject value) {
        using var filer = new StoredStateFiler();
        value.DwgOut(filer); if (filer.FilerStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.OK) throw new InvalidOperationException("无法读取依赖闭包。"); return filer._references;
    }
    internal static IReadOnlyCollection<ObjectId> ReadOwned(DBObject value) {
        using var filer = new StoredStateFiler();
        value.DwgOut(filer); if (filer.FilerStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.OK) throw new InvalidOperationException("无法读取对象所有权闭包。"); return filer._owned;
    }
    public override void ResetFilerStatus() => FilerStatus = Autodesk.AutoCAD.Runtime.ErrorStatus.OK;
    /// <summary>
    /// The length prefix keeps a value's own ':' or ';' from being taken as an entry end; for
    /// example, Add("S", "a;b") writes S:3:a;b;.
    /// </summary>
    void Add(string kind, string value) => _data.Append(kind).Append(':').Append(value.Length).Append(':').Append(value).Append(';');
    /// <summary>
    /// Passing normalizeHandles as false keeps handle values in the text while ids are still
    /// mapped.
    /// </summary>
    internal static string Canonical(DBObject value, IReadOnlyDictionary<ObjectId, string> ids, bool normalizeHandles = true) {
        using var filer = new StoredStateFiler { _canonical = ids, _normalizeHandles = normalizeHandles };
        value.DwgOut(filer);
        if (filer.FilerStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.OK) throw new InvalidOperationException("克隆对象状态读取不完整。");
        return filer._data.ToString();
    }
    /// <summary>
    /// The round-trip format with the invariant culture keeps the exact double and the same decimal
    /// point on any locale.
    /// </summary>
    void Number(string kind, double value) => Add(kind, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    void Reference(string kind, ObjectId value) {
        // For example, when ids maps an id to "A1", a hard pointer to it is written as HP:2:A1;
        // whatever its handle. An id missing from the map falls back to its handle text, and a
        // null id is written as null.
        Add(kind, _canonical is null ? value.ToString() : value.IsNull ? "null" : _canonical.TryGetValue(value, out var canonical) ? canonical : value.Handle.ToString());
        // References are collected in every mode, although only ReadReferences returns them.
        if (!value.IsNull) _references.Add(value);
    }
    public override void WriteHardOwnershipId(ObjectId value) { Reference("HO", value); if (!value.IsNull) _owned.Add(value); }
    public override void WriteSoftOwnershipId(ObjectId value) { Reference("SO", value); if (!value.IsNull) _owned.Add(value); }
    public override void WriteHardPointerId(ObjectId value) => Reference("HP", value);
    public override void WriteSoftPointerId(ObjectId value) => Reference("SP", value);
    /// <summary>
    /// A null string is written like an empty one, as S:0:;.
    /// </summary>
    public override void WriteString(string value) => Add("S", value ?? "");
    /// <summary>
    /// With normalization in canonical mode, every handle is written as the word identity, so
    /// objects that differ only in handle give the same text.
    /// </summary>
    public override void WriteHandle(Handle handle) => Add("H", _canonical is not null && _normalizeHandles ? "identity" : handle.ToString());
    public override void WriteInt64(long value) => Add("I64", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteInt32(int value) => Add("I32", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteInt16(short value) => Add("I16", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteUInt64(ulong value) => Add("U64", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteUInt32(uint value) => Add("U32", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteUInt16(ushort value) => Add("U16", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteByte(byte value) => Add("B", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public override void WriteBoolean(bool value) => Add("Bool", value ? "1" : "0");
    public override void WriteDouble(double value) => Number("D", value);
    /// <summary>
    /// Each component is its own entry, so a 3D point gives three entries: PX, PY and PZ.
    /// </summary>
    public override void WritePoint2d(Point2d value) { Number("PX", value.X); Number("PY", value.Y); }
    public override void WritePoint3d(Point3d value) { Number("PX", value.X); Number("PY", value.Y); Number("PZ", value.Z); }
    public override void WriteVector2d(Vector2d value) { Number("VX", value.X); Number("VY", value.Y); }
    public override void WriteVector3d(Vector3d value) { Number("VX", value.X); Number("VY", value.Y); Number("VZ", value.Z); }
    public override void WriteScale3d(Scale3d value) { Number("SX", value.X); Number("SY", value.Y); Number("SZ", value.Z); }
    /// <summary>
    /// Byte data is stored as Base64, so any bytes fit in the text.
    /// </summary>
    public override void WriteBytes(byte[] value) => Add("Bytes", Convert.ToBase64String(value));
    public override void WriteBinaryChunk(byte[] chunk) => Add("Chunk", Convert.ToBase64String(chunk));
    /// <summary>
    /// A native address says nothing about content, so canonical mode writes a fixed word in its
    /// place.
    /// </summary>
    public override void WriteAddress(nint value) => Add("Address", _canonical is null ? value.ToString() : "native-runtime");
    /// <summary>
    /// The filer is write-only, so every read override throws NotSupportedException.
    /// </summary>
    public override ObjectId ReadHardOwnershipId() => throw new NotSupportedException();
    public override ObjectId ReadSoftOwnershipId() => throw new NotSupportedException();
    public override ObjectId ReadHardPointerId() => throw new NotSupportedException();
    public override ObjectId ReadSoftPointerId() => throw new NotSupportedException();
    public override string ReadString() => throw new NotSupportedException();
    public override Handle ReadHandle() => throw new NotSupportedException();
    public override long ReadInt64() => throw new NotSupportedException();
    public override int ReadInt32() => throw new NotSupportedException();
    public override short ReadInt16() => throw new NotSupportedException();
    public override ulong ReadUInt64() => throw new NotSupportedException();
    public override uint ReadUInt32() => throw new NotSupportedException();
    public override ushort ReadUInt16() => throw new NotSupportedException();
    public override byte ReadByte() => throw new NotSupportedException();
    public override bool ReadBoolean() => throw new NotSupportedException();
    public override double ReadDouble() => throw new NotSupportedException();
    public override Point2d ReadPoint2d() => throw new NotSupportedException();
    public override Point3d ReadPoint3d() => throw new NotSupportedException();
    public override Vector2d ReadVector2d() => throw new NotSupportedException();
    public override Vector3d ReadVector3d() => throw new NotSupportedException();
    public override Scale3d ReadScale3d() => throw new NotSupportedException();
    public override void ReadBytes(byte[] value) => throw new NotSupportedException();
    public override byte[] ReadBinaryChunk() => throw new NotSupportedException();
    public override nint ReadAddress() => throw new NotSupportedException();
    public override void Seek(long offset, int method) => throw new NotSupportedException();
}
