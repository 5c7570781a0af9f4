/*
 * Builds the list of AutoCAD and ZWCAD installations for the user, detecting each product once per
 * CadService instance. Each entry is marked selected when its plug-in registration is already
 * present in the registry.
 */
using SoldaTor.Client.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldaTor.Client.Services;

public class CadService
{
    /// <summary>
    /// Filled on first access; a null detection result is not cached, so the next access detects
    /// again.
    /// </summary>
    IReadOnlyList<AutoCADInstallInfo>? _installCADs;
    List<ZWCADInstallInfo>? _installZWCADs;

    public IReadOnlyList<AutoCADInstallInfo>? InstallCADs 
        => _installCADs ?? (_installCADs = AutoCADInstallInfo.GetInstalledAutoCADVersions());
    public List<ZWCADInstallInfo>? InstallZWCADs
        => _installZWCADs ?? (_installZWCADs = ZWCADInstallInfo.GetInstalledZWCADs(2022f, 9999f));

    /// <summary>
    /// 加载所有CAD版本信息
    /// </summary>
    public List<CadVersionInfo> LoadAllCadVersions()
    {
        // AutoCAD entries come first, then ZWCAD; only AutoCAD entries carry Configs.
        var cadList = new List<CadVersionInfo>();
        
        // 1. 加载本地已安装的CAD
        if (InstallCADs != null)
        {
            foreach (var cad in InstallCADs)
            {
                // IsSelected mirrors the current HKCU registration, so already registered versions
                // start checked.
                bool isInstalled = CadRegistrationService.IsAutoCADPluginInstalled(cad.Version);
                
                cadList.Add(new CadVersionInfo
                {
                    DisplayName = cad.ReadableVersion,
                    VersionCode = cad.Version,
                    ProductType = CadProductType.AutoCAD,
                    InstallPath = cad.InstallPath,
                    Configs = cad.Configs.ToList(),
                    IsSelected = isInstalled
                });
            }
        }

        if (InstallZWCADs != null)
        {
            foreach (var cad in InstallZWCADs)
            {
                bool isInstalled = CadRegistrationService.IsZWCADPluginInstalled(cad.Ver);
                
                cadList.Add(new CadVersionInfo
                {
                    DisplayName = cad.Name,
                    VersionCode = cad.Ver,
                    ProductType = CadProductType.ZWCAD,
                    InstallPath = cad.CadLocation,
                    IsSelected = isInstalled
                });
            }
        }

        return cadList;
    }

    /// <summary>The display names of the detected AutoCAD releases, for error reports.</summary>
    public string[] GetDetectedAutoCadVersions()
        => InstallCADs?.Select(static cad => cad.ReadableVersion).ToArray() ?? [];
}
