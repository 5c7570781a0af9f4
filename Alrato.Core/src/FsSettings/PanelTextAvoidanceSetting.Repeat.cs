/*
 * A bindable panel text avoidance settings object. Each [ObservableProperty] field gets a
 * generated property that raises change notifications, and ResetToDefault writes the field
 * initializer values back through those properties.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrato.Core.FsSettings;

public sealed partial class PanelTextAvoidanceSetting : ObservableObject
{
    [ObservableProperty]
    private List<string> _obstacleLayers = new();

    [ObservableProperty]
    private double _obstacleInflateDistance = 10.0;

    [ObservableProperty]
    private bool _allowTextOverflow;

    [ObservableProperty]
    private double _maxOverflowDistance = 200.0;

    [ObservableProperty]
    private bool _allowInsideCollisionFallback = true;

    [ObservableProperty]
    private double _searchStepSize = 50.0;

    [ObservableProperty]
    private int _useIndexWhenObstacleCount = 100;

    [ObservableProperty]
    private bool _legacyConfigMigrated;

    [ObservableProperty]
    private bool _debugDraw;

    [ObservableProperty]
    private bool _debugDrawOriginalTextExtents = true;

    [ObservableProperty]
    private bool _debugDrawResultTextExtents = true;

    [ObservableProperty]
    private bool _debugDrawObstacleExtents;

    [ObservableProperty]
    private bool _debugDrawHitObstacleExtents = true;

    /// <summary>
    /// Assigns through the generated properties so bound views are notified, and uses a fresh list
    /// rather than clearing the old one. The values must be kept in step with the field
    /// initializers above.
    /// </summary>
    public void ResetToDefault()
    {
        ObstacleLayers = new List<string>();
        ObstacleInflateDistance = 10.0;
        AllowTextOverflow = false;
        MaxOverflowDistance = 200.0;
        AllowInsideCollisionFallback = true;
        SearchStepSize = 50.0;
        UseIndexWhenObstacleCount = 100;
        LegacyConfigMigrated = false;
        DebugDraw = false;
        DebugDrawOriginalTextExtents = true;
        DebugDrawResultTextExtents = true;
        DebugDrawObstacleExtents = false;
        DebugDrawHitObstacleExtents = true;
    }
}
