/*
 * Previews and applies wipeout masks inside the block definition behind one selected block
 * reference. Analyze checks that the selection is a plain BlockReference owned by the current
 * space, passes contour work to CurveContourService, and wraps the result, a BlockBackgroundState
 * and the definition name in a CurveBlockBackgroundPreview. Apply consumes that preview in one
 * transaction. It appends each wipeout to the definition, pushes them to the bottom of its draw
 * order, and checks the state again and again before it commits. On any failure it restores the
 * definition's draw order before the transaction is aborted.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Alrato.CAD.Kit.Curves.Tools.Models;
using Alrato.CAD.Kit.Runtime;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;

namespace Alrato.CAD.Kit.Curves.Tools.Services;

/// <summary>Preview and apply a block background to every reference to exactly one selected block definition.</summary>
public sealed class CurveBlockBackgroundService
{
    public CurveBlockBackgroundPreview Analyze(Database database, ObjectId blockId,
        CurveContourOptions options, ObjectId outputLayer = default, CancellationToken token = default)
    {
        CurveToolsService.ValidateDatabase(database);
        // Only Wipeout output is accepted; any other CurveContourOutput is rejected before the
        // database is touched.
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (options.Output != CurveContourOutput.Wipeout)
            throw new ArgumentException("块背景须明确选择Wipeout输出。");
        // This short transaction only checks the selection and is disposed without a commit.
        using (var selection = database.TransactionManager.StartTransaction())
        {
            // The selection is rejected if it is null, invalid or erased, if it belongs to another
            // database (the unmanaged pointers are compared), if it is a subclass of
            // BlockReference rather than the exact type, or if it is not owned by the current
            // space.
            if (blockId.IsNull || !blockId.IsValid || blockId.IsErased ||
                blockId.Database?.UnmanagedObject != database.UnmanagedObject ||
                selection.GetObject(blockId, OpenMode.ForRead) is not BlockReference reference
                || reference.GetType()!=typeof(BlockReference)
                || reference.OwnerId!=database.CurrentSpaceId)
                throw new NotSupportedException("请选择当前空间顶层原生静态块参照。");
        }

        var contour = new CurveContourService().AnalyzeBlockGeometry(
            database,blockId,options,outputLayer,token);
        // A fresh transaction re-reads the objects after contour analysis, so the contour state is
        // validated against what the database holds now.
        using var transaction = database.TransactionManager.StartTransaction();
        contour.State.Validate(database, transaction, token);
        var blockReference = (BlockReference)transaction.GetObject(blockId, OpenMode.ForRead);
        var definition = (BlockTableRecord)transaction.GetObject(
            blockReference.BlockTableRecord, OpenMode.ForRead);
        var state = new BlockBackgroundState(database,blockId,contour.Layer,transaction,token);
        // Validating with no added ids and a null draw-order id checks the state before anything
        // is written.
        state.Validate(database,transaction,Array.Empty<ObjectId>(),ObjectId.Null,
            false,token);
        Trace($"Stage=Analyze; Definition={definition.Name}; DirectReferences={state.ReferenceCount}; Masks={contour.OutputCount}; AllInstances=True");
        return new CurveBlockBackgroundPreview(contour,state,definition.Name,contour.ToWorld);
    }

    public ReadOnlyCollection<ObjectId> Apply(Database database,
        CurveBlockBackgroundPreview preview, CancellationToken token = default)
    {
        CurveToolsService.ValidateDatabase(database);
        if (preview is null) throw new ArgumentNullException(nameof(preview));
        if (!database.UndoRecording)
            throw new InvalidOperationException("数据库须启用撤销记录。");
        token.ThrowIfCancellationRequested();
        // Everything happens in this one transaction, so a throw anywhere leaves nothing
        // committed.
        using var transaction = database.TransactionManager.StartTransaction();
        preview.State.Validate(database,transaction,Array.Empty<ObjectId>(),
            ObjectId.Null,false,token);
        var ids=new List<ObjectId>();
        var added=new Dictionary<ObjectId,string>();
        var order=ObjectId.Null;
        try
        {
            // Masks go into the definition itself rather than into model space, so every reference
            // that displays this definition shows them.
            var pair=(BlockTableRecord)transaction.GetObject(
                preview.State.Definition,OpenMode.ForWrite);
            order=pair.DrawOrderTableId;
            var definitionOrder=(DrawOrderTable)transaction.GetObject(order,OpenMode.ForWrite);
            foreach (var snapshot in preview.Contour.Outputs)
            {
                token.ThrowIfCancellationRequested();
                // State is revalidated before each new mask, along with the ids added so far, so
                // changes made during the loop are caught.
                preview.State.Validate(database,transaction,ids,order,false,token);
                using var entity = CurveContourService.CreateEntity(database,snapshot,
                    CurveContourOutput.Wipeout,preview.ToDefinition,preview.Contour.Layer);
                // The shape is captured before the append and compared after it, so any geometry
                // change caused by adding the entity to the database aborts the whole run.
                var shape=CurveContourService.Shape(entity);
                pair.AppendEntity(entity); transaction.AddNewlyCreatedDBObject(entity,true);
                if (CurveContourService.Shape(entity)!=shape) throw new InvalidOperationException("块内遮罩几何与计划不符；整次回滚。");
                ids.Add(entity.ObjectId);
                // A stored-state snapshot of each new mask is kept for the integrity check after
                // reordering.
                added.Add(entity.ObjectId,StoredStateFiler.Read(entity));
            }
            preview.State.Validate(database,transaction,ids,order,false,token);
            token.ThrowIfCancellationRequested();
            using var orderIds = new ObjectIdCollection(ids.ToArray());
            // Moving the masks to the bottom makes them draw behind the definition's original
            // members.
            definitionOrder.MoveToBottom(orderIds);
            preview.State.Validate(database,transaction,ids,order,true,token);
            // Each added mask is re-read and compared with its snapshot; an erased or altered mask
            // fails the run.
            foreach (var item in added)
            {
                token.ThrowIfCancellationRequested();
                if (item.Key.IsErased ||
                    StoredStateFiler.Read(transaction.GetObject(item.Key,OpenMode.ForRead))
                    !=item.Value)
                    throw new InvalidOperationException("块背景写入中先前遮罩被改动；整次回滚。");
            }
            token.ThrowIfCancellationRequested();
            transaction.Commit();
        }
        catch (Exception exc)
        {
            // Draw order is restored while the transaction is still open; if that also fails, both
            // exceptions are raised together, otherwise the original exception is rethrown.
            try { preview.State.RestoreOrderBeforeAbort(transaction); }
            catch (Exception recovery) { throw new AggregateException("块背景失败且原绘制次序恢复失败。", exc, recovery); }
            throw;
        }
        Trace($"Stage=Commit; Definition={preview.DefinitionName}; DirectReferences={preview.DirectReferenceCount}; Masks={ids.Count}; OriginalMembersRetained=True");
        return ids.AsReadOnly();
    }

    /// <summary>
    /// Calls are removed from non-DEBUG builds, including evaluation of the interpolated message.
    /// </summary>
    [Conditional("DEBUG")]
    static void Trace(string message)
    {
        System.Diagnostics.Trace.WriteLine($"[FsCadBlockBackground] {message}");
    }
}
/// <summary>
/// Only this assembly can build a preview, so Apply receives state produced by Analyze.
/// </summary>
public sealed class CurveBlockBackgroundPreview
{
    internal CurveBlockBackgroundPreview(CurveContourPreview contour,BlockBackgroundState state,string definitionName,Matrix3d toDefinition)
    {
        Contour=contour; State=state; DefinitionName=definitionName; ToDefinition=toDefinition;
    }
    public CurveContourPreview Contour { get; }
    public string DefinitionName { get; }
    public int DirectReferenceCount => State.ReferenceCount;
    public int AffectedReferenceCount => State.AffectedReferenceCount;
    public int OutputCount => Contour.OutputCount;
    internal BlockBackgroundState State { get; }
    internal Matrix3d ToDefinition { get; }
}
