/*
 * Builds previews for merging several texts into one, splitting a single-line DBText in two, and
 * suggesting where to split it from a picked world point. Each Prepare method opens a
 * TextEditingBatch, reads and checks the rows, queues changes on the batch and returns the Finish
 * result, which Apply later hands to TextEditingCad.Apply. The split path measures text geometry
 * with the private helpers: EnsureFont gates the style, MeasureAdvance gives the width of a
 * prefix, and ReadingAxis with TailPosition turn that width into a world point.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Text.Editing.Models;

namespace Alrato.CAD.Kit.Text.Editing.Services;

public sealed class TextCompositionService
{
    /// <summary>合并为 anchor 身份；所有 source 在同一批次中删除。</summary>
    public TextEditingPreview PrepareJoin(Database database, ObjectId anchor, IEnumerable<ObjectId> sources,
        string separator = "", CancellationToken token = default)
    {
        if (sources is null) throw new ArgumentNullException(nameof(sources));
        using var batch = new TextEditingBatch(database, token);
        var main = batch.Read(anchor); batch.Require(main);
        // The attribute check comes after Require on the anchor; sources are only checked later,
        // after the anchor has passed.
        if (batch.Transaction.GetObject(anchor, OpenMode.ForRead) is AttributeReference)
            throw new NotSupportedException("属性引用不能作为合并主对象。");
        var src = sources.ToArray();
        // Distinct uses ObjectId equality, so listing the same source twice fails here rather than
        // being queued for deletion twice.
        if (src.Length == 0 || src.Distinct().Count() != src.Length || src.Contains(anchor)) throw new ArgumentException("来源不能为空、重复或包含主对象。", nameof(sources));
        var rows = src.Select(batch.Read).ToArray();
        // Every source must pass Require and NoMetadata before any change is queued, so one bad
        // source rejects the whole merge.
        foreach (var row in rows) { batch.Require(row); TextEditingCad.NoMetadata((Entity)batch.Transaction.GetObject(row.Id, OpenMode.ForRead)); }
        string merged = Alrato.CAD.Kit.Text.Editing.Calculation.TextContentRules.Join(main.Content,
            rows.Select(row => row.Content), separator);
        batch.Add(main, merged, null, "合并内容及局部格式；保留主对象身份/有效锚点");
        foreach (var row in rows) batch.Delete(row);
        return batch.Finish("合并文字（删除来源）");
    }

    /// <summary>把 DBText 前段保留为原对象，后段作为一个真实新增对象插在后方。</summary>
    public TextEditingPreview PrepareBreak(Database database, ObjectId id, int rawOffset, CancellationToken token = default)
    {
        using var batch = new TextEditingBatch(database, token);
        var row = batch.Read(id); batch.Require(row);
        var dbo = batch.Transaction.GetObject(id, OpenMode.ForRead);
        // An exact type test rather than "is DBText", because AttributeReference and
        // AttributeDefinition derive from DBText and would otherwise pass.
        if (dbo.GetType() != typeof(DBText)) throw new NotSupportedException("只打断普通 DBText，不拆分多行文字或属性。");
        var text = (DBText)dbo; TextEditingCad.NoMetadata(text); EnsureFont(database, batch.Transaction, text);
        if (text.IsMirroredInX || text.IsMirroredInY || text.Oblique != 0)
            throw new NotSupportedException("镜像和倾斜文字的打断定位尚未验证，请使用普通文字样例。");
        // Only offsets listed by BreakOffsets are accepted, so the same rule decides both what
        // SuggestBreakOffset can return and what is allowed here.
        if (!Alrato.CAD.Kit.Text.Editing.Calculation.TextContentRules.BreakOffsets(row.Content.Raw).Contains(rawOffset))
            throw new ArgumentException("打断必须位于安全字符边界，不能切开控制序列或 Unicode 文本元素。");
        // For example, Raw "AB12" with rawOffset 2 gives first "AB" and second "12".
        string first = row.Content.Raw[..rawOffset], second = row.Content.Raw[rawOffset..];
        // The tail is placed where the first half ends along the reading direction, so the second
        // half continues in place.
        var tailPosition = TailPosition(database, text, first);
        batch.AddBreak(row, first, second, tailPosition);
        return batch.Finish("打断文字（新增后半段）");
    }

    /// <summary>根据世界坐标选择最接近的安全打断候选。</summary>
    public int SuggestBreakOffset(Database database, ObjectId id, double worldX, double worldY, double worldZ, CancellationToken token = default)
    {
        using var batch = new TextEditingBatch(database, token);
        var row = batch.Read(id); batch.Require(row);
        if (batch.Transaction.GetObject(id, OpenMode.ForRead).GetType() != typeof(DBText)) throw new NotSupportedException("仅支持普通 DBText。");
        var text = (DBText)batch.Transaction.GetObject(id, OpenMode.ForRead);
        EnsureFont(database, batch.Transaction, text);
        var offsets = Alrato.CAD.Kit.Text.Editing.Calculation.TextContentRules.BreakOffsets(row.Content.Raw);
        if (offsets.Count == 0) throw new NotSupportedException("没有内部安全打断边界。");
        var point = new Point3d(worldX, worldY, worldZ);
        // Alignment is adjusted on a disposable clone so the open entity is not changed just to
        // read its start point.
        using (var layout = (DBText)text.Clone())
        {
            // With a non-default alignment, Position only holds the real start once
            // AdjustAlignment has recomputed it from the alignment point.
            if (!layout.IsDefaultAlignment) layout.AdjustAlignment(database);
            var start = layout.Position; var reading = ReadingAxis(text);
            // All candidates lie on one line through start, so the nearest one is the one closest
            // along that line; e.g. advances 2.0 and 4.0 with a pick 3.5 along give distances 1.5
            // and 0.5, choosing the second. On a tie OrderBy keeps the earlier offset.
            return offsets.OrderBy(offset => (start + reading * MeasureAdvance(text, row.Content.Raw[..offset])).DistanceTo(point)).First();
        }
    }

    /// <summary>
    /// The prefix is set before AdjustAlignment because centred or right-aligned positions depend
    /// on the string being shown.
    /// </summary>
    private static Point3d TailPosition(Database database, DBText text, string prefix)
    {
        using var tail = (DBText)text.Clone();
        tail.TextString = prefix;
        if (!tail.IsDefaultAlignment) tail.AdjustAlignment(database);
        return tail.Position + ReadingAxis(text) * MeasureAdvance(text, prefix);
    }
    /// <summary>
    /// Rotation is an angle inside the text's own plane, so the in-plane direction is mapped to
    /// world space through the plane of its Normal.
    /// </summary>
    private static Vector3d ReadingAxis(DBText text) =>
        new Vector3d(Math.Cos(text.Rotation), Math.Sin(text.Rotation), 0).TransformBy(Matrix3d.PlaneToWorld(text.Normal));
    /// <summary>
    /// Measures in a normalized clone (left/baseline, world Z, no rotation, at the origin), so the
    /// X extent alone is the advance. A "|" marker is appended so trailing spaces still count; e.g.
    /// max X of "AB|" = 5.0 and of "|" = 1.2 gives 3.8. An empty prefix gives 0 and throws.
    /// </summary>
    private static double MeasureAdvance(DBText text, string prefix)
    {
        using var clone = (DBText)text.Clone();
        clone.HorizontalMode = TextHorizontalMode.TextLeft;
        clone.VerticalMode = TextVerticalMode.TextBase;
        clone.Normal = Vector3d.ZAxis;
        clone.Rotation = 0;
        clone.Position = Point3d.Origin;
        clone.TextString = prefix + "|";
        double marked = clone.GeometricExtents.MaxPoint.X;
        clone.TextString = "|";
        double advance = marked - clone.GeometricExtents.MaxPoint.X;
        if (double.IsNaN(advance) || double.IsInfinity(advance) || advance <= 0)
            throw new NotSupportedException("无法可靠读取前半段文字框，请检查字体资源。");
        return advance;
    }
    /// <summary>
    /// Vertical styles and styles with a blank font file name are refused before the runtime font
    /// check runs.
    /// </summary>
    private static void EnsureFont(Database database, Transaction transaction, DBText text)
    {
        var style = (TextStyleTableRecord)transaction.GetObject(text.TextStyleId, OpenMode.ForRead);
        if (style.IsVertical || string.IsNullOrWhiteSpace(style.FileName))
            throw new NotSupportedException("打断仅支持已声明可解析字体的横排样式。");
        Alrato.CAD.Kit.Runtime.TextFontAvailability.Ensure(text.TextStyleId, transaction, database);
    }
    public TextEditingApplyResult Apply(Database database, TextEditingPreview preview, CancellationToken token = default) => TextEditingCad.Apply(database, preview, token);
}
