using System.IO;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 投影 mesh 分组调试开关。
    /// </summary>
    internal static class ProjectionMeshGroupDebugSettings
    {
        /// <summary>
        /// Debug export of mesh groups is on by default; the remaining settings only narrow or
        /// place that export.
        /// </summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>
        /// Exports go to a subfolder of the current user's temp directory.
        /// </summary>
        public static string OutputDirectory { get; set; } =
            Path.Combine(Path.GetTempPath(), "AlbeDorProjectionMeshGroups");

        /// <summary>
        /// 要导出的 ElementId。
        /// </summary>
        public static long? TargetElementId { get; set; } = 1025530;

        /// <summary>
        /// 要单独导出的 mesh 名称片段。
        /// </summary>
        public static string TargetMeshNameContains { get; set; } = null;

        /// <summary>最多导出数量。</summary>
        public static int MaxExportCount { get; set; } = 300;
    }
}
