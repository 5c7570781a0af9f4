/*
 * Reads the --product-name and --cad-executable options from command-line arguments and skips
 * everything else.
 */
using System;

namespace OpsTools.Models;

public sealed class StartupOptions
{
    public string ProductName { get; private set; } = "";
    public string CadExecutable { get; private set; } = "";

    public static StartupOptions Parse(string[] arguments)
    {
        var options = new StartupOptions();
        for (var i = 0; i < arguments.Length; i++)
        {
            var argument = arguments[i];
            if (argument != "--product-name" && argument != "--cad-executable")
                continue;
            // A flag with no following value, or one followed by another flag, is ignored. For
            // "--product-name --cad-executable x.exe", only CadExecutable is set. A repeated flag
            // keeps its last trimmed value.
            if (i + 1 >= arguments.Length || arguments[i + 1].StartsWith("--", StringComparison.Ordinal))
                continue;
            var value = arguments[++i].Trim();
            if (argument == "--product-name")
                options.ProductName = value;
            else
                options.CadExecutable = value;
        }
        return options;
    }
}
