namespace Alrato.CAD.Kit.Dimensions.Chain.Models;

public enum DimensionChainKind { Rotated, Aligned }
