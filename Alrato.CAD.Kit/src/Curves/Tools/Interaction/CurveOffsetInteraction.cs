/*
 * Pins the offset command to the drawing context that was active when it started: document,
 * database, current space, viewport and UCS. Verify compares that snapshot with the live state and
 * throws on any difference. Prompt calls Verify before and after the modal window. It maps the
 * snapshotted layers to ids, shows the window, and then re-checks the chosen or default layer in a
 * fresh transaction before returning the parameters and the confirmed layer id.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Curves.Tools.Models;
using Alrato.CAD.Kit.Curves.Tools.Views;
using Alrato.UI.CAD.Layers;
using Alrato.UI.CAD.Theming;
using Alrato.UI.CAD.Windows;
using System.Collections.Generic;
namespace Alrato.CAD.Kit.Curves.Tools.Interaction;
internal sealed class CurveOffsetInteraction
{
    private readonly Document _document;
    /// <summary>
    /// Native pointers serve as identities, so switching to another document or database is
    /// detected even when names match.
    /// </summary>
    private readonly nint _documentIdentity;
    private readonly nint _databaseIdentity;
    private readonly ObjectId _space;
    private readonly (int Mode, ObjectId Viewport) _viewport;
    internal CurveOffsetInteraction(Document document)
    {
        _document = document;
        _documentIdentity = document.UnmanagedObject;
        _databaseIdentity = document.Database.UnmanagedObject;
        _space = document.Database.CurrentSpaceId;
        _viewport = ReadViewport(document);
        Ucs = document.Editor.CurrentUserCoordinateSystem;
    }
    internal Matrix3d Ucs { get; }
    internal void Verify()
    {
        var current = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        if (current is null || current.UnmanagedObject != _documentIdentity || current.Database.UnmanagedObject != _databaseIdentity
            || current.Database.CurrentSpaceId != _space || ReadViewport(current) != _viewport || !current.Editor.CurrentUserCoordinateSystem.Equals(Ucs))
            throw new InvalidOperationException("当前图纸、空间、视口或 UCS 已变化，请重新运行偏移命令。");
    }
    private static (int Mode, ObjectId Viewport) ReadViewport(Document document)
    {
        var mode = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("CVPORT"));
        // In model space, or when CVPORT is 1 or less, the viewport id is stored as Null so that
        // only the mode is compared. In a layout with CVPORT 2, the current viewport object id is
        // captured.
        return (mode, document.Database.TileMode || mode <= 1 ? ObjectId.Null : document.Editor.CurrentViewportObjectId);
    }
    internal CurveOffsetParameters? Prompt(ObjectId defaultLayer, bool visibleOffset, int maximumLevels, out ObjectId confirmedLayer)
    {
        confirmedLayer = ObjectId.Null;
        Verify();
        var database = _document.Database;
        var layers = CadLayerSnapshotProvider.Default.GetLayersSnapshot(_documentIdentity);
        // Names are looked up without regard to case, so a name from the window that differs only
        // in case still resolves.
        var resolved = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        string defaultName;
        CurveOffsetWindow window;
        CurveOffsetParameters? parameters;
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            defaultName = ((LayerTableRecord)transaction.GetObject(defaultLayer, OpenMode.ForRead)).Name;
            var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            // Snapshot layers missing from the table are left out, so choosing one later raises
            // LayerChanged.
            foreach (var layer in layers) if (table.Has(layer.Name)) resolved[layer.Name] = table[layer.Name];
        }
        window = new CurveOffsetWindow(visibleOffset, maximumLevels, defaultName, layers, CadThemeBridge.ReadCurrentVariant());
        CadModalWindow.Show(window);
        parameters = window.Parameters;
        if (parameters is null) return null;
        // The modal window gives the user time to change documents, space, viewport or UCS, so the
        // context is checked again.
        Verify();
        var usingDefault = string.IsNullOrEmpty(parameters.LayerName);
        var resolvedName = usingDefault ? defaultName : parameters.LayerName;
        // An empty LayerName means the default layer. That default must still map to the same id
        // and, for a visible offset, must still be the current layer.
        if (!resolved.TryGetValue(resolvedName, out var layerId)
            || (usingDefault && (layerId != defaultLayer || (visibleOffset && database.Clayer != defaultLayer))))
            throw LayerChanged();
        // A fresh transaction confirms that the name still maps to the id captured before the
        // window opened.
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (!table.Has(resolvedName) || table[resolvedName] != layerId) throw LayerChanged();
        }
        confirmedLayer = layerId;
        return parameters;
    }
    internal static ObjectId ResolveLayer(Database database, Transaction transaction, string? layerName, ObjectId fallback)
    {
        // A null, empty or whitespace name returns the fallback without opening the layer table.
        if (string.IsNullOrWhiteSpace(layerName)) return fallback;
        var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        return table.Has(layerName) ? table[layerName] : throw new ArgumentException("输出图层不存在，请先创建图层。");
    }
    private static InvalidOperationException LayerChanged() => new("已选输出图层或默认图层已变化，请重新运行偏移命令。");
}
