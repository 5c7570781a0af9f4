/*
 * Record pairing a resulting polyline snapshot with a connector count and a maximum connector
 * length.
 */
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;

namespace Alrato.CAD.Kit.Curves.PolylineConnectivity.Models;

public sealed record PolylineJoinPlan(PolylineSnapshot Result, int ConnectorCount, double MaximumConnectorLength);
