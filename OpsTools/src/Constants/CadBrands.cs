using System;
using System.Collections.Generic;
using System.Linq;

namespace OpsTools.Constants;

/// <summary>A CAD maker's program: its executable, display name and where its installs are registered.</summary>
public sealed class CadBrand
{
    public CadBrand(string brand, string executable, string displayName, bool yearFromMajor, string registryRoot)
    {
        Brand = brand; Executable = executable; DisplayName = displayName; YearFromMajor = yearFromMajor; RegistryRoot = registryRoot;
    }

    public string Brand { get; }
    public string Executable { get; }
    public string DisplayName { get; }
    /// <summary>True where the file version's major number is the year (22.x is 2022).</summary>
    public bool YearFromMajor { get; }
    /// <summary>HKLM key whose subkeys are releases, each holding one subkey per installed product.</summary>
    public string RegistryRoot { get; }
}

public static class CadBrands
{
    public const string AutoCad = "AutoCAD", ZwCad = "ZWCAD";

    public static IReadOnlyList<CadBrand> All { get; } = new[]
    {
        new CadBrand(AutoCad, "acad.exe", "AutoCAD", false, @"SOFTWARE\Autodesk\AutoCAD"),
        new CadBrand(ZwCad, "zwcad.exe", "中望 CAD", true, @"SOFTWARE\ZWSOFT\ZWCAD"),
    };

    /// <summary>Null for an unknown brand.</summary>
    public static CadBrand? ForBrand(string brand) =>
        All.FirstOrDefault(b => string.Equals(b.Brand, brand, StringComparison.OrdinalIgnoreCase));

    /// <summary>Null for an executable no brand uses.</summary>
    public static CadBrand? ForExecutable(string executable) =>
        All.FirstOrDefault(b => string.Equals(b.Executable, executable, StringComparison.OrdinalIgnoreCase));
}
