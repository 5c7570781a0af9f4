/*
 * Stores, reads and fingerprints note data attached to AutoCAD block references. A note lives as
 * an Xrecord under a fixed key in the block's extension dictionary: one text seal, then binary
 * chunks built by NoteCodec. Read and Write round-trip that record inside a transaction the caller
 * supplies, and Transform carries a NoteDraft's points, sizes, rotation and ink through a matrix.
 * Stamp and Seal reduce the block, its definition and its child entities to SHA-256 hex strings,
 * so two states can be compared. RequireWrite, Layer and Style check the database, layer and text
 * style before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Review.Annotations.Calculation;
using Alrato.CAD.Kit.Review.Annotations.Models;
using Alrato.CAD.Kit.Runtime;

namespace Alrato.CAD.Kit.Review.Annotations.Services;

internal static class NoteCad
{
    /// <summary>
    /// Dictionary key of the note Xrecord, shared by IsNote, Read, Write and Stamp.
    /// </summary>
    internal const string Key = "Alrato.CAD.Kit.Note";
    internal static Point3d Point(NotePoint p) => new(p.X, p.Y, p.Z);
    internal static NotePoint Point(Point3d p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Returns 64 uppercase hex characters: BitConverter renders the 32 digest bytes as "AB-CD-…",
    /// and removing the dashes leaves two characters per byte.
    /// </summary>
    internal static string Hash(string value)
    {
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
    }

    /// <summary>
    /// The handle is parsed as hex text, so "2A" means handle 42. A bad string, an unknown handle,
    /// or a null, erased or invalid id all raise the same exception.
    /// </summary>
    internal static Autodesk.AutoCAD.DatabaseServices.ObjectId Resolve(Autodesk.AutoCAD.DatabaseServices.Database db, string handle)
    {
        if (!long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h) ||
            !db.TryGetObjectId(new Handle(h), out var id) || id.IsNull || id.IsErased || !id.IsValid)
            throw new InvalidOperationException("批注已删除或不属于当前图纸。");
        return id;
    }

    /// <summary>
    /// Only the key's presence marks a block as a note; the record's contents are not checked here.
    /// </summary>
    internal static bool IsNote(BlockReference block, Transaction tr)
        => !block.ExtensionDictionary.IsNull && ((DBDictionary)tr.GetObject(block.ExtensionDictionary, OpenMode.ForRead)).Contains(Key);
    /// <summary>
    /// Needs an extension dictionary that holds Key, as IsNote confirms. Otherwise GetAt or
    /// GetObject fails before any data checks run. Element 0 must be the seal string. Every later
    /// element is a byte chunk, and the chunks are joined in stored order before decoding, so at
    /// least one chunk is required.
    /// </summary>
    internal static (NoteDraft Note, string Seal) Read(BlockReference block, Transaction tr)
    {
        var dict = (DBDictionary)tr.GetObject(block.ExtensionDictionary, OpenMode.ForRead);
        var xr = (Xrecord)tr.GetObject(dict.GetAt(Key), OpenMode.ForRead);
        using ResultBuffer? buffer = xr.Data;
        var values = buffer?.AsArray() ?? throw new InvalidDataException("批注记录为空。");
        if (values.Length < 2 || values[0].Value is not string seal) throw new InvalidDataException("批注记录头损坏。");
        using var stream = new MemoryStream();
        foreach (TypedValue item in values.Skip(1))
        {
            // One non-binary value, or one chunk longer than 127 bytes, rejects the whole record.
            if (item.Value is not byte[] data || data.Length > 127) throw new InvalidDataException("批注二进制分块损坏。");
            stream.Write(data, 0, data.Length);
        }
        return (NoteCodec.Decode(stream.ToArray()), seal);
    }

    /// <summary>
    /// Reuses the existing Xrecord or creates one, then replaces all of its data with the seal plus
    /// fresh chunks. When no dictionary exists yet, CreateExtensionDictionary needs the block open
    /// for write.
    /// </summary>
    internal static void Write(BlockReference block, Transaction tr, NoteDraft local, string seal)
    {
        if (block.ExtensionDictionary.IsNull) block.CreateExtensionDictionary();
        var dict = (DBDictionary)tr.GetObject(block.ExtensionDictionary, OpenMode.ForWrite);
        Xrecord xr;
        if (dict.Contains(Key)) xr = (Xrecord)tr.GetObject(dict.GetAt(Key), OpenMode.ForWrite);
        else { xr = new Xrecord(); dict.SetAt(Key, xr); tr.AddNewlyCreatedDBObject(xr, true); }
        // The seal goes first as text, which is the layout Read expects at index 0.
        var values = new List<TypedValue> { new((int)DxfCode.Text, seal) };
        values.AddRange(NoteCodec.Chunks(NoteCodec.Encode(local)).Select(data => new TypedValue((int)DxfCode.BinaryChunk, data)));
        using var buffer = new ResultBuffer(values.ToArray());
        xr.Data = buffer;
    }

    /// <summary>
    /// Maps every stored point through matrix and multiplies the three length options by scale. A
    /// null layer or color keeps the current value.
    /// </summary>
    internal static NoteDraft Transform(NoteDraft d, Matrix3d matrix, double scale, string? layer = null, int? color = null)
    {
        // The rotation is turned into a direction vector before transforming, so rotation and
        // mirroring in matrix reach the angle. With rotation 0, a 90° turn about Z gives (0,1,0)
        // and Atan2 yields π/2; mirroring X gives (-1,0) and π.
        Vector3d axis = new Vector3d(Math.Cos(d.Options.Rotation), Math.Sin(d.Options.Rotation), 0).TransformBy(matrix);
        byte[] ink = d.InkData;
        if (d.Kind == NoteKind.Ink && ink.Length > 0)
        {
            using var source = new MemoryStream(ink, false);
            var strokes = new StrokeCollection(source);
            // Only the images of the X and Y axes feed the ink matrix, and its offsets are zero.
            // Strokes are therefore rotated, scaled or sheared but not moved, and the Z components
            // are dropped. Passing true also transforms the stylus tip.
            Vector3d xv = Vector3d.XAxis.TransformBy(matrix), yv = Vector3d.YAxis.TransformBy(matrix);
            strokes.Transform(new System.Windows.Media.Matrix(xv.X, xv.Y, yv.X, yv.Y, 0, 0), true);
            using var target = new MemoryStream(); strokes.Save(target); ink = target.ToArray();
        }
        return d with
        {
            Options = d.Options with
            {
                Height = d.Options.Height * scale,
                SymbolSize = d.Options.SymbolSize * scale,
                ArcLength = d.Options.ArcLength * scale,
                Rotation = Math.Atan2(axis.Y, axis.X),
                Layer = layer ?? d.Options.Layer,
                Color = color ?? d.Options.Color
            },
            Boundary = d.Boundary.Select(p => Point(Point(p).TransformBy(matrix))).ToArray(),
            TextPosition = Point(Point(d.TextPosition).TransformBy(matrix)),
            InkData = ink,
            Strokes = d.Strokes.Select(s => s with { Contours = s.Contours.Select(c => c.Select(p => Point(Point(p).TransformBy(matrix))).ToArray()).ToArray() }).ToArray()
        };
    }
    /// <summary>
    /// Accepts only blocks whose normal is +Z, whose scales are all positive, and whose X and Y
    /// scales agree within 1e-8 × max(1, X). For example, X=2 and Y=2.00000001 differ by 1e-8,
    /// which is within 2e-8, so the block is accepted; a mirrored block with a negative scale is
    /// rejected.
    /// </summary>
    internal static bool Supported(BlockReference block)
    {
        Scale3d size = block.ScaleFactors;
        return block.Normal.IsEqualTo(Vector3d.ZAxis) && size.X > 0 && size.Y > 0 && size.Z > 0 &&
               Math.Abs(size.X - size.Y) <= 1e-8 * Math.Max(1, size.X);
    }

    /// <summary>
    /// Undo recording must be on, and no transaction may be open when this is called, because the
    /// writing code starts its own.
    /// </summary>
    internal static void RequireWrite(Autodesk.AutoCAD.DatabaseServices.Database db)
    {
        if (db is null || db.IsDisposed) throw new ArgumentException("图纸数据库不可用。");
        if (!db.UndoRecording) throw new InvalidOperationException("请先启用 CAD 撤销记录，再创建或编辑批注。");
        if (db.TransactionManager.NumberOfActiveTransactions != 0)
            throw new InvalidOperationException("批注写入服务拥有事务，请先结束调用方的外层事务。");
    }

    /// <summary>
    /// Creates the layer with default properties when it is missing, first upgrading the table to
    /// write. Any layer, new or old, must then be local, on, thawed and unlocked.
    /// </summary>
    internal static void Layer(Database db, Transaction tr, string name)
    {
        // false disallows a vertical bar in the name; an invalid name throws before anything is
        // created.
        SymbolUtilityServices.ValidateSymbolName(name, false);
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (!table.Has(name)) { table.UpgradeOpen(); var old = new LayerTableRecord { Name = name }; table.Add(old); tr.AddNewlyCreatedDBObject(old, true); }
        var layer = (LayerTableRecord)tr.GetObject(table[name], OpenMode.ForRead);
        if (layer.IsDependent || layer.IsLocked || layer.IsFrozen || layer.IsOff)
            throw new InvalidOperationException("批注图层须为本地图层，且已显示、解冻和解锁。");
    }

    /// <summary>
    /// Never creates a style. It returns the id of an existing local style that is not annotative,
    /// not a shape file, and has no fixed height.
    /// </summary>
    internal static ObjectId Style(Database db, Transaction tr, string name)
    {
        var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        if (!table.Has(name)) throw new InvalidOperationException("文字样式不存在，请重新选择。");
        var style = (TextStyleTableRecord)tr.GetObject(table[name], OpenMode.ForRead);
        if (style.IsDependent || style.IsShapeFile || style.Annotative == AnnotativeStates.True || style.TextSize != 0)
            throw new InvalidOperationException("请选择非注释性、非形文件、无固定字高的本地文字样式。");
        return style.ObjectId;
    }

    /// <summary>
    /// Concatenates the database pointer with the filed state of the block, its definition, its
    /// layer, each child (plus the style of each MText) and the note Xrecord, then hashes the
    /// result. A change to any of these changes the stamp. The block must already hold Key.
    /// </summary>
    internal static string Stamp(Database db, BlockReference block, Transaction tr)
    {
        // The unmanaged pointer ties the stamp to this in-memory database, so the same drawing
        // opened again yields a different stamp.
        var value = new StringBuilder().Append((long)db.UnmanagedObject).Append(StoredStateFiler.Read(block));
        var definition = (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead);
        value.Append(StoredStateFiler.Read(definition));
        value.Append(StoredStateFiler.Read(tr.GetObject(block.LayerId, OpenMode.ForRead)));
        foreach (ObjectId id in definition)
        {
            DBObject obj = tr.GetObject(id, OpenMode.ForRead);
            value.Append(StoredStateFiler.Read(obj));
            if (obj is MText text) value.Append(StoredStateFiler.Read(tr.GetObject(text.TextStyleId, OpenMode.ForRead)));
        }
        var dict = (DBDictionary)tr.GetObject(block.ExtensionDictionary, OpenMode.ForRead);
        value.Append(StoredStateFiler.Read(tr.GetObject(dict.GetAt(Key), OpenMode.ForRead)));
        return Hash(value.ToString());
    }

    /// <summary>
    /// Fingerprints the definition's children field by field. legacy drops the origin, definition
    /// flags and the newer per-entity fields, and returns the hash without the "2:" prefix. Xdata
    /// or an extension dictionary on the definition or on any child, an unsupported entity type, or
    /// a non-polyline hatch loop throws instead of hashing.
    /// </summary>
    internal static string Seal(BlockTableRecord definition, Transaction tr, bool legacy = false)
    {
        using ResultBuffer? data = definition.XData;
        if (!definition.ExtensionDictionary.IsNull || data is not null)
            throw new InvalidOperationException("批注定义含外部元数据，停止重建以保留原数据。");
        var value = new StringBuilder();
        if (!legacy)
        {
            PutPoint(definition.Origin);
            value.Append(definition.Explodable).Append(':').Append((int)definition.BlockScaling).Append(':').Append((int)definition.Units);
        }
        foreach (ObjectId id in definition)
        {
            var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
            using ResultBuffer? childData = entity.XData;
            if (!entity.ExtensionDictionary.IsNull || childData is not null)
                throw new InvalidOperationException("批注内部图元含外部扩展数据，保留原对象并停止重建。");
            // Recorded for every child: type name, color index and RGB, layer and visibility.
            value.Append(entity.GetType().Name).Append(':')
                .Append(entity.ColorIndex).Append(':').Append(entity.Color.Red).Append(':').Append(entity.Color.Green).Append(':').Append(entity.Color.Blue).Append(':')
                .Append(entity.Layer).Append(':').Append(entity.Visible).Append(':');
            if (!legacy)
            {
                value.Append((int)entity.LineWeight).Append(':').Append(entity.Linetype).Append(':');
                Put(entity.LinetypeScale);
                var transparency = entity.Transparency;
                value.Append(transparency.IsByAlpha).Append(':').Append(transparency.IsByBlock).Append(':')
                    .Append(transparency.IsByLayer).Append(':').Append(transparency.IsByAlpha ? transparency.Alpha : 0);
            }
            switch (entity)
            {
                case Polyline line:
                    if (!legacy) Put(line.Thickness);
                    // The normal vector goes through PutPoint only to reuse the three-number
                    // encoding.
                    Put(line.Elevation); PutPoint(new Point3d(line.Normal.X, line.Normal.Y, line.Normal.Z)); value.Append(line.Closed);
                    for (int i = 0; i < line.NumberOfVertices; i++) { PutPoint(line.GetPoint3dAt(i)); Put(line.GetBulgeAt(i)); Put(line.GetStartWidthAt(i)); Put(line.GetEndWidthAt(i)); }
                    break;
                case Line segment:
                    PutPoint(segment.StartPoint); PutPoint(segment.EndPoint);
                    if (!legacy)
                    {
                        PutPoint(new Point3d(segment.Normal.X, segment.Normal.Y, segment.Normal.Z));
                        Put(segment.Thickness);
                    }
                    break;
                case Circle circle:
                    PutPoint(circle.Center); Put(circle.Radius);
                    if (!legacy)
                    {
                        PutPoint(new Point3d(circle.Normal.X, circle.Normal.Y, circle.Normal.Z));
                        Put(circle.Thickness);
                    }
                    break;
                case MText text:
                    value.Append(text.Contents).Append('|'); PutPoint(text.Location); Put(text.TextHeight); Put(text.Rotation); Put(text.Width); value.Append((int)text.Attachment);
                    if (!legacy)
                    {
                        PutPoint(new Point3d(text.Normal.X, text.Normal.Y, text.Normal.Z));
                        Put(text.LineSpacingFactor); value.Append((int)text.LineSpacingStyle).Append(':').Append(text.BackgroundFill);
                        if (text.BackgroundFill) { value.Append(':').Append(text.UseBackgroundColor); Put(text.BackgroundScaleFactor); }
                    }
                    break;
                case Hatch hatch:
                    value.Append(hatch.PatternName).Append(':').Append(hatch.NumberOfLoops); Put(hatch.Elevation);
                    if (!legacy)
                    {
                        PutPoint(new Point3d(hatch.Normal.X, hatch.Normal.Y, hatch.Normal.Z));
                        value.Append((int)hatch.HatchStyle).Append(':').Append(hatch.Associative); Put(hatch.PatternScale); Put(hatch.PatternAngle);
                    }
                    for (int loop = 0; loop < hatch.NumberOfLoops; loop++)
                    {
                        HatchLoop boundary = hatch.GetLoopAt(loop);
                        // Each hatch loop must be a polyline, so its vertices and bulges can be
                        // read directly.
                        if (!boundary.IsPolyline) throw new InvalidOperationException("笔迹填充轮廓已改变。");
                        foreach (BulgeVertex vertex in boundary.Polyline) { Put(vertex.Vertex.X); Put(vertex.Vertex.Y); Put(vertex.Bulge); }
                    }
                    break;
                default:
                    throw new InvalidOperationException("批注内部出现不支持的图元，保留原对象并停止重建。");
            }
        }
        // The "2:" prefix keeps current seals from ever matching legacy ones.
        return (legacy ? "" : "2:") + Hash(value.ToString());

        // "R" with invariant culture gives the same text for the same double in any locale. The
        // ';' keeps neighbours apart, so 1 then 23 ("1;23;") never matches 12 then 3 ("12;3;").
        void Put(double n) => value.Append(n.ToString("R", CultureInfo.InvariantCulture)).Append(';');
        void PutPoint(Point3d p) { Put(p.X); Put(p.Y); Put(p.Z); }
    }
}
