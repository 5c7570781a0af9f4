namespace Alrato.CAD.Kit.Dimensions.Creation.Interaction;

/// <summary>Which page of the parameters window a command opens.</summary>
public enum CreationParameterPage { Objects, CrossingTotal, CrossingStyle, Continuous, LineCurve, RoundCurve, RangeSource, RangeEdges }
