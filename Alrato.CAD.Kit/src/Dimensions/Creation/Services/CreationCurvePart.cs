/*
 * Holds a string key paired with one curve's creation geometry.
 */
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

internal sealed record CreationCurvePart(string Key, CurveCreationGeometry Geometry);
