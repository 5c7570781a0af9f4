using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using OpsTools.Constants;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics;

public sealed class CadInstallationScan
{
    public List<CadInstallation> Installations { get; } = new();
    /// <summary>One line per key or view that could not be read.</summary>
    public List<string> Errors { get; } = new();
}

/// <summary>
/// Lists installed CAD programs from HKLM: each brand's root holds one key per release, and each
/// release one key per installed product with its Location, ProductName and Release values.
/// </summary>
public sealed class CadInstallationService
{
    public CadInstallationScan Read()
    {
        var scan = new CadInstallationScan();
        foreach (var brand in CadBrands.All)
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var root = hklm.OpenSubKey(brand.RegistryRoot);
                if (root == null) continue;
                foreach (var release in root.GetSubKeyNames())
                {
                    try
                    {
                        using var releaseKey = root.OpenSubKey(release);
                        if (releaseKey == null) continue;
                        foreach (var product in releaseKey.GetSubKeyNames())
                        {
                            using var productKey = releaseKey.OpenSubKey(product);
                            var directory = (productKey?.GetValue("Location") ?? productKey?.GetValue("AcadLocation")) as string;
                            if (string.IsNullOrWhiteSpace(directory)) continue;
                            directory = directory.TrimEnd('\\', '/');
                            // The same install can be visible in both registry views.
                            if (scan.Installations.Any(i => i.Brand == brand.Brand && string.Equals(i.Directory, directory, StringComparison.OrdinalIgnoreCase))) continue;
                            scan.Installations.Add(new CadInstallation
                            {
                                Brand = brand.Brand,
                                Name = productKey!.GetValue("ProductName") as string ?? brand.DisplayName + " " + release,
                                Version = productKey.GetValue("Release") as string ?? release,
                                Directory = directory,
                                RegistryView = view == RegistryView.Registry64 ? "64 位" : "32 位",
                                DirectoryExists = Directory.Exists(directory),
                                Source = @"HKLM\" + brand.RegistryRoot + "\\" + release + "\\" + product
                            });
                        }
                    }
                    catch (Exception ex) { scan.Errors.Add(brand.Brand + " " + release + "（" + view + "）：" + ex.Message); }
                }
            }
            catch (Exception ex) { scan.Errors.Add(brand.Brand + "（" + view + "）：" + ex.Message); }
        }
        return scan;
    }

    /// <summary>Fills the CAD inventory section; read errors become one optional Information finding.</summary>
    public void Collect(DiagnosticSection section)
    {
        var scan = Read();
        section.CadInstallations.AddRange(scan.Installations.OrderBy(i => i.Name));
        section.Value("已登记 CAD", scan.Installations.Count.ToString());
        if (scan.Errors.Count > 0)
            section.Finding("CadInventoryRead", "部分 CAD 安装登记未读取", DiagnosticStatus.Information,
                "部分 CAD 安装登记未能读取，其他已完成的检查结果仍可使用。", "需要进一步分析时，将报告交给技术支持。",
                string.Join("\n", scan.Errors), false);
    }
}
