/*
 * Per imported symbol: its source, requested and final names, replace flag, target id and staging
 * name.
 */
using Autodesk.AutoCAD.DatabaseServices;

using Alrato.CAD.Kit.Blocks.Common;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Services;

internal sealed record ImportSymbolBinding(string Kind, string SourceName,
    string RequestedName, string FinalName, bool Replace,
    ObjectId TargetId, string StagingName);
