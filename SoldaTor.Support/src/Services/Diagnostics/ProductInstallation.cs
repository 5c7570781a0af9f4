/*
 * Finds where the product is installed and which platform subdirectories it contains. Detect reads
 * InstallPath under the product's HKLM registry key in both the 64-bit and 32-bit views, then
 * Resolve picks a root from a hint or a single registration and lists existing platform
 * subdirectories. ProductInstallation carries that result and copies it into a DiagnosticContext
 * through CreateContext. LibraryDirectory gives the per-platform folder that native library
 * collection reads from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SoldaTor.Support.Constants;
using SoldaTor.Support.Models;
using Microsoft.Win32;

namespace SoldaTor.Support.Services.Diagnostics;

/// <summary>
/// Describes the resolved product installation and the platform subdirectories found in it.
/// </summary>
public sealed class ProductInstallation
{
    public ProductDiagnosticProfile Product => DiagnosticProfiles.Current;
    public string DisplayName => Product.Name;
    public string WindowTitle => DisplayName + "支持工具";

    public DiagnosticContext CreateContext() =>
        new()
        {
            ProductId = Product.Id,
            ProductName = DisplayName,
            InstallRoot = Root,
            IdentitySource = Source,
            IdentityError = Error,
            RequiresFramework48 = Platforms.Any(p => p is "AC_2019" or "AC_2021" or "ZW_2022"),
            UsesWebView2 = Product.UsesWebView2
        };
    public string Root { get; set; } = "";
    public string Source { get; set; } = "";
    public string Error { get; set; } = "";
    public IReadOnlyList<string> Platforms { get; set; } = Array.Empty<string>();
}

public sealed class ProductInstallLocator
{
    public ProductInstallation Detect(string rootHint = "")
    {
        var registered = new List<string>();
        var failures = new List<string>();
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                // Each view is tried separately; an exception in one view, including Normalize
                // rejecting the registered value, is recorded and the other view is still read.
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey? key = root.OpenSubKey(DiagnosticProfiles.Current.RegistryPath);
                // Both views can return the same path, and Resolve removes such duplicates
                // ignoring case.
                if (key?.GetValue("InstallPath") is string value && !string.IsNullOrWhiteSpace(value))
                    registered.Add(Normalize(value));
            }
            catch (Exception ex)
            {
                failures.Add(view + "：" + ex.Message);
            }
        }
        ProductInstallation installation = Resolve(registered, rootHint);
        if (failures.Count > 0)
            installation.Error = string.Join("；", new[] { installation.Error }.Concat(failures).Where(s => s.Length > 0));
        return installation;
    }

    public static ProductInstallation Resolve(IEnumerable<string> registeredRoots, string rootHint)
    {
        var roots = registeredRoots.Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A hint always wins. Without one, a root is chosen only when exactly one distinct
        // registration exists, so zero or two or more give an empty root. Normalize throws on an
        // invalid hint, and that exception leaves Resolve and Detect.
        string root = rootHint.Length > 0 ? Normalize(rootHint) : roots.Count == 1 ? roots[0] : "";
        // The source counts as confirmed only when the chosen root matches a registration,
        // ignoring case.
        bool trusted = root.Length > 0 && roots.Contains(root, StringComparer.OrdinalIgnoreCase);
        return new ProductInstallation
        {
            Root = root,
            Source = trusted ? "闪电围护 HKLM 安装登记" : "安装位置尚未核对",
            Error = trusted ? "" : root.Length > 0 ? "指定目录未匹配本产品安装登记，仅作只读路径线索。" : roots.Count > 1 ? "发现多个安装位置，请从对应客户端打开工具或用 --root 指定。" : "未发现本产品安装登记，仍可检查基础环境。",
            Platforms = root.Length == 0 ? Array.Empty<string>() :
                DiagnosticProfiles.Current.Platforms.Where(p => Directory.Exists(Path.Combine(root, p))).ToArray()
        };
    }

    public static string Normalize(string path)
    {
        // Accepts only drive-letter absolute paths: relative paths, drive-relative forms such as
        // C:foo, UNC paths and device prefixes are rejected.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
            path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal) ||
            path.Length < 3 || path[1] != ':' || !char.IsLetter(path[0]) || (path[2] != '\\' && path[2] != '/'))
            throw new ArgumentException("请选择本地普通绝对路径。");
        string full = Path.GetFullPath(path);
        // Trailing separators are trimmed except on a drive root, so c:\App\ becomes c:\App while
        // C:\ stays C:\.
        return full.Length > 3 ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
    }

    public static string LibraryDirectory(string installRoot, CadPlatformProfile platform)
    {
        // An empty result tells Collect to mark the section NotRun.
        if (string.IsNullOrWhiteSpace(installRoot)) return "";
        return Path.Combine(installRoot, platform.Id);
    }
}
