/*
 * Shows a temporary preview of planned moves or copies as transient graphics, without changing the
 * database. The constructor makes transformed in-memory copies of up to MaximumDetailedEntities
 * source items, plus the visible attributes of block references and an optional reference Xline.
 * It registers each copy with the transient manager and sets Visible to false if any registration
 * fails. Dispose erases the registered transients and disposes every copy; it runs only once, and
 * the constructor calls it itself on failure before rethrowing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Alrato.CAD.Kit.Objects.Arrangement.Interaction;

internal sealed class ArrangementGraphicPreview : IDisposable
{
    /// <summary>
    /// The cap counts source items, not drawn objects, so attribute copies and the Xline come on
    /// top of it.
    /// </summary>
    internal const int MaximumDetailedEntities = 1000;

    private bool _disposed;

    /// <summary>
    /// Holds every copy created, for disposal, whether or not the transient manager accepted it.
    /// </summary>
    private readonly List<Entity> _entities = [];

    /// <summary>
    /// Holds only the copies that AddTransient accepted, so EraseTransient is called for those
    /// alone.
    /// </summary>
    private readonly HashSet<Entity> _registered = [];

    /// <summary>
    /// The same collection is passed to both AddTransient and EraseTransient.
    /// </summary>
    private readonly IntegerCollection _viewports = [];

    internal bool Visible { get; private set; } = true;

    internal ArrangementGraphicPreview(
        Database db,
        IEnumerable<(ObjectId Id, Matrix3d Transform)> items,
        Point3d? lineOrigin = null,
        Vector3d? lineDirection = null)
    {
        try
        {
            if (lineOrigin is { } origin && lineDirection is { } direction)
                Add(new Xline { BasePoint = origin, UnitDir = direction, ColorIndex = 1 });

            // The transaction is used only to read objects and is never committed; the transformed
            // copies are independent of it.
            using var transaction = db.TransactionManager.StartTransaction();
            foreach (var item in items.Take(MaximumDetailedEntities))
            {
                var entity = (Entity)transaction.GetObject(item.Id, OpenMode.ForRead);
                Add(entity.GetTransformedCopy(item.Transform));
                if (entity is not BlockReference insert) continue;
                foreach (ObjectId attributeId in insert.AttributeCollection)
                {
                    var attribute = (AttributeReference)transaction.GetObject(attributeId, OpenMode.ForRead);
                    // Invisible attributes are skipped, and each visible one gets the same
                    // transform as its block reference.
                    if (!attribute.Invisible) Add(attribute.GetTransformedCopy(item.Transform));
                }
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void Add(Entity copy)
    {
        _entities.Add(copy);
        if (TransientManager.CurrentTransientManager.AddTransient(
            copy, TransientDrawingMode.DirectShortTerm, 0, _viewports))
            _registered.Add(copy);
        else Visible = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The finally block disposes the copies and clears both lists even if erasing a transient
        // throws.
        try { foreach (Entity entity in _registered) TransientManager.CurrentTransientManager.EraseTransient(entity, _viewports); }
        finally
        {
            foreach (Entity entity in _entities) entity.Dispose();
            _registered.Clear();
            _entities.Clear();
        }
    }
}
