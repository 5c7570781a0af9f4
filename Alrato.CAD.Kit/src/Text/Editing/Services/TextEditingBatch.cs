/*
 * Builds a plan of text edits without changing the drawing. Read loads an entry and Guard stores
 * DXF snapshots of it and its related objects. Add, Delete and AddBreak check each request, then
 * record an internal mutation and a display change for it. Finish puts the snapshots, mutations,
 * changes and the current-space object ids into a preview. The transaction is never committed
 * here, so the expected order is construct, Read, plan, Finish, then Dispose.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Runtime;
using Alrato.CAD.Kit.Text.Editing.Calculation;
using Alrato.CAD.Kit.Text.Editing.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
namespace Alrato.CAD.Kit.Text.Editing.Services;

/// <summary>在未提交的 AutoCAD 事务中形成一个内存快照，不修改图形。</summary>
sealed class TextEditingBatch : IDisposable
{
    /// <summary>文档数据库。</summary>
    internal Database Database { get; }
    /// <summary>事务。</summary>
    internal Transaction Transaction { get; }
    /// <summary>取消令牌。</summary>
    internal CancellationToken Token { get; }
    /// <summary>保存所有会被影响对象及关键关联对象的 DXF。</summary>
    internal Dictionary<ObjectId, string> Guards { get; } = [];
    /// <summary>保存内部修改计划。</summary>
    internal List<TextMutation> Mutations { get; } = [];
    /// <summary>保存展示用变更原文。</summary>
    internal List<TextEditingChange> Changes { get; } = [];
    /// <summary>保存不可修改的项目说明。</summary>
    internal List<string> Rejected { get; } = [];

    /// <summary>校验数据库并开启事务。</summary>
    internal TextEditingBatch(Database database, CancellationToken token)
    {
        // The database is checked and cancellation is tested before the transaction starts, so a
        // failure at this point leaves no transaction open.
        TextEditingCad.Ensure(database);
        token.ThrowIfCancellationRequested();
        Database = database;
        Token = token;
        Transaction = database.TransactionManager.StartTransaction();
    }

    /// <summary>读取并纳入防护，属性标记会连同父级引用一起受保护。</summary>
    internal TextEditingEntry Read(ObjectId id)
    {
        Token.ThrowIfCancellationRequested();
        var r = TextEditingCad.Read(Database, Transaction, id);
        Debug.WriteLine($"[Alrato.CAD.Kit.Text.Editing] read id={r.Key}; kind={r.Kind}; supported={r.CanEdit}; reason={r.Reason}");
        // The entry itself is always guarded. Only the four editable text kinds also guard their
        // style and layer, and an attribute also guards its owning block reference, that block's
        // layer and its block table record.
        Guard(id);
        if (r.Kind is "DBText" or "MText" or "单行属性" or "多行属性")
        {
            Entity e = (Entity)Transaction.GetObject(id, OpenMode.ForRead);
            Guard(TextEditingCad.Style(e));
            Guard(e.LayerId);
            if (e is AttributeReference a)
            {
                // The cast assumes that an attribute reference's owner is a BlockReference.
                BlockReference b = (BlockReference)Transaction.GetObject(a.OwnerId, OpenMode.ForRead);
                Guard(b.ObjectId);
                Guard(b.LayerId);
                Guard(b.BlockTableRecord);
            }
        }
        return r;
    }

    /// <summary>递归保存对象自身与可能被外部修改的从属对象，使差异与回滚覆盖属性和块记录。</summary>
    internal void Guard(ObjectId root)
    {
        // This walk uses a stack instead of recursion. Guards doubles as the visited set, so
        // shared or cyclic references are snapshotted once and invalid ids are skipped. For
        // example, a root whose extension dictionary holds two entries stores four snapshots: the
        // root, the dictionary and both entries.
        var pending = new Stack<ObjectId>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            Token.ThrowIfCancellationRequested();
            var id = pending.Pop();
            if (Guards.ContainsKey(id) || !TextEditingCad.Valid(Database, id)) continue;
            DBObject o = Transaction.GetObject(id, OpenMode.ForRead);
            Guards.Add(id, StoredStateFiler.Read(o));
            foreach (var owned in StoredStateFiler.ReadOwned(o)) pending.Push(owned);
            if (!o.ExtensionDictionary.IsNull) pending.Push(o.ExtensionDictionary);
            if (o is DBDictionary d) foreach (var item in d) pending.Push(item.Value);
        }
    }

    /// <summary>校验该对象允许编辑。</summary>
    internal void Require(TextEditingEntry row)
    {
        if (!row.CanEdit) throw new NotSupportedException(row.Key + ": " + row.Reason);
    }

    /// <summary>克隆源对象并只应用调用方请求的字段；未请求字段必须与原对象相同。</summary>
    internal void Add(TextEditingEntry row, string? content, TextFormatOptions? format, string fields)
    {
        Require(row);
        Token.ThrowIfCancellationRequested();
        var source = (Entity)Transaction.GetObject(row.Id, OpenMode.ForRead);
        // The method returns without a mutation when nothing is requested. That means the content
        // is null or equal to the raw text, and the format is null or all-null with no inline
        // format.
        if ((content is null || content == row.Content.Raw)
            && (format is null || format == new TextFormatOptions(null, null, null, null, null, null, TextInlineFormat.None))) return;
        if (content is not null) _ = TextSyntax.Parse(content, row.Content.Multiline);
        if (format is not null)
        {
            TextContentRules.ValidateFormat(format, row.Content.Multiline);
            // Target styles and layers are guarded so that the snapshots also cover objects the
            // edit will point to.
            if (format.StyleName is { } s) Guard(TextEditingCad.FindStyle(Transaction, Database, s));
            if (format.LayerName is { } l) Guard(TextEditingCad.FindLayer(Transaction, Database, l));
        }
        // Changes are written to a clone that is disposed at the end of scope, so the entity in
        // the database stays as it was.
        using var clone = (Entity)source.Clone();
        TextEditingCad.Write(Database, Transaction, clone, content, format);
        TextEditingCad.VerifyAuthorization(source, clone, content, format);
        var plan = TextEditingCad.Signature(clone);
        // If the clone's signature matches the source, the request has no real effect and nothing
        // is recorded. Otherwise the clone's signature is kept as the expected result.
        if (plan == TextEditingCad.Signature(source)) return;
        Mutations.Add(new(row.Id, content, format, plan, false, null, null, null));
        Changes.Add(new(row.Key, row.Content.Raw, content ?? row.Content.Raw, fields, false, false));
        Debug.WriteLine($"[Alrato.CAD.Kit.Text.Editing] plan id={row.Key}; fields={fields}; rawLength={row.Content.Raw.Length}->{(content ?? row.Content.Raw).Length}");
    }

    /// <summary>计划删除选中对象。</summary>
    internal void Delete(TextEditingEntry row)
    {
        Require(row);
        // The source is checked with NoMetadata before a delete is planned. The mutation carries
        // an empty signature and the delete flag.
        TextEditingCad.NoMetadata((Entity)Transaction.GetObject(row.Id, OpenMode.ForRead));
        Mutations.Add(new(row.Id, null, null, "", true, null, null, null));
        Changes.Add(new(row.Key, row.Content.Raw, "", "删除来源对象", true, false));
    }

    /// <summary>计划一个前缀对象和一个新增的后缀对象。</summary>
    internal void AddBreak(TextEditingEntry row, string prefix, string suffix, Point3d position)
    {
        // The count is saved to detect whether Add recorded anything. A prefix equal to the
        // original text adds no mutation, and that case is rejected as a break outside the text.
        var count = Mutations.Count;
        Add(row, prefix, null, "内容（保留原对象）");
        if (Mutations.Count == count) throw new System.ArgumentException("打断位置必须位于文字内部。");
        // The cast assumes that a break source is always a DBText.
        DBText source = (DBText)Transaction.GetObject(row.Id, OpenMode.ForRead);
        using var tail = TextEditingCad.CreateTail(source, suffix, position);
        var last = Mutations[^1];
        // The prefix mutation that was just added is replaced by a copy. The copy carries the
        // suffix, the tail position and the tail's signature.
        Mutations[^1] = last with { NewContent = suffix, NewPosition = position, NewExpected = TextEditingCad.TailSignature(tail) };
        // The tail change gets a "/新增" key and empty original text, and its last flag marks it as
        // a new object. The position is formatted invariantly with round-trip precision.
        Changes.Add(new(row.Key + "/新增", "", suffix, FormattableString.Invariant($"新增左下对齐 DBText，位置={position.X:R},{position.Y:R},{position.Z:R}"), false, true));
    }

    /// <summary>形成可由展示层使用的变更集合。</summary>
    internal TextEditingPreview Finish(string operation)
        => new(Database, operation, Guards, Mutations, Changes, Rejected,
            ((BlockTableRecord)Transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>());

    /// <summary>
    /// Disposing the uncommitted transaction discards it. Call this after Finish, because Finish
    /// reads the current space through this transaction.
    /// </summary>
    public void Dispose() => Transaction.Dispose();
}
