/*
 * Builds edit previews for text content: a shared edit applied to many objects, explicit
 * per-object values, copying one source's content onto many targets, and swapping two objects'
 * contents. Each method opens a TextEditingBatch, reads each row, computes the new raw string with
 * TextContentRules and queues it with batch.Add before returning Finish. In the many-object
 * methods a NotSupportedException on one row is recorded in Rejected and the loop goes on; the
 * exchange method has no such catch, so one failure ends the whole preview. Apply passes a
 * finished preview to TextEditingCad.Apply.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Text.Editing.Models;

namespace Alrato.CAD.Kit.Text.Editing.Services;

public sealed class TextContentService
{
    public TextEditingPreview PrepareEdit(Database database, IEnumerable<ObjectId> ids, TextEditOptions options, CancellationToken token = default)
    {
        using var batch = new TextEditingBatch(database, token);
        // Input ids go through Expand first, so the rows edited are those it yields rather than
        // the ids exactly as given.
        foreach (ObjectId id in TextEditingCad.Expand(database, batch.Transaction, ids))
        {
            var row = batch.Read(id);
            try
            {
                string value = Alrato.CAD.Kit.Text.Editing.Calculation.TextContentRules.Edit(row.Content, options);
                batch.Add(row, value, null, "内容");
            }
            catch (NotSupportedException x) { batch.Rejected.Add(row.Key + ": " + x.Message); }
        }
        return batch.Finish("批量内容编辑");
    }

    public TextEditingPreview PrepareEdit(Database database, IReadOnlyDictionary<ObjectId, string> values, CancellationToken token = default)
    {
        if (values is null) throw new ArgumentNullException(nameof(values));
        using var batch = new TextEditingBatch(database, token);
        foreach (KeyValuePair<ObjectId, string> item in values)
        {
            var row = batch.Read(item.Key);
            // Each value is turned into a Set operation, so the dictionary value replaces the
            // row's content and the two extra option strings are empty.
            try { batch.Add(row, Alrato.CAD.Kit.Text.Editing.Calculation.TextContentRules.Edit(row.Content, new TextEditOptions(TextEditOperation.Set, item.Value, "", "")), null, "逐行内容"); }
            catch (NotSupportedException x) { batch.Rejected.Add(row.Key + ": " + x.Message); }
        }
        return batch.Finish("逐行内容编辑");
    }

    public TextEditingPreview PrepareCopy(Database database, ObjectId source, IEnumerable<ObjectId> targets,
        bool carryInline = true, CancellationToken token = default)
    {
        using var batch = new TextEditingBatch(database, token);
        // The source is read and checked once before the loop, and every target is built from that
        // single snapshot.
        var sourceRow = batch.Read(source); TextEditingCad.RequireCopySource(database, batch.Transaction, source);
        // The source is filtered out after expansion, so it is not copied onto itself even when it
        // appears among the targets.
        foreach (ObjectId id in TextEditingCad.Expand(database, batch.Transaction, targets).Where(id => id != source))
        {
            var row = batch.Read(id);
            try { batch.Add(row, Alrato.CAD.Kit.Text.Editing.Calculation.TextContentRules.Transfer(sourceRow.Content, row.Content, carryInline), null, carryInline ? "内容及局部格式" : "仅内容"); }
            catch (NotSupportedException x) { batch.Rejected.Add(row.Key + ": " + x.Message); }
        }
        return batch.Finish("复制文字");
    }

    public TextEditingPreview PrepareExchange(Database database, ObjectId first, ObjectId second,
        bool carryInline = true, CancellationToken token = default)
    {
        if (first == second) throw new ArgumentException("交换必须选择两个不同对象。");
        using var batch = new TextEditingBatch(database, token);
        var a = batch.Read(first); var b = batch.Read(second); batch.Require(a); batch.Require(b);
        // Both new strings are built from the contents read before either Add, so each side
        // receives the other's original value.
        string nextA = Alrato.CAD.Kit.Text.Editing.Calculation.TextContentRules.Transfer(b.Content, a.Content, carryInline);
        string nextB = Alrato.CAD.Kit.Text.Editing.Calculation.TextContentRules.Transfer(a.Content, b.Content, carryInline);
        batch.Add(a, nextA, null, carryInline ? "交换内容及局部格式" : "交换仅内容");
        batch.Add(b, nextB, null, carryInline ? "交换内容及局部格式" : "交换仅内容");
        return batch.Finish("交换文字");
    }

    public TextEditingApplyResult Apply(Database database, TextEditingPreview preview, CancellationToken token = default) => TextEditingCad.Apply(database, preview, token);
}
