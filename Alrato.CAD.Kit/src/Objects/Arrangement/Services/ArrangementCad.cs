/*
 * Validates and snapshots AutoCAD entities for object arrangement. Entities are accepted only from
 * the working database, with no outer transaction, as plain top-level current-space entities of a
 * fixed set of native types. Each accepted entity is recorded into an EntityInputState together
 * with its linetype, material, text style, attributes and block definition contents. Later checks
 * compare the current-space member list and stored guard strings with those snapshots and throw
 * the Stale exception on any difference.
 */
using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using Autodesk.AutoCAD.Runtime; using Alrato.CAD.Kit.Objects.Arrangement.Calculation; using Alrato.CAD.Kit.Objects.Arrangement.Models; using Alrato.CAD.Kit.Runtime; using Alrato.CAD.Kit.Runtime.Entities;
namespace Alrato.CAD.Kit.Objects.Arrangement.Services;
internal static class ArrangementCad
{
    /// <summary>
    /// Tolerance handed to the calculator when Bounds runs its single-item pass.
    /// </summary>
    internal const double DirectionTolerance=1e-8;
    /// <summary>
    /// A non-null TopTransaction means a transaction is already open on db, which is refused before
    /// the working-database check.
    /// </summary>
    internal static void Validate(Database db){if(db==null)throw new ArgumentNullException(nameof(db));if(db.TransactionManager.TopTransaction!=null)throw new InvalidOperationException("对象排列服务不接受外层事务。");VerifyContext(db);}
    /// <summary>
    /// Unmanaged pointers are compared, so two wrappers of one database pass, while a null working
    /// database always throws.
    /// </summary>
    internal static void VerifyContext(Database db){var current=HostApplicationServices.WorkingDatabase;if(current?.UnmanagedObject!=db.UnmanagedObject)throw new InvalidOperationException("工作数据库已改变，请重新预览；服务不切换工作数据库。");}
    /// <summary>
    /// The opened object must be an Entity owned directly by the current space, so entities nested
    /// in blocks fail; it must then pass Check and sit on an unlocked layer.
    /// </summary>
    internal static Entity Read(Database db,ObjectId id,Transaction tr){if(id.IsNull||!id.IsValid||id.IsErased||id.Database?.UnmanagedObject!=db.UnmanagedObject)throw new ArgumentException("对象为空、已删除或不属于指定数据库。");if(tr.GetObject(id,OpenMode.ForRead)is not Entity e||e.OwnerId!=db.CurrentSpaceId)throw new NotSupportedException("仅接受当前空间顶层实体。");Check(e,tr,false);if(((LayerTableRecord)tr.GetObject(e.LayerId,OpenMode.ForRead)).IsLocked)throw new NotSupportedException("对象位于锁定图层。");return e;}
    private static void Check(Entity e,Transaction tr,bool definition)
    {
        var t=e.GetType();
        // Types are compared exactly, so subclasses of listed types such as AttributeDefinition
        // fail, and the RX class name must also match the managed type's class.
        if(t!=typeof(DBPoint)&&t!=typeof(Line)&&t!=typeof(Arc)&&t!=typeof(Circle)&&t!=typeof(Ellipse)&&t!=typeof(Spline)&&t!=typeof(Polyline)&&t!=typeof(DBText)&&t!=typeof(MText)&&t!=typeof(BlockReference)||definition&&t==typeof(AttributeDefinition)||e.GetRXClass().Name!=RXObject.GetClass(t).Name)throw new NotSupportedException("该实体类型不在首版原生对象支持范围："+e.GetRXClass().Name);
        // Text containing "%<" counts as field syntax even when HasFields is false.
        if(e.HasFields||e is DBText{TextString.Length:>0} x&&x.TextString.Contains("%<",StringComparison.Ordinal)||e is MText{Contents.Length:>0} m&&m.Contents.Contains("%<",StringComparison.Ordinal)||e.Annotative==AnnotativeStates.True)throw new NotSupportedException("字段/字段结构或注释性多表示对象不参与本次写入。");
        if(!e.Visible)throw new NotSupportedException("不可见对象不参与排列。");
        // An ACAD_FILTER entry in the extension dictionary marks a clipped reference.
        if(e is BlockReference br){var b=(BlockTableRecord)tr.GetObject(br.BlockTableRecord,OpenMode.ForRead);if(br.IsDynamicBlock||b.IsAnonymous||b.IsFromExternalReference||b.IsDependent)throw new NotSupportedException("仅支持普通静态块，不支持动态/匿名/外参。");if(!br.ExtensionDictionary.IsNull){var d=(DBDictionary)tr.GetObject(br.ExtensionDictionary,OpenMode.ForRead);if(d.Contains("ACAD_FILTER"))throw new NotSupportedException("裁剪块不参与排列。");}}
    }
    /// <summary>
    /// Only the outermost call records its entity as a source; every dependency is added with
    /// source false. The definitions set is passed down the recursion, so each block definition is
    /// walked at most once.
    /// </summary>
    internal static void Freeze(Entity e,Database db,Transaction tr,EntityInputState state,CancellationToken token,HashSet<ObjectId>? definitions=null,bool source=true)
    {
        token.ThrowIfCancellationRequested();EntityMetadata.Capture(e,tr,token);state.Add(e,tr,token,source);
        foreach(var id in new[]{e.LinetypeId,e.MaterialId})if(!id.IsNull&&id.IsValid)state.Add(tr.GetObject(id,OpenMode.ForRead),tr,token,false);
        if(e is DBText t){TextFontAvailability.Ensure(t.TextStyleId,tr,db);state.Add(tr.GetObject(t.TextStyleId,OpenMode.ForRead),tr,token,false);}
        if(e is MText mt){TextFontAvailability.Ensure(mt.TextStyleId,tr,db);state.Add(tr.GetObject(mt.TextStyleId,OpenMode.ForRead),tr,token,false);}
        if(e is not BlockReference br)return;
        foreach(ObjectId id in br.AttributeCollection)
        {
            var a=(AttributeReference)tr.GetObject(id,OpenMode.ForRead);
            if(a.GetType()!=typeof(AttributeReference)||a.GetRXClass().Name!=RXObject.GetClass(typeof(AttributeReference)).Name)throw new NotSupportedException("不支持自定义属性类型。");
            if(a.HasFields||a.Annotative==AnnotativeStates.True)throw new NotSupportedException("块属性包含字段。");
            if(a.TextString.Contains("%<",StringComparison.Ordinal))throw new NotSupportedException("块属性包含字段结构。");
            if(a.IsMTextAttribute){using var m=a.MTextAttribute;if(m?.HasFields==true||m?.Contents.Contains("%<",StringComparison.Ordinal)==true)throw new NotSupportedException("多行属性正文包含字段或字段结构。");}
            Freeze(a,db,tr,state,token,definitions,false);
        }
        // The set is first created here, after the attributes, and then shared with nested
        // definitions.
        definitions??=new();if(!definitions.Add(br.BlockTableRecord))return;
        var block=(BlockTableRecord)tr.GetObject(br.BlockTableRecord,OpenMode.ForRead);state.Add(block,tr,token,false);
        foreach(ObjectId id in block)
        {
            // Definition contents are checked with definition true, so nested block references
            // pull in their own definitions.
            var entity=(Entity)tr.GetObject(id,OpenMode.ForRead);Check(entity,tr,true);Freeze(entity,db,tr,state,token,definitions,false);
        }
    }
    internal static ObjectId[] Members(Database db,Transaction tr)=>((BlockTableRecord)tr.GetObject(db.CurrentSpaceId,OpenMode.ForRead)).Cast<ObjectId>().ToArray();
    /// <summary>
    /// The current list must equal before followed by added, in order; any other insertion, removal
    /// or reordering is stale.
    /// </summary>
    internal static void VerifyMembers(Database db,Transaction tr,ObjectId[] before,IEnumerable<ObjectId> added)
    {if(!before.Concat(added).SequenceEqual(Members(db,tr)))throw EntityInputState.Stale();}
    internal static void VerifyGuards(Transaction tr,Dictionary<ObjectId,string> guards,CancellationToken token)
    {
        // An invalid, erased or re-serialized-different object makes the snapshot stale.
        foreach(var pair in guards){token.ThrowIfCancellationRequested();if(!pair.Key.IsValid||pair.Key.IsErased||StoredStateFiler.Read(tr.GetObject(pair.Key,OpenMode.ForRead))!=pair.Value)throw EntityInputState.Stale();}
    }
    internal static ObjectAlignmentBounds Bounds(Entity e,Database db,Matrix3d worldToLocal,Transaction tr)
    {
        Extents3d ext;
        if(e is BlockReference br)
        {
            // Visible attributes are added from transformed copies after AdjustAlignment
            // recomputes their text position.
            ext=br.GeometryExtentsBestFit(worldToLocal);
            foreach(ObjectId id in br.AttributeCollection)
            {
                var a=(AttributeReference)tr.GetObject(id,OpenMode.ForRead);if(a.Invisible)continue;
                using var copy=(DBText)((Entity)a).GetTransformedCopy(worldToLocal);copy.AdjustAlignment(db);ext.AddExtents(copy.GeometricExtents);
            }
        }
        else
        {
            using var copy=e.GetTransformedCopy(worldToLocal);if(copy is DBText t)t.AdjustAlignment(db);ext=copy.GeometricExtents;
        }
        var b=new ObjectAlignmentBounds(ext.MinPoint.X,ext.MinPoint.Y,ext.MinPoint.Z,ext.MaxPoint.X,ext.MaxPoint.Y,ext.MaxPoint.Z);
        // The result is discarded; anything the calculator rejects in these bounds throws here.
        ObjectArrangementCalculator.Align(new[]{new ObjectAlignmentInput("bounds",b)},new ObjectAlignmentOptions(ObjectAlignmentMode.Near,DirectionTolerance));
        return b;
    }
    internal static void Point(Point3d value){if(!Finite(value.X)||!Finite(value.Y)||!Finite(value.Z))throw new ArgumentException("点坐标必须有限。");}
    internal static bool Finite(double x)=>!double.IsNaN(x)&&!double.IsInfinity(x);
    /// <summary>
    /// Calls, including argument evaluation, are removed from builds without DEBUG.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]internal static void Trace(string message)=>System.Diagnostics.Trace.WriteLine("[FsCadObjectArrangement] "+message);
}
