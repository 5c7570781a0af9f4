namespace SoldaTor.PublicLibrary.Contracts;

/// <summary>Describes the resources created by a cloud publication.</summary>
public enum CloudLibraryPublishKind {
    /// <summary>A performance panel resource collection.</summary>
    PanelLibrary,
    /// <summary>Structured node resources.</summary>
    NodeResources,
    /// <summary>Structured edge resources.</summary>
    EdgeResources,
    /// <summary>Mixed structured_libl files and/or external files.</summary>
    MixedFiles
}
