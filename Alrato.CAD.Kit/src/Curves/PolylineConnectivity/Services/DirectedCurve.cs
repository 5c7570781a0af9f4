/*
 * Record naming a database object with a Reverse flag that defaults to false.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Curves.PolylineConnectivity.Services;

public sealed record DirectedCurve(ObjectId Id, bool Reverse = false);
