/*
 * Works out which product installation the tool belongs to and turns it into a diagnostic context.
 * Detect first relies on a packaged configuration file beside the executable. Only when that file
 * or its directory is absent does it fall back to scanning the 64-bit and 32-bit registry views
 * for each non-general product profile. A registry entry counts only if its install path contains
 * the executable directory, and exactly one distinct product-and-root match is accepted. Otherwise
 * Detect returns an installation carrying only an Error, which keeps the general profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Microsoft.Win32;
using OpsTools.Constants;
using OpsTools.Models;

namespace OpsTools.Services.Diagnostics
{
    /// <summary>
    /// ProductId and InstallRoot must be present in the JSON; Platforms may be omitted, and
    /// FromConfiguration then uses all of the product's platforms.
    /// </summary>
    [DataContract]
    public sealed class PackagedProductConfiguration
    {
        [DataMember]
        public string[] Platforms { get; set; }

        [DataMember(IsRequired = true)]
        public string ProductId { get; set; } = "";

        [DataMember(IsRequired = true)]
        public string InstallRoot { get; set; } = "";
    }

    public sealed class ProductInstallation
    {
        public ProductDiagnosticProfile Product { get; set; } = DiagnosticProfiles.Product("general");
        public string Root { get; set; } = "";
        public string Source { get; set; } = "";
        public string Error { get; set; } = "";
        public IReadOnlyList<string> Platforms { get; set; } = Array.Empty<string>();
        public string CallerProductName { get; set; } = "";
        /// <summary>
        /// A caller-supplied name wins over the profile name whenever it has non-whitespace text.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(CallerProductName)) return CallerProductName;
                return Product.Name;
            }
        }
        public string WindowTitle
        {
            get
            {
                // Only the general profile without a caller name gets the bare tool title; every
                // other case is prefixed with DisplayName.
                return Product.Id == "general" && string.IsNullOrWhiteSpace(CallerProductName)
                    ? "环境检查工具"
                    : DisplayName + " · 环境检查工具";
            }
        }

        /// <summary>
        /// The context receives DisplayName, so a caller name flows through; Platforms are not
        /// copied into it.
        /// </summary>
        public DiagnosticContext CreateContext()
        {
            return new DiagnosticContext
            {
                ProductId = Product.Id,
                ProductName = DisplayName,
                InstallRoot = Root,
                IdentitySource = Source,
                IdentityError = Error,
                RequiresFramework48 = Product.RequiresFramework48,
                UsesWebView2 = Product.UsesWebView2
            };
        }
    }

    public sealed class ProductInstallLocator
    {
        public const string ConfigurationFileName = "OpsTools.product.json";

        public ProductInstallation Detect(string executableDirectory)
        {
            var current = Path.GetFullPath(executableDirectory);
            // Only a missing file or directory falls through to the registry scan. Any other
            // failure, including invalid or rejected JSON from FromConfiguration, ends detection
            // with an error.
            try
            {
                using (var packaged = File.OpenRead(Path.Combine(current, ConfigurationFileName)))
                {
                    // Files over 1,048,576 bytes are rejected; the generic catch turns this into
                    // an Error result rather than a registry fallback.
                    if (packaged.Length > 1024 * 1024)
                        throw new InvalidDataException("安装配置文件过大。");
                    // UTF-8 with byte-order-mark detection, so a BOM at the start of the file is
                    // honored.
                    using (var reader = new StreamReader(packaged, Encoding.UTF8, true))
                        return FromConfiguration(reader.ReadToEnd(), current);
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (Exception ex)
            {
                return new ProductInstallation { Error = "安装配置读取失败：" + ex.Message };
            }
            var candidates = new List<ProductInstallation>();
            var warnings = new List<string>();
            var products = DiagnosticProfiles.Products.Where(p => p.Id != "general");
            foreach (var product in products)
            {
                // Both views are queried, so an install registered in both yields two candidates,
                // which the grouping below collapses.
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        string path;
                        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        using (var key = hklm.OpenSubKey(product.RegistryPath))
                            path = key?.GetValue("InstallPath") as string;
                        // Registered installs that do not contain the executable directory are
                        // skipped silently, so another install on the same machine is not taken
                        // for this one.
                        if (string.IsNullOrWhiteSpace(path) || !OwnsDirectory(path, current)) continue;
                        // Platforms lists only the profile platforms that have a matching
                        // subfolder under the install path.
                        candidates.Add(new ProductInstallation
                        {
                            Product = product,
                            Root = Path.GetFullPath(path),
                            Source = "当前工具所属的安装登记",
                            Platforms = product.Platforms.Where(id => Directory.Exists(Path.Combine(path, id))).ToArray()
                        });
                    }
                    catch (Exception ex) { warnings.Add("安装登记读取失败：" + ex.GetType().Name); }
                }
            }
            // The key joins the product id and the full root case-insensitively, so the same
            // product under both views, even with roots differing only in letter case, counts
            // once.
            var unique = candidates.GroupBy(p => p.Product.Id + "|" + p.Root, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).ToList();
            if (unique.Count == 1) return unique[0];
            // With no match, the error is the joined registry warnings, which is empty if no read
            // failed; more than one match gives the conflict message.
            return new ProductInstallation
            {
                Error = unique.Count > 1 ? "当前工具所属的安装登记有冲突。" : string.Join("；", warnings)
            };
        }

        public static ProductInstallation FromConfiguration(string json, string executableDirectory)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var configuration = (PackagedProductConfiguration)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(PackagedProductConfiguration)).ReadObject(stream)
                    ?? throw new InvalidDataException("安装配置为空。");
                // Rejects both a general profile and a blank root, so a configuration always names
                // a concrete product and location.
                var product = DiagnosticProfiles.Product(configuration.ProductId);
                if (product.Id == "general" || string.IsNullOrWhiteSpace(configuration.InstallRoot))
                    throw new InvalidDataException("安装配置必须指定所属产品及安装根目录。");
                // A relative InstallRoot resolves against the executable directory, so ".." from
                // C:\App\Tool gives C:\App; an absolute value replaces that directory.
                var root = Path.GetFullPath(Path.Combine(executableDirectory, configuration.InstallRoot));
                if (!OwnsDirectory(root, executableDirectory))
                    throw new InvalidDataException("安装配置的根目录不包含当前工具。");
                var platforms = configuration.Platforms ?? product.Platforms.ToArray();
                // Every listed platform must be declared by the profile. Duplicates pass this
                // check and are removed by Distinct below.
                if (platforms.Any(id => !product.Platforms.Contains(id)))
                    throw new InvalidDataException("安装配置包含该产品未声明的 CAD 平台。");
                return new ProductInstallation
                {
                    Product = product,
                    Root = root,
                    Source = "安装包配置",
                    Platforms = platforms.Distinct().ToArray()
                };
            }
        }

        public static bool OwnsDirectory(string installRoot, string executableDirectory)
        {
            // Trailing separators are trimmed so that "C:\App\" and "C:\App" compare equal.
            var root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var current = Path.GetFullPath(executableDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The appended separator stops false prefixes: root C:\App owns C:\App\Tool but not
            // C:\AppData.
            return current.Equals(root, StringComparison.OrdinalIgnoreCase)
                || current.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public static string LibraryDirectory(string installRoot, CadPlatformProfile platform)
        {
            // A blank root yields an empty string, which the native library check treats as not
            // run.
            return string.IsNullOrWhiteSpace(installRoot) ? "" : Path.Combine(installRoot, platform.Id);
        }
    }
}
