/*
 * Takes a snapshot of each layer record and supplies the shared guards that the layer commands run
 * around a transaction. ReadLayers reads the layer table and builds a LayerCadState for each
 * record, keyed by ObjectId. Comparing these snapshots can show that a layer changed after a
 * preview. Live, RequireUndo and Stale support that check, and LayerCommandInput handles the Apply
 * prompt and the redraw after commit.
 */
namespace Alrato.CAD.Kit.Layers.Common;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.EditorInput;

internal sealed record LayerCadState(
    ObjectId Id, string Name, bool IsOff, bool IsFrozen, bool IsLocked, bool IsDependent,
    EntityColor Color, string ColorName, string ColorBook, ObjectId Linetype, ObjectId MaterialId,
    int Weight, bool Plottable, string Description, string XData)
{
    /// <summary>
    /// Uppercase hex of the handle value, so handle 255 gives "FF". The invariant culture keeps the
    /// key the same in every locale.
    /// </summary>
    internal string Key => Id.Handle.Value.ToString("X", CultureInfo.InvariantCulture);

    internal static LayerCadState Read(LayerTableRecord layer)
    {
        // The Color and ResultBuffer wrappers are disposed once their values are copied. Extended
        // data becomes "typecode:encoded" entries joined by "|", or an empty string when the layer
        // has none.
        using var color = layer.Color; using var data = layer.XData; return new(
            layer.ObjectId, layer.Name, layer.IsOff, layer.IsFrozen, layer.IsLocked, layer.IsDependent, color.EntityColor,
            color.ColorName, color.BookName, layer.LinetypeObjectId, layer.MaterialId, (int)layer.LineWeight,
            layer.IsPlottable, layer.Description, data == null ? string.Empty : string.Join("|", data.AsArray().Select(x =>
                $"{x.TypeCode}:{Encode(x.Value)}")));
    }
    private static string Encode(object value)
    {
        // Doubles, points and vectors use round-trip "R" formatting, so equal values always give
        // equal text.
        var text = value is byte[] binary ? Convert.ToBase64String(binary)
            : value is double number ? number.ToString("R", CultureInfo.InvariantCulture)
            : value is Point3d point ? $"{point.X.ToString("R", CultureInfo.InvariantCulture)},{point.Y.ToString("R", CultureInfo.InvariantCulture)},{point.Z.ToString("R", CultureInfo.InvariantCulture)}"
            : value is Vector3d vector ? $"{vector.X.ToString("R", CultureInfo.InvariantCulture)},{vector.Y.ToString("R", CultureInfo.InvariantCulture)},{vector.Z.ToString("R", CultureInfo.InvariantCulture)}"
            : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        // The Base64 wrapping keeps a ":" or "|" inside a value from clashing with the separators
        // used by Read.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }
}

internal static class LayerChecks
{
    internal static Dictionary<ObjectId, LayerCadState> ReadLayers(Database database, Transaction transaction, CancellationToken token)
    {
        var result = new Dictionary<ObjectId, LayerCadState>();
        var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        foreach (ObjectId id in table)
        {
            // Checked before each record so a large layer table can be interrupted.
            Cancellation(token);
            result.Add(id, LayerCadState.Read((LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead)));
        }
        return result;
    }
    internal static bool Live(Database database, ObjectId id) =>
        !id.IsNull && id.IsValid && !id.IsErased && id.Database.UnmanagedObject == database.UnmanagedObject;
    internal static void Cancellation(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A user break in the host is reported as the same exception type as a token cancellation.
        if (HostApplicationServices.Current.UserBreak()) throw new OperationCanceledException("用户已取消 CAD 操作。", token);
    }
    internal static void RequireUndo(Database database)
    {
        // Refuses to run rather than turning undo recording on itself.
        if (!database.UndoRecording) throw new InvalidOperationException("数据库未启用撤销记录；本工具不改变用户配置，请启用后重试。");
    }
    internal static InvalidOperationException Stale() => new("数据库、图层或会话在预览后已变化，请重新预检；未提交修改。");
}

internal static class LayerCommandInput
{
    internal static bool Confirm(Editor editor, string prompt)
    {
        var options = new PromptKeywordOptions("\n" + prompt) { AllowNone = true };
        options.Keywords.Add("Apply", "Apply", "执行(Apply)");
        options.Keywords.Add("Cancel", "Cancel", "取消(Cancel)");
        options.Keywords.Default = "Cancel";
        var result = editor.GetKeywords(options);
        // Only an OK result that carries Apply confirms. Cancel, Esc or any other status returns
        // false.
        return result.Status == PromptStatus.OK && string.Equals(result.StringResult, "Apply", StringComparison.OrdinalIgnoreCase);
    }

    internal static void Refresh(Editor editor)
    {
        // A regen failure is logged and shown but not rethrown, because the changes are already
        // committed.
        try { editor.Regen(); }
        catch (System.Exception error) { System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][Layers] committed; regen failed: " + error); editor.WriteMessage("\n修改已提交，刷新显示失败，请执行 REGEN：{0}", error.Message); }
    }
}
