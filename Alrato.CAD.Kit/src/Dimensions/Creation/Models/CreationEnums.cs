namespace Alrato.CAD.Kit.Dimensions.Creation.Models;

public enum CreationDirection { Auto, Horizontal, Vertical, Angle }

public enum DimensionCreationMode { Projection, Aligned }

public enum CurveDimensionKind { Projection, Aligned, Diameter, Radius }

public enum CurveCreationGeometryKind { Line, Arc, Circle }

public enum ObjectDimensionSide { Left, Right, Top, Bottom }
