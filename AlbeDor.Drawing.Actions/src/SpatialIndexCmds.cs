/*
 * Implements the SPINDEX command (shortcut SPI), which rebuilds the open document's spatial index
 * as an R-tree or a quadtree, switches metric collection on the shared index factory, and prints
 * or clears aggregated statistics. SpatialIndex checks that a document is open, reads the first
 * argument and passes control to SwitchIndex, WriteStats or WriteUsage. Turning metrics on points
 * SpatialIndexFactory.MetricSink at the static Statistics.Record. WriteStats prints what
 * Statistics.Snapshot returns, and RESET empties it.
 */
using System;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using SpatialIndexFactory = AlbeDor.MathLib.SpatialIndexFactory;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// The class holds no instance state; every helper is static and works only through the editor
    /// it is given.
    /// </summary>
    [CommandClass]
    public class SpatialIndexCmds
    {
        /// <summary>
        /// Statistics are static, so they are shared by every document and persist until RESET is
        /// run.
        /// </summary>
        private static readonly SpatialIndexStatistics Statistics = new SpatialIndexStatistics();

        [CommandMethod(Name = "SPINDEX", ShortCuts = "SPI")]
        public CommandResult SpatialIndex(IDocumentEditor docEditor, string[] args)
        {
            // The null-conditional chain turns a missing editor, runtime or document into an error
            // result instead of an exception.
            if (docEditor?.DocRt?.Document == null)
            {
                return CommandResult.GetError("当前没有打开的文档");
            }

            // Only the first argument is read, and options are matched case-insensitively.
            var option = args?.FirstOrDefault()?.Trim();
            // A null args array, an empty one, or a blank first entry prints the usage and still
            // counts as success.
            if (string.IsNullOrEmpty(option))
            {
                WriteUsage(docEditor);
                return CommandResult.Succ();
            }

            // ToUpperInvariant makes the match independent of culture casing, so "q", "Quad" and
            // "QUADTREE" all select the quadtree.
            switch (option.ToUpperInvariant())
            {
                case "RTREE":
                case "R":
                    return SwitchIndex(docEditor, SpatialIndexKind.RTree);
                case "QUADTREE":
                case "QUAD":
                case "Q":
                    return SwitchIndex(docEditor, SpatialIndexKind.QuadTree);
                case "STATSON":
                case "ON":
                    // Enabling metrics affects only index instances created afterwards, so the
                    // user has to switch the index again before any statistics are collected.
                    SpatialIndexFactory.EnableMetrics = true;
                    SpatialIndexFactory.MetricSink = Statistics.Record;
                    docEditor.CommandCenter.WriteInfo("空间索引性能统计已开启，重新切换索引后会统计新索引实例。当前命令：SPINDEX RTree 或 SPINDEX QuadTree");
                    return CommandResult.Succ();
                case "STATSOFF":
                case "OFF":
                    // Turning metrics off clears the sink but keeps the statistics already
                    // gathered, which only RESET empties.
                    SpatialIndexFactory.EnableMetrics = false;
                    SpatialIndexFactory.MetricSink = null;
                    docEditor.CommandCenter.WriteInfo("空间索引性能统计已关闭，重新切换索引后会使用非统计索引实例。");
                    return CommandResult.Succ();
                case "STATS":
                case "S":
                    WriteStats(docEditor);
                    return CommandResult.Succ();
                case "RESET":
                case "RESETSTATS":
                    Statistics.Reset();
                    docEditor.CommandCenter.WriteInfo("空间索引性能统计已清空。");
                    return CommandResult.Succ();
                case "HELP":
                case "?":
                    WriteUsage(docEditor);
                    return CommandResult.Succ();
                // An unknown option prints both the message and the usage, then returns an error
                // carrying the same text.
                default:
                    docEditor.CommandCenter.WriteInfo($"未知选项：{option}");
                    WriteUsage(docEditor);
                    return CommandResult.GetError($"未知选项：{option}");
            }
        }

        private static CommandResult SwitchIndex(IDocumentEditor docEditor, SpatialIndexKind kind)
        {
            // DateTime.Now has a coarse resolution, so a rebuild that finishes very quickly can
            // report 0.00 ms or a rounded figure.
            var start = DateTime.Now;
            // The rebuild runs synchronously before the view refresh, and the chosen kind is
            // passed back as the command's result value.
            SpatialIndexRebuilder.Rebuild(docEditor.DocRt.Document, kind);
            var time = DateTime.Now - start;

            docEditor.CommandCenter.WriteInfo($"空间索引已切换为 {kind}，重建耗时 {time.TotalMilliseconds:F2} ms。");
            docEditor.RefreshControl();
            return CommandResult.Succ(kind);
        }

        private static void WriteStats(IDocumentEditor docEditor)
        {
            var snapshot = Statistics.Snapshot();
            // A blank snapshot is treated as no data, and a hint on how to start collecting is
            // printed instead.
            if (string.IsNullOrWhiteSpace(snapshot))
            {
                docEditor.CommandCenter.WriteInfo("暂无空间索引性能统计。可先执行 SPINDEX StatsOn，然后切换索引并操作图纸。");
                return;
            }

            // The snapshot is printed one line at a time, and blank lines are dropped.
            foreach (var line in snapshot.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                docEditor.CommandCenter.WriteInfo(line);
            }
        }

        /// <summary>
        /// The usage lists only the long option names; the short aliases R, Q, ON, OFF, S, RESET,
        /// HELP and ? are accepted without being shown.
        /// </summary>
        private static void WriteUsage(IDocumentEditor docEditor)
        {
            docEditor.CommandCenter.WriteInfo("SPINDEX 用法：");
            docEditor.CommandCenter.WriteInfo("SPINDEX RTree       切换为 RTree 并重建当前文档空间索引");
            docEditor.CommandCenter.WriteInfo("SPINDEX QuadTree    切换为四叉树并重建当前文档空间索引");
            docEditor.CommandCenter.WriteInfo("SPINDEX StatsOn     开启空间索引性能统计");
            docEditor.CommandCenter.WriteInfo("SPINDEX StatsOff    关闭空间索引性能统计");
            docEditor.CommandCenter.WriteInfo("SPINDEX Stats       输出聚合统计结果");
            docEditor.CommandCenter.WriteInfo("SPINDEX ResetStats  清空统计结果");
        }
    }
}
