using System.Collections.Generic;
using SoldaTor.Client.Models;

namespace SoldaTor.Client.Utils;

/// <summary>The command line of a CAD started by the client: the drawing to open and the start-up script.</summary>
public static class CadLaunchArgumentBuilder
{
    public static string Build(CadProductType productType, string? scriptPath, string? drawingPath)
    {
        // AutoCAD, ZWCAD and GStarCAD take the drawing as the first argument and the script after /b.
        var arguments = new List<string>();
        if (!string.IsNullOrWhiteSpace(drawingPath)) arguments.Add(Quote(drawingPath!));
        if (!string.IsNullOrWhiteSpace(scriptPath))
        {
            arguments.Add("/b");
            arguments.Add(Quote(scriptPath!));
        }

        return string.Join(" ", arguments);
    }

    private static string Quote(string value) => "\"" + value.Trim('"') + "\"";
}
