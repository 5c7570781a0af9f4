/*
 * Generates an axis grid in model space from a picked base point and from settings entered in a
 * WPF dialog. Build prompts for the point, shows the dialog and parses the X and Y spacing text.
 * Then, under one document lock and one transaction, it gets the three layer names from
 * LayerManager.EnsureLayerExist and calls the X and Y line generators. Each generator walks its
 * cumulative spacings, draws one line per grid position and passes that line's unshortened
 * endpoints to PlaceAxisNumberBlocks, which inserts number blocks according to the chosen
 * position. Nothing is kept unless the transaction is committed at the end.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using SoldaTor.CAD.Kit.Cmds.Base;
using SoldaTor.CAD.Kit.Diagnostics;
using SoldaTor.CAD.Common.LayerManage.Utils;
using SoldaTor.CAD.Kit.Features.AxisGrid.ViewModels;
using SoldaTor.CAD.Kit.Features.AxisGrid.Views;
using SoldaTor.CAD.AecEntity.Utils;
using SoldaTor.CAD.Kit.Utils;
using Microsoft.Extensions.DependencyInjection;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;

namespace SoldaTor.CAD.Kit.Cmds.CmdBuilders;

public sealed class GenerateAxisGridBuilder : ParameterBuilder
{
    public GenerateAxisGridBuilder(Document document) : base(document) { }

    public override bool Build()
    {
        // 提示点击轴网基点
        var basePoint = PromptPosition("\n指定轴网基点（左下角原点）: ", true);

        // 打开 WPF 窗口
        var vm = KitApp.Services.GetRequiredService<GenerateAxisGridViewModel>();
        var view = AcadSubWindowUtils.OwnByAcad(new GenerateAxisGridView(vm));

        // Closing the dialog without a true result, or without the view model's confirmation flag
        // set, is reported as a Cancel prompt exception, so nothing is drawn.
        if (view.ShowDialog() != true || !vm.IsConfirmed)
        {
            throw new PromptException(PromptStatus.Cancel);
        }

        // 解析间距
        var xSpacings = vm.ParseSpacings(vm.XSpacingText);
        // Both spacing lists are parsed even when only one direction is generated, because each
        // direction's line length depends on the other direction's total span.
        var ySpacings = vm.ParseSpacings(vm.YSpacingText);

        // This check runs only after the point is picked and the dialog is closed, so the user has
        // already entered everything when it fails.
        if (!vm.GenerateXAxis && !vm.GenerateYAxis)
        {
            throw new InvalidOperationException("请至少选择一个方向生成轴线。");
        }

        var ext = vm.ExtensionLength;

        var database = Document.Database;
        // The lock and the transaction are both disposed on exit, so an exception before Commit
        // leaves the drawing unchanged.
        using var __ = Document.LockDocument();
        using var trans = database.TransactionManager.StartTransaction();

        // 确保图层存在
        var axisLayer = LayerManager.EnsureLayerExist(trans, "AxisTag");
        var circleLayer = LayerManager.EnsureLayerExist(trans, "AxisCircleTag");
        var textLayer = LayerManager.EnsureLayerExist(trans, "AxisNumberTextTag");

        var bt = (BlockTable)trans.GetObject(database.BlockTableId, OpenMode.ForRead);
        // Model space is opened for write because every line and number block is appended to it.
        var btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

        // The totals set the length in the crossing direction: Y spacings of 3000 and 4000 give
        // totalYSpan 7000, so the vertical X-axis lines run from base Y minus ext to base Y plus
        // 7000 plus ext.
        var totalXSpan = xSpacings.Sum();
        var totalYSpan = ySpacings.Sum();

        // 生成 X 方向轴网（垂直线串）
        int xLineCount = 0;
        if (vm.GenerateXAxis)
        {
            xLineCount = GenerateXAxisLines(trans, database, btr, basePoint, xSpacings, totalYSpan, ext, axisLayer, circleLayer, textLayer, vm);
        }

        // 生成 Y 方向轴网（水平线串）
        int yLineCount = 0;
        if (vm.GenerateYAxis)
        {
            yLineCount = GenerateYAxisLines(trans, database, btr, basePoint, ySpacings, totalXSpan, ext, axisLayer, circleLayer, textLayer, vm);
        }

        // Commit happens only after both directions are drawn, so a failure in either direction
        // discards both.
        trans.Commit();

        Document.Editor.WriteMessage($"\n成功生成轴网：X 方向 {xLineCount} 条，Y 方向 {yLineCount} 条");
        return true;
    }

    /// <summary>生成 X 方向轴线（垂直串联线）</summary>
    private static int GenerateXAxisLines(Transaction trans, Database db, BlockTableRecord btr,
        Point3d basePoint, double[] spacings, double totalYSpan, double ext,
        string axisLayer, string circleLayer, string textLayer, GenerateAxisGridViewModel vm)
    {
        // Lines are placed left to right: with base X 0 and spacings [6000, 6000], they sit at X
        // 0, 6000 and 12000.
        var offsetX = basePoint.X;
        var bottomY = basePoint.Y - ext;
        var topY = basePoint.Y + totalYSpan + ext;

        // N spacings give N+1 lines; an empty spacing array still yields one line at the base X.
        var lineCount = spacings.Length + 1;

        for (var i = 0; i < lineCount; i++)
        {
            // The loop index i, the numbering mode and the start number together give the label
            // for the i-th line.
            var axisNumber = AxisLineHelper.GetAxisNumber(vm.XNumberingMode, vm.XStartNumber, i);

            var startPt = new Point3d(offsetX, bottomY, 0);
            var endPt = new Point3d(offsetX, topY, 0);

            // 放置编号的一端轴线缩短 400，为编号图块留出位置
            var direction = (endPt - startPt).GetNormal();
            var lineStart = startPt;
            var lineEnd = endPt;
            // With Start numbering the drawn line begins 400 units above the bottom end; for
            // example, bottomY -1000 gives a line starting at -600, while the block is still
            // placed at -1000.
            if (vm.XNumberPosition is AxisNumberPosition.Start or AxisNumberPosition.Both)
            {
                lineStart = startPt + direction * 400;
            }

            if (vm.XNumberPosition is AxisNumberPosition.End or AxisNumberPosition.Both)
            {
                lineEnd = endPt - direction * 400;
            }

            var line = new Line(lineStart, lineEnd) { Layer = axisLayer };
            btr.AppendEntity(line);
            trans.AddNewlyCreatedDBObject(line, true);

            // 在线两端放置编号图块（根据位置设置决定）
            PlaceAxisNumberBlocks(trans, db, btr, startPt, endPt, axisNumber, circleLayer, textLayer, vm.XNumberPosition);

            // The last line has no following spacing, so the offset only advances between lines.
            if (i < spacings.Length)
            {
                offsetX += spacings[i];
            }
        }

        return lineCount;
    }

    /// <summary>生成 Y 方向轴线（水平串联线）</summary>
    private static int GenerateYAxisLines(Transaction trans, Database db, BlockTableRecord btr,
        Point3d basePoint, double[] spacings, double totalXSpan, double ext,
        string axisLayer, string circleLayer, string textLayer, GenerateAxisGridViewModel vm)
    {
        // Mirrors the X generator: the lines run left to right at increasing Y and extend ext
        // beyond the total X span on both sides.
        var offsetY = basePoint.Y;
        var leftX = basePoint.X - ext;
        var rightX = basePoint.X + totalXSpan + ext;

        var lineCount = spacings.Length + 1;

        for (var i = 0; i < lineCount; i++)
        {
            var axisNumber = AxisLineHelper.GetAxisNumber(vm.YNumberingMode, vm.YStartNumber, i);

            var startPt = new Point3d(leftX, offsetY, 0);
            var endPt = new Point3d(rightX, offsetY, 0);

            // 放置编号的一端轴线缩短 400，为编号图块留出位置
            var direction = (endPt - startPt).GetNormal();
            var lineStart = startPt;
            var lineEnd = endPt;
            // Start and End here are the left and right ends, since the direction points toward
            // increasing X.
            if (vm.YNumberPosition is AxisNumberPosition.Start or AxisNumberPosition.Both)
            {
                lineStart = startPt + direction * 400;
            }

            if (vm.YNumberPosition is AxisNumberPosition.End or AxisNumberPosition.Both)
            {
                lineEnd = endPt - direction * 400;
            }

            var line = new Line(lineStart, lineEnd) { Layer = axisLayer };
            btr.AppendEntity(line);
            trans.AddNewlyCreatedDBObject(line, true);

            // 在线两端放置编号图块（根据位置设置决定）
            PlaceAxisNumberBlocks(trans, db, btr, startPt, endPt, axisNumber, circleLayer, textLayer, vm.YNumberPosition);

            if (i < spacings.Length)
            {
                offsetY += spacings[i];
            }
        }

        return lineCount;
    }

    /// <summary>
    /// 放置轴网编号图块
    /// </summary>
    /// <param name="trans">事务</param>
    /// <param name="db">数据库</param>
    /// <param name="btr">块表记录</param>
    /// <param name="startPt">线起点</param>
    /// <param name="endPt">线终点</param>
    /// <param name="axisNumber">编号文字</param>
    /// <param name="circleLayer">圆形标记图层</param>
    /// <param name="textLayer">文字图层</param>
    /// <param name="position">编号显示位置</param>
    private static void PlaceAxisNumberBlocks(Transaction trans, Database db, BlockTableRecord btr,
        Point3d startPt, Point3d endPt, string axisNumber,
        string circleLayer, string textLayer, AxisNumberPosition position)
    {
        // Position values other than Start, End and Both match no case, so no block is placed, and
        // the callers do not shorten the line either.
        switch (position)
        {
            case AxisNumberPosition.Start:
                // 起点
                AxisLineHelper.InsertAxisNumberBlock(trans, db, btr, startPt, axisNumber, circleLayer, textLayer);
                break;
            case AxisNumberPosition.End:
                // 终点
                AxisLineHelper.InsertAxisNumberBlock(trans, db, btr, endPt, axisNumber, circleLayer, textLayer);
                break;
            // Both inserts two blocks with the same number text, one at each unshortened end of
            // the line.
            case AxisNumberPosition.Both:
                // 两端
                AxisLineHelper.InsertAxisNumberBlock(trans, db, btr, startPt, axisNumber, circleLayer, textLayer);
                AxisLineHelper.InsertAxisNumberBlock(trans, db, btr, endPt, axisNumber, circleLayer, textLayer);
                break;
        }
    }
}
