/*
 * Registers a command that has the user pick an axis number and then the axis lines, and hands
 * both to a builder that writes the result.
 */
using Autodesk.AutoCAD.Runtime;
using SoldaTor.CAD.Kit.Attributes;
using SoldaTor.CAD.Kit.Cmds.CmdBuilders;
using SoldaTor.CAD.Kit.Cmds.CmdParameters;

namespace SoldaTor.CAD.Kit.Cmds;

[WizardCommand("轴线", "定义轴线", "柱梁轴线")]
public sealed class DefineAxisLineCmd : FsCommand
{
    public const string Name = "轴线";
    public const string GlobalName = "SoldaTorDingYiZhouXian";

    public override string CommandName => GlobalName;

    [CommandMethod(CmdGroupName, GlobalName)]
    public override void Run()
    {
        try
        {
            EnsureActiveDocument();

            using DefineAxisLineBuilder builder = new DefineAxisLineBuilder(ActiveDoc!, new AxisLineParameter());
            builder.SelectAxisNumber()
                .SelectAxisLines()
                .Build();
        }
        catch (System.Exception ex)
        {
            ProcessCommandException(ex);
        }
    }
}
