namespace Alrato.CAD.Kit.Blocks.DefinitionManagement.Models;

public enum BlockDefinitionOperation { Rename, Copy, Create }

public enum BlockCopyMode { NewReference, MakeSelectedIndependent }

public enum BlockCreateMode { ConvertToReference, KeepObjects }

public enum BlockNestedCopyPolicy { Shared, IndependentClosure }
