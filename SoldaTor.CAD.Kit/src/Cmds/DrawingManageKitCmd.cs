/*
 * Opens the drawing-management dialog, first making sure a user copy of the text style
 * configuration exists.
 */
using System.IO;
using Autodesk.AutoCAD.Runtime;
using SoldaTor.CAD.Common.TextStyleManage.Utils;
using SoldaTor.CAD.Common.UI;
using SoldaTor.CAD.Kit.Features.DrawingManage.ViewModels;
using SoldaTor.CAD.Kit.Features.DrawingManage.Views;
using Microsoft.Extensions.DependencyInjection;

namespace SoldaTor.CAD.Kit.Cmds;

public class DrawingManageKitCmd : FsCommand
{
    [CommandMethod(CmdGroupName, "SoldaTorHuiTuGuanLi", CommandFlags.Session)]
    public override void Run()
    {
        try
        {
            // The default file is copied only when no user file exists, so an existing user file
            // is never overwritten and File.Copy never meets an existing target.
            if (!File.Exists(TextStyleManager.UserConfigPath))
            {
                File.Copy(TextStyleManager.DefaultConfigPath, TextStyleManager.UserConfigPath);
            }
            var vm = KitApp.Services.GetRequiredService<DrawingManageViewModel>();
            var dialogService = KitApp.Services.GetRequiredService<IDialogService>();

            dialogService.ShowDialog(vm);
        }
        catch (System.Exception ex)
        {
            ProcessCommandException(ex);
        }
    }
}
