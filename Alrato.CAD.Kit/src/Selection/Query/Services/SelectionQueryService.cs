/*
 * Holds the outcome of one selection query: its status, message, row snapshot, expression, options
 * and fingerprint, with the database and origin space kept internal. Matches is derived from Rows
 * on every read. Repeat reruns the query through the delegate captured at construction, which is
 * what lets a preview be rerun later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Selection.Query.Models;
namespace Alrato.CAD.Kit.Selection.Query.Services;
public sealed class SelectionQueryPreview
{
    private readonly Func<CancellationToken, SelectionQueryPreview>? _repeat;
    public SelectionQueryStatus Status { get; }
    public string Message { get; }
    public IReadOnlyList<SelectionQueryRow> Rows { get; }
    /// <summary>
    /// A new array is built on each read, holding only rows whose status is Matched; it is empty
    /// when no row matched.
    /// </summary>
    public IReadOnlyList<ObjectId> Matches => Rows.Where(x => x.Status == SelectionObjectStatus.Matched).Select(x => x.ObjectId).ToArray();
    public SelectionExpression Expression { get; }
    public SelectionQueryOptions Options { get; }
    public string Fingerprint { get; }
    internal Database Database { get; }
    internal ObjectId OriginSpace { get; }
    /// <summary>
    /// Rows is enumerated once and copied before being wrapped read-only, so later changes to the
    /// source sequence do not reach it.
    /// </summary>
    internal SelectionQueryPreview(Database database, ObjectId originSpace, SelectionQueryStatus status, string message, IEnumerable<SelectionQueryRow> rows, SelectionExpression expression, SelectionQueryOptions options, string fingerprint, Func<CancellationToken, SelectionQueryPreview>? repeat = null) { Database = database; OriginSpace = originSpace; Status = status; Message = message; Rows = Array.AsReadOnly(rows.ToArray()); Expression = expression; Options = options; Fingerprint = fingerprint; _repeat = repeat; }
    /// <summary>
    /// Throws when no delegate was supplied, and also when the delegate itself returns null,
    /// because both cases fall through to the throw.
    /// </summary>
    internal SelectionQueryPreview Repeat(CancellationToken token) => _repeat?.Invoke(token) ?? throw new InvalidOperationException("失败或取消的查询不能应用。");
}
public sealed class SelectionQueryRow
{ public ObjectId ObjectId { get; } public ObjectId SpaceId { get; } public string SpaceName { get; } public string Key { get; } public SelectionObjectStatus Status { get; } public bool BaseVisible { get; } public ObjectId LayerId { get; } public string Detail { get; } public SelectionEntitySnapshot Snapshot { get; } internal string Stamp { get; }
    internal SelectionQueryRow(ObjectId id,ObjectId space,string spaceName,string key,SelectionObjectStatus status,bool baseVisible,ObjectId layerId,string detail,SelectionEntitySnapshot snapshot,string stamp) { ObjectId = id; SpaceId = space; SpaceName = spaceName; Key = key; Status = status; BaseVisible = baseVisible; LayerId = layerId; Detail = detail; Snapshot = snapshot; Stamp = stamp; }
}
