/*
 * Defines the enums for project material sheets: installation positions, panel kinds, flag sets of
 * material usage fields, conflict policies, and statuses for joining or rebinding existing
 * drawings.
 */
using System;

namespace SoldaTor.Infrastructure.Projects
{
    /// <summary>项目材料安装位置。</summary>
    public enum ProjectMaterialInstallationPosition
    {
        Wall,
        Roof,
        FloorDeck
    }

    /// <summary>项目材料类型；未知值进入 Other。</summary>
    public enum ProjectPanelKind
    {
        Profiled,
        Sandwich,
        SteelBarTrussDeck,
        Other
    }

    /// <summary>
    /// Each field is one bit, so values combine with |; All sets all seven bits, 127, and None is
    /// 0.
    /// </summary>
    [Flags]
    public enum MaterialUsageFields
    {
        None = 0,
        Profile = 1 << 0,
        EffectiveWidth = 1 << 1,
        RawMaterialWidth = 1 << 2,
        ExpandWidth = 1 << 3,
        RebarDiameter = 1 << 4,
        Thickness = 1 << 5,
        Remark = 1 << 6,
        All = Profile | EffectiveWidth | RawMaterialWidth | ExpandWidth | RebarDiameter | Thickness | Remark
    }

    public enum ProjectMaterialConflictPolicy
    {
        Skip,
        Replace
    }

    public enum ExistingDrawingJoinStatus
    {
        ProjectNotFound,
        ReadyToJoin,
        AlreadyRegistered
    }

    public enum ExistingDrawingRebindStatus
    {
        ProjectNotFound,
        SourceDrawingNotFound,
        AlreadyCurrent,
        ReadyToRebind,
        TargetConflict
    }
}
