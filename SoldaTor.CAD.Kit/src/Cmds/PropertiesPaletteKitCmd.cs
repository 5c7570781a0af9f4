/*
 * Toggles the property palette: a visible palette is closed, a hidden one is shown and filled with
 * the objects the user had selected before running the command.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Extensions.DependencyInjection;
using SoldaTor.CAD.Kit.Features.PropertyPalette;

namespace SoldaTor.CAD.Kit.Cmds;

public class PropertiesPaletteKitCmd : FsCommand
{
    public const string CmdName = "SoldaTorPropertiesPalette";
    
    [CommandMethod(CmdGroupName, CmdName, PickFirstSessionFlags)]
    public override void Run()
    {
        try
        {
            var paletteView = Services.GetRequiredService<PropertyPalette>();
            if (paletteView.IsVisible)
            {
                paletteView.Close();
                return;
            }
            paletteView.Show();

            // 显示完面板后，尝试获取 AutoCAD 当前已选中的实体并加载进去
            PromptSelectionResult? psr = ActiveEd?.SelectImplied();
            // A missing editor, a failed selection or an empty one all load null; without an
            // active document ActiveEd is null, which makes psr null and this check true.
            if (psr?.Status != PromptStatus.OK || psr.Value.Count == 0)
            {
                paletteView.LoadEntities(null);
            }
            else
            {
                 paletteView.LoadEntities(psr.Value.GetObjectIds());
            }
        }
        catch (System.Exception ex)
        {
            ProcessCommandException(ex);
        }
    }
}
