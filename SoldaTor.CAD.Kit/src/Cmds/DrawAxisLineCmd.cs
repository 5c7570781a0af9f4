/*
 * Registers a command that draws axis lines one after another until the user stops. The first pass
 * prompts for an axis number and works out whether it can auto-increment. Later passes reuse that
 * number or derive the next one. Each pass then prompts for two points and builds the line.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using SoldaTor.CAD.AecEntity.Utils;
using SoldaTor.CAD.Common.Diagnostics;
using SoldaTor.CAD.Kit.Attributes;
using SoldaTor.CAD.Kit.Cmds.CmdBuilders;
using SoldaTor.CAD.Kit.Cmds.CmdParameters;
using SoldaTor.CAD.Kit.Diagnostics;
using Serilog;

namespace SoldaTor.CAD.Kit.Cmds;

[WizardCommand("绘制轴线", "绘制轴线", "柱梁轴线")]
public sealed class DrawAxisLineCmd : FsCommand
{
    public const string Name = "绘制轴线";
    public const string GlobalName = "SoldaTorHuiZhiZhouXian";

    public override string CommandName => GlobalName;

    [CommandMethod(CmdGroupName, GlobalName)]
    public override void Run()
    {
        try
        {
            EnsureActiveDocument();

            string? currentAxisNumber = null;
            AxisNumberingMode currentMode = AxisNumberingMode.None;
            string currentPrefix = "";
            bool isAutoIncrement = false;
            int currentIndex = 0;

            // Only a PromptException from any step ends this loop; any other exception leaves it
            // through the outer catch and ends the command.
            while (true)
            {
                try
                {
                    // A fresh builder and parameter are made for every line, so only the numbering
                    // locals above carry over between lines.
                    DrawAxisLineBuilder builder =
                        new DrawAxisLineBuilder(ActiveDoc!, new AxisLineParameter());

                    if (currentAxisNumber is null)
                    {
                        // 第一次执行，走完整流程
                        builder.PromptAxisNumber();
                        currentAxisNumber = builder.AxisNumber;

                        // 解析编号模式
                        isAutoIncrement = AxisLineHelper.TryDetermineNumberingMode(currentAxisNumber,
                            out currentMode, out currentPrefix);
                        currentIndex = 0;
                    }
                    else
                    {
                        // When the first number fits no increment pattern, it is reused for every
                        // later line; otherwise the index is raised before use, so the second line
                        // asks for index 1, the third for 2.
                        if (isAutoIncrement)
                            currentAxisNumber =
                                AxisLineHelper.GetAxisNumber(currentMode, currentPrefix, ++currentIndex);
                        builder.SetAxisNumber(currentAxisNumber);
                    }

                    // 绘制并构建轴线
                    builder.PromptStartPoint()
                        .PromptEndPointJig()
                        .Build();
                }
                catch (PromptException)
                {
                    // 跳出循环，命令结束
                    break;
                }
            }
        }
        catch (System.Exception ex)
        {
            ProcessCommandException(ex);
        }
    }
}
