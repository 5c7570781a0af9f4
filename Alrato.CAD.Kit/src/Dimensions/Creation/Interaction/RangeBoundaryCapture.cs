/*
 * Locates closed boundary loops around a picked interior point by running the editor's native
 * boundary trace. Each traced polyline is turned into a contour for range dimensioning. A session
 * records the editor's view state and input context when it is created, and it rejects later
 * captures once either changes or the session is disposed. Capture first checks its preconditions
 * and reads the drawing environment in one transaction. It then traces inside a write scope and a
 * second transaction, which is aborted. Finally, it checks the session and environment again
 * before returning the contours.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Dimensions.Creation.Services;
namespace Alrato.CAD.Kit.Dimensions.Creation.Interaction;
/// <summary>等待内部点捕获的不可变引用会话。</summary>
public sealed class RangeBoundaryCaptureSession : IDisposable
{
    private readonly Document _document;
    private readonly CreationInputContext _context;
    /// <summary>
    /// _view is a string snapshot of the view properties taken at construction. Verify compares
    /// against it to detect any pan, zoom, twist or perspective change.
    /// </summary>
    private readonly string _view;
    private bool _disposed;
    public RangeBoundaryCaptureSession(Document document)
    {
        _document=document??throw new ArgumentNullException(nameof(document));
        _context=new CreationInputContext(document);
        // The context is verified before the view is recorded, so a session cannot be created from
        // an invalid input state.
        _context.Verify();_view=View();
    }
    public CreationFrame Frame=>_context.Frame;
    public void Verify()
    {
        if(_disposed)throw new ObjectDisposedException(nameof(RangeBoundaryCaptureSession));
        // Verify is repeated at the start of Capture and after the trace, so a view change during
        // the trace also fails the batch.
        _context.Verify();if(_view!=View())throw new InvalidOperationException("内部点捕获后的视图已变化，请重新指定内部点；本批未创建。");
    }
    public RangeBoundaryCapture Capture(CreationPoint seed,RangeDimensionCreationOptions options,
        CancellationToken cancellationToken=default)
    {
        Verify();
        if(options is null)throw new ArgumentNullException(nameof(options));
        var db=_document.Database;
        // Capture manages its own transactions, so it refuses to run while any transaction is
        // already open on this database.
        if(db.TransactionManager.NumberOfActiveTransactions!=0)
            throw new InvalidOperationException("边界捕获拥有自己的事务，不接受外层事务。");
        var working=HostApplicationServices.WorkingDatabase;
        if(working is null||working.UnmanagedObject!=db.UnmanagedObject)
            throw new InvalidOperationException("原生捕获必须与宿主当前工作数据库一致；不会切换全局数据库。");
        // The trace writes to the drawing temporarily, so undo recording must be on before
        // anything is traced.
        if(!db.UndoRecording)throw new InvalidOperationException("原生捕获会临时写图，须启用撤销记录；本次未执行寻边。");
        var validation=DimensionCreationPlanner.ValidateOptions(options.Common);
        if(validation!=null)throw new ArgumentException(validation,nameof(options));
        // Only the Region side is accepted, and the options' frame must equal the session frame.
        if(options.Side!=RangeDimensionSide.Region||options.Frame!=Frame)
            throw new ArgumentException("内部点捕获需要会话工作平面和 Region 偏置侧。",nameof(options));
        // The seed must be finite and lie within LengthTolerance of the work plane. Its local Z is
        // measured in the session frame.
        if(!seed.IsFinite||Math.Abs(Frame.ToLocal(seed).Z)>options.LengthTolerance)
            throw new ArgumentException("内部点必须位于会话工作平面。",nameof(seed));
        DimensionCreationService.Cancel(cancellationToken);
        RangeCaptureContext environment;
        using(var transaction=db.TransactionManager.StartTransaction())
        {
            var table=(BlockTable)transaction.GetObject(db.BlockTableId,OpenMode.ForRead);
            // Only model space in the Model tab is accepted. A paper-space layout or an active
            // viewport in paper space is rejected.
            if(!db.TileMode||db.CurrentSpaceId!=table[BlockTableRecord.ModelSpace])
                throw new NotSupportedException("本阶段仅支持模型标签页内部点寻边。");
            environment=RangeCaptureContext.Read(db,transaction,cancellationToken);
        }
        // DBMOD is read before tracing so the trace log can show how the native capture changed
        // the drawing's modified flag.
        var beforeDbMod=Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD");
        var contours=new List<RangeDimensionContour>();
        DBObjectCollection trace=null;
        // The write scope receives the environment's protected ids. scene.Verify is called after
        // the trace and after topology checks.
        using var scene=new CreationWriteScope(db,environment.ProtectedIds.ToHashSet(),true);
        try
        {
            using(var transaction=db.TransactionManager.StartTransaction())
            {
                var seedWorld=new Point3d(seed.X,seed.Y,seed.Z);
                // The seed is converted from world coordinates into the editor's current UCS,
                // which is the point handed to the trace.
                var seedUcs=seedWorld.TransformBy(_document.Editor.CurrentUserCoordinateSystem.Inverse());
                trace=RangeBoundaryTrace.Capture(_document.Editor,seedUcs);
                DimensionCreationService.Cancel(cancellationToken);
                scene.Verify();
                if(trace is null||trace.Count==0)throw new RangeBoundaryNotFoundException();
                for(var i=0;i<trace.Count;i++)
                {
                    // Every traced item must be a Polyline that is not in the database. Any other
                    // result rejects the whole capture instead of using a partial outline.
                    if(trace[i] is not Polyline p||!p.ObjectId.IsNull)
                        throw new NotSupportedException("寻边返回了未知类型或入库对象，不使用不可靠轮廓。");
                    // The last loop in the trace result is taken as the outer unit boundary, and
                    // every earlier loop becomes a void. With three loops, indices 0 and 1 are
                    // voids and index 2 is the boundary.
                    var role=i==trace.Count-1?RangeContourRole.UnitBoundary:RangeContourRole.Void;
                    contours.Add(RangeContourReader.Read(p,$"trace:{i}",role,options,cancellationToken));
                }
                RangeContourTopology.Verify(contours,options,cancellationToken);
                DimensionCreationService.Cancel(cancellationToken);
                scene.Verify();
                // The transaction is aborted rather than committed, so nothing opened in it is
                // saved.
                transaction.Abort();
            }
            Verify();
            // After tracing, the session view and context and the environment are all checked
            // again in a fresh transaction before any contours are returned.
            using(var transaction=db.TransactionManager.StartTransaction())environment.Verify(db,transaction,false,cancellationToken);
            DimensionCreationService.Trace($"range capture scene={environment.SourceMemberCount} loops={contours.Count} arcs={contours.Sum(contour=>contour.Segments.Count(segment=>segment.Kind==CurveCreationGeometryKind.Arc))}; DBMOD={beforeDbMod}->{Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")}; native capture is not readonly");
            return new RangeBoundaryCapture(db,seed,options,contours,environment);
        }
        finally
        {
            // Traced polylines are never added to the database, so each one and the collection are
            // disposed here, whether the capture succeeds or throws.
            if(trace!=null){foreach(DBObject item in trace)item.Dispose();trace.Dispose();}
        }
    }
    private string View()
    {
        using var view=_document.Editor.GetCurrentView();
        return CreationStyleState.Named(view,"ViewDirection","Target","CenterPoint","Width","Height","ViewTwist","PerspectiveEnabled");
    }
    /// <summary>
    /// Dispose only sets the flag. Any later Verify or Capture then throws ObjectDisposedException.
    /// </summary>
    public void Dispose()=>_disposed=true;
}
public sealed class RangeBoundaryNotFoundException : InvalidOperationException
{
    /// <summary>
    /// This is thrown when the trace returns null or no loops, so callers can tell a missing
    /// boundary apart from other capture failures.
    /// </summary>
    internal RangeBoundaryNotFoundException() : base("未识别闭合边界；请确认边界在当前视图完整可见，再重新指定内部点或改选 Boundary。") { }
}
internal static class RangeBoundaryTrace
{
    /// <summary>
    /// The second argument turns island detection on, so inner loops come back together with the
    /// outer boundary.
    /// </summary>
    internal static DBObjectCollection Capture(Editor editor,Point3d seedInUcs)=>editor.TraceBoundary(seedInUcs,true);
}
