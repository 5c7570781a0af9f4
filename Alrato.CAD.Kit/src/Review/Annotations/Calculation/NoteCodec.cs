/*
 * Serializes a NoteDraft into a versioned little-endian binary record and reads it back. Decode
 * reads the fields in exactly the order Encode writes them, so any layout change must be made in
 * both. Decode accepts versions 1 and 2, checks every length prefix against the bytes left in the
 * buffer, and rejects unknown kinds and trailing data. Freeze round-trips a draft through both
 * methods, and Chunks cuts an encoded record into fixed-size pieces.
 */
using System.IO;
using System.Text;
using Alrato.CAD.Kit.Review.Annotations.Models;

namespace Alrato.CAD.Kit.Review.Annotations.Calculation;

public static class NoteCodec
{
    private const int Signature = 1178816065;
    private const int Version = 2;
    public const int MaxBlobBytes = 128 * 1024 * 1024;
    /// <summary>
    /// Size of every piece Chunks returns except the last, which holds the remainder.
    /// </summary>
    public const int ChunkSize = 127;
    public static byte[] Encode(NoteDraft d)
    {
        using var m = new MemoryStream();
        using var w = new BinaryWriter(m, Encoding.UTF8, true);
        // Strings are written length-prefixed in UTF-8, so Decode needs no terminators.
        w.Write(Signature); w.Write(Version); w.Write((int)d.Kind); w.Write(d.Text);
        var o = d.Options; w.Write(o.Layer); w.Write(o.TextStyle); w.Write(o.Height); w.Write(o.SymbolSize); w.Write(o.ArcLength); w.Write(o.Color); w.Write(o.CloudBorder); w.Write(o.Rotation);
        Points(w, d.Boundary); Point(w, d.TextPosition); w.Write(d.Attachments.Length);
        foreach (var a in d.Attachments) { w.Write(a.Name); w.Write(a.Description); w.Write(a.MediaType); Blob(w, a.Bytes); }
        Blob(w, d.InkData); w.Write(d.Strokes.Length);
        // Opacity follows the colour; Decode reads it only for version 2 and later and uses 255
        // for version 1 records.
        foreach (var s in d.Strokes) { w.Write(s.Rgb); w.Write(s.Opacity); w.Write(s.Contours.Length); foreach (var c in s.Contours) Points(w, c); }
        w.Flush(); return m.ToArray();
    }
    public static NoteDraft Decode(byte[] data)
    {
        using var m = new MemoryStream(data, false); using var r = new BinaryReader(m, Encoding.UTF8, true);
        if (r.ReadInt32() != Signature) throw new NotSupportedException("批注格式或版本不受支持。");
        var version = r.ReadInt32(); if (version is not 1 and not Version) throw new NotSupportedException("批注格式或版本不受支持。");
        // A cast accepts any int, so IsDefined is the step that rejects unknown kinds.
        NoteKind k = (NoteKind)r.ReadInt32(); if (!Enum.IsDefined(k.GetType(), k)) throw new InvalidDataException("批注类型损坏。");
        var t = r.ReadString();
        var op = new NoteOptions(r.ReadString(), r.ReadString(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadInt32(), r.ReadBoolean(), r.ReadDouble()); var b = Points(r); var p = Point(r);
        var atts = new NoteAttachment[Count(r)]; for (int i = 0; i < atts.Length; i++) atts[i] = new(r.ReadString(), r.ReadString(), r.ReadString(), Blob(r));
        var ink = Blob(r); var strokes = new NoteStroke[Count(r)];
        for (int i = 0; i < strokes.Length; i++) { var rgb = r.ReadInt32(); var opacity = version >= 2 ? r.ReadByte() : (byte)255; var cs = new NotePoint[Count(r)][]; for (int j = 0; j < cs.Length; j++) cs[j] = Points(r); strokes[i] = new(cs, rgb, opacity); }
        // Every byte must be consumed; leftover bytes mean the layout does not match.
        if (m.Position != m.Length) throw new InvalidDataException("批注包含无法识别的尾部数据。");
        return new(k, t, op, b, p, atts, ink, strokes);
    }
    /// <summary>
    /// Round-trips through the binary form, so the result is built from freshly decoded arrays, and
    /// an oversized blob throws here.
    /// </summary>
    public static NoteDraft Freeze(NoteDraft draft) => Decode(Encode(draft));
    /// <summary>
    /// Example: 300 bytes give 2 full pieces of 127 plus one of 46, so 3 in all; an empty array
    /// gives none.
    /// </summary>
    public static byte[][] Chunks(byte[] bytes) { int n = bytes.Length / ChunkSize + (bytes.Length % ChunkSize == 0 ? 0 : 1); var res = new byte[n][]; for (int i = 0; i < n; i++) { int s = i * ChunkSize; res[i] = new byte[Math.Min(ChunkSize, bytes.Length - s)]; Buffer.BlockCopy(bytes, s, res[i], 0, res[i].Length); } return res; }
    /// <summary>
    /// Each element takes at least one byte, so a count above the remaining length must be corrupt;
    /// this stops huge allocations before any element is read.
    /// </summary>
    private static int Count(BinaryReader r) { var n = r.ReadInt32(); if (n < 0 || n > 20_000 || n > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("批注集合长度损坏。"); return n; }
    private static void Point(BinaryWriter w, NotePoint p) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
    private static NotePoint Point(BinaryReader r) => new(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
    private static void Points(BinaryWriter w, NotePoint[] p) { w.Write(p.Length); foreach (var n in p) Point(w, n); }
    private static NotePoint[] Points(BinaryReader r) { var p = new NotePoint[Count(r)]; for (int i = 0; i < p.Length; i++) p[i] = Point(r); return p; }
    private static void Blob(BinaryWriter w, byte[] data) { if (data.Length > MaxBlobBytes) throw new ArgumentException("单项附件或笔迹超过 128 MiB，请缩小后重试。"); w.Write(data.Length); w.Write(data); }
    /// <summary>
    /// Both limits are checked before allocating; a short read still throws.
    /// </summary>
    private static byte[] Blob(BinaryReader r) { var n = r.ReadInt32(); if (n < 0 || n > MaxBlobBytes || n > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("附件长度损坏。"); var b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return b; }
}
