namespace Alrato.CAD.Kit.ExternalReferences.Management.Models;

public enum XrefManagementOperation { Reload, Unload, Detach, Relocate, RelativePath, AbsolutePath, NoPath }
