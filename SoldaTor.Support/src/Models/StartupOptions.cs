/*
 * Parses command-line arguments into at most one install root, CAD executable and report
 * directory; each option takes the next argument as its value, normalized through
 * ProductInstallLocator.Normalize.
 */
using SoldaTor.Support.Services.Diagnostics;
using System;

namespace SoldaTor.Support.Models;

public sealed class StartupOptions {
    public string InstallRoot { get; private set; } = "";
    public string CadExecutable { get; private set; } = "";
    public string ReportDirectory { get; private set; } = "";

    public static StartupOptions Parse(string[] arguments) {
        var options = new StartupOptions();
        for (int i = 0; i < arguments.Length; i++) {
            var arg = arguments[i];
            // "--open" is skipped only as the first argument; anywhere else it consumes a value
            // and is then rejected as unknown.
            if (arg == "--open" && i == 0) continue;
            // E.g. ["--root","--cad","x"] throws for --root, because its value starts with "--".
            if (++i >= arguments.Length || arguments[i].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("参数缺少值：" + arg);
            var value = ProductInstallLocator.Normalize(arguments[i]);
            if (arg == "--root" && options.InstallRoot.Length == 0) options.InstallRoot = value;
            else if (arg == "--cad" && options.CadExecutable.Length == 0) options.CadExecutable = value;
            else if (arg == "--check" && options.ReportDirectory.Length == 0) options.ReportDirectory = value;
            else throw new ArgumentException("未知或重复参数：" + arg);
        }
        return options;
    }
}
