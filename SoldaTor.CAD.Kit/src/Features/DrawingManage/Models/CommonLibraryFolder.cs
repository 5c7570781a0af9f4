/*
 * Bindable description of one common-library folder: its name, identifier, default source path,
 * description and whether it exists in the target, with change-notifying properties generated from
 * the fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Models;

public partial class CommonLibraryFolder : ObservableObject
{
    [ObservableProperty] private string _folderName = string.Empty;
    [ObservableProperty] private string _folderIdentifier = string.Empty;
    [ObservableProperty] private string _defaultSourcePath = string.Empty;
    [ObservableProperty] private bool _existsInTarget;
    [ObservableProperty] private string _description = string.Empty;
}
