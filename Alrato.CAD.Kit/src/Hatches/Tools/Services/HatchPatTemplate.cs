using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Alrato.CAD.Kit.Hatches.Tools.Calculation;
using Alrato.CAD.Kit.Hatches.Tools.Models;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

/// <summary>
/// Carries a PAT pattern into a drawing without installing it: the host writes a DXF seed holding
/// one predefined hatch, the pattern's line families replace the seed's (HatchPatDxf.Embed), and
/// the hatch read back from that DXF is the template the new hatch starts from.
/// </summary>
internal static class HatchPatTemplate
{
    private const string SeedPattern = "ANSI31";

    internal static string[] Prepare(HatchPatPattern pattern, HatchCreateOptions options)
    {
        if (pattern is null) throw new ArgumentNullException(nameof(pattern));
        if (options is null) throw new ArgumentNullException(nameof(options));
        var file = Path.Combine(Path.GetTempPath(), "fs-hatch-seed-" + Guid.NewGuid().ToString("N") + ".dxf");
        try
        {
            using (var seed = new Database(true, true))
            {
                using (var transaction = seed.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(seed), OpenMode.ForWrite);
                    var hatch = new Hatch();
                    hatch.SetDatabaseDefaults(seed);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, SeedPattern);
                    space.AppendEntity(hatch);
                    transaction.AddNewlyCreatedDBObject(hatch, true);
                    var loop = new Point2dCollection { new Point2d(0, 0), new Point2d(1, 0), new Point2d(1, 1), new Point2d(0, 1), new Point2d(0, 0) };
                    hatch.AppendLoop(HatchLoopTypes.Default | HatchLoopTypes.Outermost, loop, new DoubleCollection(new double[loop.Count]));
                    hatch.EvaluateHatch(true);
                    transaction.Commit();
                }
                seed.DxfOut(file, 16, DwgVersion.Current);
            }
            return HatchPatDxf.Embed(File.ReadAllLines(file), pattern, options.Scale, options.AngleRadians,
                options.Origin ?? new HatchPoint(0, 0));
        }
        finally { if (File.Exists(file)) File.Delete(file); }
    }

    /// <summary>A new, non-resident hatch carrying the embedded pattern; its seed loop is removed.</summary>
    internal static Hatch Create(string[] dxf, Database database)
    {
        if (dxf is null) throw new ArgumentNullException(nameof(dxf));
        if (database is null) throw new ArgumentNullException(nameof(database));
        var file = Path.Combine(Path.GetTempPath(), "fs-hatch-template-" + Guid.NewGuid().ToString("N") + ".dxf");
        try
        {
            File.WriteAllLines(file, dxf);
            using var source = new Database(false, true);
            source.DxfIn(file, null);
            using var transaction = source.TransactionManager.StartTransaction();
            var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(source), OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is not Hatch template) continue;
                var hatch = (Hatch)template.Clone();
                while (hatch.NumberOfLoops != 0) hatch.RemoveLoopAt(hatch.NumberOfLoops - 1);
                return hatch;
            }
            throw new FormatException("PAT 模板 DXF 中没有填充。");
        }
        finally { if (File.Exists(file)) File.Delete(file); }
    }
}
