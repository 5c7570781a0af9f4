namespace Alrato.CAD.Kit.Statistics.Quantities.Models;

/// <summary>
/// NetRegion is zero and therefore the default measure mode.
/// </summary>
public enum AreaMeasureMode
{
    NetRegion,
    ObjectSum
}
