using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Alrato.UI.CAD.TextStyles;

/// <summary>
/// 只读 CAD 文字样式快照提供者。
/// 从文字样式表读取以下数据：
/// 1. 名称（SymbolTableRecord.Name）
/// 2. 字体文件（TextStyleTableRecord.FileName）
/// 3. 大字体文件（TextStyleTableRecord.BigFontFileName）
/// 4. 文字固定高度（TextStyleTableRecord.TextSize）
/// 5. 宽度比例（TextStyleTableRecord.XScale）
/// 
/// 不修改图纸，不锁图层，不打开编辑器。
/// </summary>
public sealed class CadTextStyleSnapshotProvider : ICadTextStyleSnapshotProvider {
    public static CadTextStyleSnapshotProvider Default { get; } = new();

    public IReadOnlyList<CadTextStyleItem> GetTextStyles() {
        try {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Database == null) {
                return Array.Empty<CadTextStyleItem>();
            }

            var db = doc.Database;
            var list = new List<CadTextStyleItem>();

            using (var trans = db.TransactionManager.StartTransaction()) {
                var table = trans.GetObject(
                    db.TextStyleTableId,
                    OpenMode.ForRead) as TextStyleTable;
                if (table != null) {
                    foreach (ObjectId id in table) {
                        var record = trans.GetObject(id,
                            OpenMode.ForRead) as TextStyleTableRecord;
                        if (record == null) continue;

                        var name = record.Name;
                        if (string.IsNullOrWhiteSpace(name)) continue;

                        // 纯读取文字样式属性，不触发图元重建。
                        list.Add(new CadTextStyleItem(
                            name,
                            record.FileName,
                            record.BigFontFileName,
                            record.TextSize,
                            record.XScale));
                    }
                }
                trans.Commit();
            }

            return list;
        }
        catch (Exception ex) {
#if DEBUG
            System.Diagnostics.Debug.WriteLine(
                "[CadTextStyleSnapshotProvider] 读取文字样式失败: " + ex.Message);
#endif
            throw new InvalidOperationException(
                @"读取 CAD 目录失败。", ex);
        }
    }

    /// <summary>
    /// 未连接 CAD 或当前无图纸时的示例数据。
    /// </summary>
    public static IReadOnlyList<CadTextStyleItem> CreateFallbackTextStyles() {
        return
        [
            CadTextStyleItem.Standard,
            new CadTextStyleItem(
                @"工程仿宋",
                @"gbenor.shx",
                @"gbcbig.shx",
                3.5,
                0.8),
            new CadTextStyleItem(
                @"标注文字 (DIM)",
                @"txt.shx",
                @"hztxt.shx",
                2.5,
                0.7),
            new CadTextStyleItem(
                @"说明宋体 (TrueType)",
                @"simsun.ttc",
                @"",
                0,
                1)
        ];
    }
}
