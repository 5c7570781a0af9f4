/*
 * Presents one hatch's captured state read-only and keeps the database and space it came from.
 * Each public property forwards to the state. The handle and pattern type are rendered as strings,
 * the angle stays in radians, and the rings come straight from the state.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Hatches.Tools.Calculation;
using Alrato.CAD.Kit.Hatches.Tools.Models;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

public sealed class HatchInspection
{
    internal HatchInspection(Database database, ObjectId space,
        HatchState state)
    {
        Source = database;
        Space = space;
        State = state;
    }

    internal Database Source { get; }
    internal ObjectId Space { get; }
    internal HatchState State { get; }
    public string Handle => State.Id.Handle.ToString();
    public string PatternName => State.PatternName;
    public string PatternType => State.PatternType.ToString();
    public double Scale => State.Scale;
    public double AngleRadians => State.Angle;
    public HatchPoint Origin => State.Origin;
    public HatchWorldPoint Normal => State.Normal;
    public double Elevation => State.Elevation;
    public string LayerName => State.LayerName;
    public bool Associative => State.Associative;
    public HatchIslandStyle IslandStyle => State.Style;
    /// <summary>
    /// Area is recomputed from the topology with the hatch's island style on every read.
    /// </summary>
    public double Area => State.Topology.Area(State.Style);
    public IReadOnlyList<HatchRing> Rings => State.Rings;
}
