namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Models;

public enum BlockAppearanceSkipReason
{
    InvalidSelection,
    NotCurrentSpaceBlockReference,
    ExternalReference,
    DynamicOrAnonymousBlock,
    UnsupportedDefinition,
    NestedBlockReference,
    Attribute,
    LockedLayer,
    ProxyOrCustomEntity
}
