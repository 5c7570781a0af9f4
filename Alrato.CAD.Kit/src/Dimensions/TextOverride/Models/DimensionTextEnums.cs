namespace Alrato.CAD.Kit.Dimensions.TextOverride.Models;

public enum DimensionTextOverrideKind { DefaultMeasurement, Whitespace, MeasurementPlaceholder, MeasurementWithText, FormattedText, LiteralText, FieldExpression }

public enum DimensionTextReadStatus { Supported, Unsupported, ReadFailed }
