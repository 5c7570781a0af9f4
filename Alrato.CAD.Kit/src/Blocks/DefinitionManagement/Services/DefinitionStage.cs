using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Blocks.DefinitionManagement.Models;

namespace Alrato.CAD.Kit.Blocks.DefinitionManagement.Services;

internal sealed partial class DefinitionStage
{
    /// <summary>
    /// Builds the requested result in a private database, never in the drawing: a copy clones the
    /// selected reference with its definition closure and renames the definitions the plan names;
    /// a create clones the selected entities into a new definition whose origin is the base point.
    /// Import later clones the staged result into the drawing in one step.
    /// </summary>
    internal DefinitionStage(Database source, Transaction sourceTransaction, DefinitionRequest request, CancellationToken token)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        if (request is null) throw new ArgumentNullException(nameof(request));
        _sourceTransaction = sourceTransaction ?? throw new ArgumentNullException(nameof(sourceTransaction));
        SourceMap = new Dictionary<ObjectId, ObjectId>();
        NewDefinitions = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        Database = new Database(true, true);
        Transaction = null!;
        try
        {
            Transaction = Database.TransactionManager.StartTransaction();
            Space = SymbolUtilityServices.GetBlockModelSpaceId(Database);
            switch (request.Operation)
            {
                case BlockDefinitionOperation.Copy: StageCopy(source, request, token); break;
                case BlockDefinitionOperation.Create: StageCreate(source, request, token); break;
                default: throw new NotSupportedException("改名直接在图纸事务中进行，不使用私有暂存库。");
            }
        }
        catch
        {
            Close(Transaction);
            throw;
        }
    }

    private void StageCopy(Database source, DefinitionRequest request, CancellationToken token)
    {
        var selected = request.Sources[0];
        CloneFrom(source, new ObjectIdCollection([selected]), Space);
        DefinitionDatabaseState.Check(token);
        var sourceTable = (BlockTable)_sourceTransaction.GetObject(source.BlockTableId, OpenMode.ForRead);
        foreach (var change in request.Names)
        {
            if (!sourceTable.Has(change.SourceName) || !SourceMap.TryGetValue(sourceTable[change.SourceName], out var staged))
                throw new InvalidOperationException("暂存库中缺少待复制的定义：" + change.SourceName);
            var record = (BlockTableRecord)Transaction.GetObject(staged, OpenMode.ForWrite);
            record.Name = change.TargetName;
            NewDefinitions.Add(change.TargetName, staged);
        }
        Root = SourceMap[request.Root];
        var reference = (BlockReference)Transaction.GetObject(SourceMap[selected], OpenMode.ForWrite);
        if (reference.BlockTableRecord != Root) reference.BlockTableRecord = Root;
        if (request.CopyMode == BlockCopyMode.NewReference)
        {
            // The copy keeps the selected reference's attributes and scale; only its position
            // moves to the requested insertion point.
            Translate(reference, Point(request.Point) - reference.Position, Transaction);
            Reference = reference.ObjectId;
        }
    }

    private void StageCreate(Database source, DefinitionRequest request, CancellationToken token)
    {
        var name = request.Names[0].TargetName;
        var table = (BlockTable)Transaction.GetObject(Database.BlockTableId, OpenMode.ForWrite);
        var record = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
        Root = table.Add(record);
        Transaction.AddNewlyCreatedDBObject(record, true);
        NewDefinitions.Add(name, Root);
        CloneFrom(source, new ObjectIdCollection(request.Sources), Root);
        DefinitionDatabaseState.Check(token);
        // The base point becomes the definition origin.
        var offset = Point3d.Origin - Point(request.Point);
        foreach (var id in request.Sources)
            Translate((Entity)Transaction.GetObject(SourceMap[id], OpenMode.ForWrite), offset, Transaction);
        if (request.CreateMode != BlockCreateMode.ConvertToReference) return;
        var space = (BlockTableRecord)Transaction.GetObject(Space, OpenMode.ForWrite);
        var reference = new BlockReference(Point(request.Point), Root);
        space.AppendEntity(reference);
        Transaction.AddNewlyCreatedDBObject(reference, true);
        foreach (ObjectId id in record)
        {
            if (Transaction.GetObject(id, OpenMode.ForRead) is not AttributeDefinition { Constant: false } definition) continue;
            var attribute = new AttributeReference();
            attribute.SetAttributeFromBlock(definition, reference.BlockTransform);
            reference.AttributeCollection.AppendAttribute(attribute);
            Transaction.AddNewlyCreatedDBObject(attribute, true);
        }
        Reference = reference.ObjectId;
    }
}
