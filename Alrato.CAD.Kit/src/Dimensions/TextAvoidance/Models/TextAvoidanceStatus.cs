namespace Alrato.CAD.Kit.Dimensions.TextAvoidance.Models;

public enum TextAvoidanceStatus { Unchanged, Moved, Unresolved, Unsupported, ReadFailed }
