/*
 * Registers a command that checks for an active document and then lets a grid builder generate an
 * axis grid in it.
 */
using Autodesk.AutoCAD.Runtime;
using SoldaTor.CAD.Kit.Attributes;
using SoldaTor.CAD.Kit.Cmds.CmdBuilders;

namespace SoldaTor.CAD.Kit.Cmds;

/// <summary>
/// 生成轴网命令
/// </summary>
[WizardCommand("生成轴网", "生成轴网", "柱梁轴线")]
public sealed class GenerateAxisGridCmd : FsCommand
{
    public const string Name = "生成轴网";
    public const string GlobalName = "SoldaTorShengChengZhouWang";

    public override string CommandName => GlobalName;

    [CommandMethod(CmdGroupName, GlobalName)]
    public override void Run()
    {
        try
        {
            EnsureActiveDocument();

            // The builder receives the document already confirmed non-null by
            // EnsureActiveDocument; any failure during Build is reported by
            // ProcessCommandException.
            GenerateAxisGridBuilder generator = new(ActiveDoc!);
            generator.Build();
        }
        catch (System.Exception ex)
        {
            ProcessCommandException(ex);
        }
    }
}
