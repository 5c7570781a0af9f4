/*
 * Draws a new axis line with its axis-number block from user input. The builder collects the axis
 * number, a start point and a jig-dragged end point into the parameter. Build then validates them,
 * draws a line on the axis layer that stops short of the end point, and inserts the number block
 * at the full end point. The prompts are meant to run in that order, since the start prompt shows
 * the number and the jig needs the start point.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using SoldaTor.CAD.AecEntity.Utils;
using SoldaTor.CAD.Common.LayerManage.Utils;
using SoldaTor.CAD.Kit.Cmds.Base;
using SoldaTor.CAD.Kit.Cmds.CmdParameters;
using SoldaTor.CAD.Kit.Diagnostics;
using SoldaTor.CAD.Kit.JigItems;

namespace SoldaTor.CAD.Kit.Cmds.CmdBuilders;

public sealed class DrawAxisLineBuilder(Document document, AxisLineParameter parameter) : ParameterBuilder<AxisLineParameter>(document, parameter)
{
    public DrawAxisLineBuilder PromptAxisNumber()
    {
        // Blank or whitespace-only input is raised as a PromptException, so callers handle it the
        // same way as a failed prompt.
        Parameter.AxisNumber = PromptString("\n请输入轴号（如 A, 1, A/1）");

        if (string.IsNullOrWhiteSpace(Parameter.AxisNumber))
        {
            throw new PromptException(PromptStatus.Error, "轴号不能为空!");
        }

        return this;
    }

    public string AxisNumber => Parameter.AxisNumber;

    /// <summary>
    /// This setter skips the blank check, which Build repeats.
    /// </summary>
    public DrawAxisLineBuilder SetAxisNumber(string axisNumber)
    {
        Parameter.AxisNumber = axisNumber;
        return this;
    }

    public DrawAxisLineBuilder PromptStartPoint()
    {
        Parameter.StartPoint = PromptPosition($"\n指定轴线起点（轴号: {Parameter.AxisNumber}）", true);

        return this;
    }

    public DrawAxisLineBuilder PromptEndPointJig()
    {
        // The jig is disposed when the method returns. The end point is stored only on OK; any
        // other status, including cancel, throws.
        using var jig= new AxisLineJig(Parameter.StartPoint, $"\n指定轴线终点: ");
        var result = Document.Editor.Drag(jig);

        if (result.Status == PromptStatus.OK)
        {
            Parameter.EndPoint = jig.EndPoint;
        }
        else
        {
            throw new PromptException(result.Status, "指定轴线终点时取消!");
        }

        return this;
    }

    public override bool Build()
    {
        if (string.IsNullOrWhiteSpace(Parameter.AxisNumber))
        {
            throw new ArgumentException("轴号不能为空!");
        }

        // Lengths of 400 or less are rejected: a 400-unit line fails and a 401-unit line passes.
        if (Parameter.StartPoint.DistanceTo(Parameter.EndPoint) <= 400)
        {
            throw new ArgumentException("轴线长度不能小于轴号圆的半径!");
        }

        var documentLock = Document.LockDocument();
        try
        {
            // The transaction is disposed at the end of the try block, before the finally releases
            // the lock. If an exception is thrown before Commit, the changes are aborted.
            using var trans = Document.TransactionManager.StartTransaction();
            // 图层获取
            var axisLineLayerName = LayerManager.EnsureLayerExist(trans, "AxisTag");
            var circleLayer = LayerManager.EnsureLayerExist(trans, "AxisCircleTag");
            var textLayer = LayerManager.EnsureLayerExist(trans, "AxisNumberTextTag"); 

            var blockTable = (BlockTable)trans.GetObject(Document.Database.BlockTableId, OpenMode.ForRead);
            var btr = (BlockTableRecord)trans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            // 1. 创建轴线（起点不变，终点缩短）
            var trimmedEnd = AxisLineHelper.CalcTrimmedLineEnd(Parameter.StartPoint, Parameter.EndPoint);
            var line = new Line(Parameter.StartPoint, trimmedEnd)
            {
                Layer = axisLineLayerName,
            };

            btr.AppendEntity(line);
            trans.AddNewlyCreatedDBObject(line, true);

            // 2. 创建轴号块（圆圈在终点处）
            AxisLineHelper.InsertAxisNumberBlock(trans, Document.Database, btr, Parameter.EndPoint, Parameter.AxisNumber, circleLayer, textLayer);

            trans.Commit();

            Document.Editor.WriteMessage($"\n成功绘制轴线, 轴号: {Parameter.AxisNumber}");
            return true;
        }
        finally
        {
            documentLock?.Dispose();
        }
    }
}
