/*
 * Shows a modal parameters window for dimension creation and returns the parameters the user
 * chose. It first builds a snapshot from the database: a summary of the current dimension style,
 * the style list, the distance unit and the precisions. The verify callback runs before reading,
 * before showing and after the window closes, so a change of context aborts the operation. If the
 * window is not accepted or has no parameters, it throws OperationCanceledException.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.Windows;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Dimensions.Creation.Views;
using Alrato.UI.CAD.DimStyles;
using Alrato.UI.CAD.Theming;
using Alrato.UI.CAD.Units;
using Alrato.UI.CAD.Windows;
namespace Alrato.CAD.Kit.Dimensions.Creation.Interaction;

internal sealed record ParameterSnapshot(string? CurrentStyle,
    IReadOnlyList<CadDimStyleItem> Styles, CadDistanceUnit DistanceUnit,
    int DistancePrecision, int AnglePrecision);

internal sealed record CreationParameters(CurveDimensionKind Kind, CreationDirection Direction,
    double AngleRadians, string StyleName, double Distance, bool IncludeRadii,
    bool IncludeTotal, bool UseBoundary, bool UseOutside, bool AllowStraightEdges);

internal static class CreationParameterInteraction
{
    internal static CreationParameters Read(Document document, Action verify,
        CreationParameterPage page, string? summary = null, bool chooseRangeSide = false,
        bool hasArcs = false)
    {
        verify();
        var database = document.Database;
        string? current = null;
        IReadOnlyList<CadDimStyleItem> styles = [];
        // The CrossingTotal and RangeEdges pages skip the style lookup and get an empty style list
        // and no summary.
        if (page is not CreationParameterPage.CrossingTotal
            and not CreationParameterPage.RangeEdges)
        {
            styles = CadDimStyleSnapshotProvider.Default.GetDimStyles();
            // The transaction opens the current dimension style record for its name;
            // GetDimstyleData supplies the effective scale and text height, and both are disposed
            // at the end of the block.
            using var transaction = database.TransactionManager.StartTransaction();
            var record = (DimStyleTableRecord)transaction.GetObject(database.Dimstyle, OpenMode.ForRead);
            using var data = database.GetDimstyleData();
            current = $"当前样式：{record.Name}。有效比例 {data.Dimscale:G6}，字高 {data.Dimtxt:G6} 图纸单位。";
        }
        // The integer value of LUNITS is cast directly to the unit enum; LUPREC and AUPREC give
        // the distance and angle precisions.
        var snapshot = new ParameterSnapshot(current, styles, (CadDistanceUnit)database.Lunits,
            database.Luprec, database.Auprec);
        verify();
        var window = new CreationParametersWindow(page, snapshot, summary, chooseRangeSide,
            hasArcs, CadThemeBridge.ReadCurrentVariant());
        var accepted = CadModalWindow.Show(window);
        verify();
        // Only an explicit true result with non-null Parameters counts as accepted; a false or
        // null result cancels.
        return accepted == true && window.Parameters is { } value
            ? value : throw new OperationCanceledException();
    }
}
