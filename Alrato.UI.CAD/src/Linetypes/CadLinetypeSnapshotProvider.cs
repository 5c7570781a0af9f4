/*
 * Reads the active AutoCAD drawing's linetype table inside a read-only transaction and turns it
 * into a list of CadLinetypeItem values, so the UI gets plain records rather than database
 * objects. The list starts with the shared ByLayer and ByBlock items, then adds every other table
 * record with its comments and dash lengths. A static fallback list offers common linetypes with
 * fixed patterns.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.Diagnostics;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Alrato.UI.CAD.Linetypes;

/// <summary>
/// 获取 CAD 图纸当前线型快照。
/// 快照仅用于构建 WPF 下拉框的数据，
/// Database / LinetypeTable 对象本身不返回到 UI 作为 ItemsSource 使用。
/// </summary>
public sealed class CadLinetypeSnapshotProvider : ICadLinetypeSnapshotProvider
{
    public static CadLinetypeSnapshotProvider Default { get; } = new CadLinetypeSnapshotProvider();

    public IReadOnlyList<CadLinetypeItem> GetLinetypes()
    {
        try
        {
            var activeDoc = Application.DocumentManager.MdiActiveDocument;
            // With no active document or database, the result is an empty list rather than an
            // error. The combo box then shows at most a placeholder for its current name.
            if (activeDoc == null || activeDoc.Database == null)
            {
                return Array.Empty<CadLinetypeItem>();
            }

            var db = activeDoc.Database;
            var snapshot = new List<CadLinetypeItem>
            {
                CadLinetypeItem.ByLayer,
                CadLinetypeItem.ByBlock
            };

            // 使用 CAD Database 的事务管理
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // 以只读 OpenMode.ForRead 打开线型表
                if (tr.GetObject(db.LinetypeTableId, OpenMode.ForRead) is LinetypeTable linetypeTable)
                {
                    foreach (var ltId in linetypeTable)
                    {
                        if (tr.GetObject(ltId, OpenMode.ForRead) is LinetypeTableRecord ltr)
                        {
                            string name = ltr.Name;
                            // 忽略预置内部常量
                            if (name.Equals(CadLinetypeItem.ByLayerName, StringComparison.OrdinalIgnoreCase) ||
                                name.Equals(CadLinetypeItem.ByBlockName, StringComparison.OrdinalIgnoreCase))
                            {
                                // Records named ByLayer or ByBlock are skipped because the list
                                // already starts with the shared items, so each appears only once.
                                // Continuous is not skipped and comes from the table itself.
                                continue;
                            }

                            // 采样提取虚线/空白组成序列
                            var segments = new List<double>();
                            // A failure while reading dashes is logged and the segments read so
                            // far are kept, so one bad record still yields an item, drawn solid if
                            // no segments were read.
                            try
                            {
                                int count = ltr.NumDashes;
                                for (int i = 0; i < count; i++)
                                {
                                    segments.Add(ltr.DashLengthAt(i));
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine(ex);
                            }

                            snapshot.Add(new CadLinetypeItem(
                                name: name,
                                description: ltr.Comments,
                                patternSegments: segments
                            ));
                        }
                    }
                }

                // 只读事务也提交
                tr.Commit();
            }

            return snapshot;
        }
        catch (Exception ex)
        {
            // Any other failure, including one from the transaction, is rethrown as
            // InvalidOperationException with the original as the inner exception, so
            // RefreshLinetypes sees it before touching its items.
            Debug.WriteLine($"[CadLinetypeSnapshotProvider] 读取图纸线型失败: {ex.Message}");
            // 包装为 InvalidOperationException 抛出
            throw new InvalidOperationException("读取 CAD 目录失败。", ex);
        }
    }

    /// <summary>
    /// 提供线型安全降级兜底列表
    /// </summary>
    public static IReadOnlyList<CadLinetypeItem> CreateFallbackLinetypes() => new[]
    {
        CadLinetypeItem.ByLayer,
        CadLinetypeItem.ByBlock,
        CadLinetypeItem.Continuous,
        new CadLinetypeItem("DASHED", "虚线 __ __ __", new[] { 12.7, -6.35 }),
        new CadLinetypeItem("CENTER", "中心线 ____ _ ____", new[] { 31.75, -6.35, 6.35, -6.35 }),
        new CadLinetypeItem("HIDDEN", "隐藏短虚线 _ _ _", new[] { 6.35, -3.175 }),
        new CadLinetypeItem("PHANTOM", "双点划线 _____ _ _ _____", new[] { 31.75, -6.35, 6.35, -6.35, 6.35, -6.35 })
    };
}
