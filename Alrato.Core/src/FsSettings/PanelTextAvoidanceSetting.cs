/*
 * Observable settings for moving panel text away from obstacles, plus switches for debug drawing.
 * The MVVM toolkit generates a public property for each annotated field that raises change
 * notifications. ResetToDefault restores each field to the same value as its initializer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;

namespace Alrato.Core.FsSettings
{
    /// <summary>
    /// 面板文字避让功能设置
    /// </summary>
    public sealed partial class PanelTextAvoidanceSetting : ObservableObject
    {
        /// <summary>
        /// 障碍物图层名称列表（支持通配符）
        /// </summary>
        [ObservableProperty]
        private List<string> _obstacleLayers = new();

        /// <summary>
        /// 障碍物外扩距离（毫米）
        /// </summary>
        [ObservableProperty]
        private double _obstacleInflateDistance = 10.0;

        /// <summary>
        /// 是否允许文本超出面板边界
        /// </summary>
        [ObservableProperty]
        private bool _allowTextOverflow = false;

        /// <summary>
        /// 最大允许超出距离（毫米）
        /// </summary>
        [ObservableProperty]
        private double _maxOverflowDistance = 200.0;

        /// <summary>
        /// 是否允许回退到文本内部安全位置
        /// </summary>
        [ObservableProperty]
        private bool _allowInsideCollisionFallback = true;

        /// <summary>
        /// 搜索步长（毫米）
        /// </summary>
        [ObservableProperty]
        private double _searchStepSize = 50.0;

        /// <summary>
        /// 障碍物数量超过此值时使用空间索引
        /// </summary>
        [ObservableProperty]
        private int _useIndexWhenObstacleCount = 100;

        /// <summary>
        /// 旧 ExtensionData.dispose 配置是否已复制到当前结构
        /// </summary>
        [ObservableProperty]
        private bool _legacyConfigMigrated = false;

        /// <summary>
        /// 调试绘制总开关
        /// </summary>
        [ObservableProperty]
        private bool _debugDraw = false;

        /// <summary>
        /// 绘制原始文字外接框
        /// </summary>
        [ObservableProperty]
        private bool _debugDrawOriginalTextExtents = true;

        /// <summary>
        /// 绘制避让后文字外接框
        /// </summary>
        [ObservableProperty]
        private bool _debugDrawResultTextExtents = true;

        /// <summary>
        /// 绘制所有障碍物外接矩形
        /// </summary>
        [ObservableProperty]
        private bool _debugDrawObstacleExtents = false;

        /// <summary>
        /// 绘制最终碰撞的障碍物外接矩形
        /// </summary>
        [ObservableProperty]
        private bool _debugDrawHitObstacleExtents = true;

        /// <summary>
        /// 重置为默认设置
        /// </summary>
        public void ResetToDefault()
        {
            // Each value is assigned through its generated property, so every change raises
            // PropertyChanged. The list is replaced with a new instance, and items added to the
            // old list do not carry over. Edits made inside a list raise no notification.
            ObstacleLayers = new List<string>();
            ObstacleInflateDistance = 10.0;
            AllowTextOverflow = false;
            MaxOverflowDistance = 200.0;
            AllowInsideCollisionFallback = true;
            SearchStepSize = 50.0;
            UseIndexWhenObstacleCount = 100;
            // The migration flag is cleared too, so after a reset the legacy settings count as not
            // yet copied.
            LegacyConfigMigrated = false;
            // The debug switches return to drawing the original, result and hit extents but not
            // all obstacles, with the master switch off.
            DebugDraw = false;
            DebugDrawOriginalTextExtents = true;
            DebugDrawResultTextExtents = true;
            DebugDrawObstacleExtents = false;
            DebugDrawHitObstacleExtents = true;
        }
    }
}
