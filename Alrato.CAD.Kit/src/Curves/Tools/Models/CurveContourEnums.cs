namespace Alrato.CAD.Kit.Curves.Tools.Models;

public enum CurveContourOutput { Polyline, Wipeout }

public enum CurveContourHoles { Preserve, Fill }
