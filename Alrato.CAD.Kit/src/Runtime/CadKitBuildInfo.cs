/*
 * Supplies the assembly version, with a fixed fallback text when the assembly has none, and the
 * load message built from it and the platform tag.
 */
using System.Reflection;

namespace Alrato.CAD.Kit.Runtime;

static class CadKitBuildInfo {
    internal const string Platform = "AC_2025";
    internal static string Version => typeof(CadKitBuildInfo).Assembly.GetName().Version?.ToString() ?? "未知版本";
    internal static string LoadedMessage =>
        $"\nFs.CAD.Kit {Version} [{Platform}] 已成功加载。\n" +
        "输入 FsCadTools 打开工具箱；输入 FsCadKitInfo 查看版本。\n";
}
