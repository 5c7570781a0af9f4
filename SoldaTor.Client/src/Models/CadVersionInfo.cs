using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldaTor.Client.Models;

/// <summary>The CAD products the client can detect and launch.</summary>
public enum CadProductType
{
    AutoCAD,
    ZWCAD,
    GStarCAD
}

/// <summary>
/// One installed CAD version as listed on the launch and settings pages. IsSelected is the
/// "load with CAD" registration; IsHomeCad marks the CAD that Launch starts.
/// </summary>
public partial class CadVersionInfo : ObservableObject
{
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>AutoCAD release key (for example R24.1) or ZWCAD version key (for example 2024).</summary>
    public string VersionCode { get; set; } = string.Empty;

    public CadProductType ProductType { get; set; }

    /// <summary>Full path of the CAD executable.</summary>
    public string InstallPath { get; set; } = string.Empty;

    public List<string> Configs { get; set; } = [];

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isHomeCad;
}
