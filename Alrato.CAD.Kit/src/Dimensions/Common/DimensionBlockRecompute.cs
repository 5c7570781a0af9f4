/*
 * Regenerates a dimension's block graphics only when the dimension is stored in the given database
 * and that database is the host's working database. Otherwise it throws InvalidOperationException.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Dimensions.Common;

internal static class DimensionBlockRecompute
{
    internal static void RequireWorkingDatabase(Database database)
    {
        Database? working = HostApplicationServices.WorkingDatabase;
        if (working is null || working.UnmanagedObject != database.UnmanagedObject)
            throw new InvalidOperationException("宿主当前工作数据库与标注目标不一致，请在目标图纸重新预检。");
    }

    /// <summary>创建结束前的匿名块同步；不触碰全局 DIMxxx 线性样式。</summary>
    internal static void Run(Database database, Dimension dimension)
    {
        if (dimension.ObjectId.IsNull || dimension.Database is not { } owner ||
            owner.UnmanagedObject != database.UnmanagedObject) throw new InvalidOperationException("标注尚未入库或不属于目标数据库，不能重生成。");
        RequireWorkingDatabase(database);
        dimension.RecomputeDimensionBlock(true);
        // Checked again afterwards so that a working-database switch during recompute is reported.
        RequireWorkingDatabase(database);
    }
}
