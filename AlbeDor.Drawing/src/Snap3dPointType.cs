using System;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// 3D 对象捕捉模式（SnapSettings.Point3dType，按名称存入 SnapSetting.json）。
    /// </summary>
    [Flags]
    public enum Snap3dPointType
    {
        None = 0,
    }
}
