using System.IO;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>
/// A resource library location that can be opened in the editor.
/// </summary>
public sealed class ResourceEditorSource
{
    public ResourceEditorSource(string id, string displayName, string rootPath, bool isCloud)
    {
        Id = id;
        DisplayName = displayName;
        // Normalised to an absolute path once; a relative path resolves against the current
        // directory. GetFullPath throws on empty or invalid paths.
        RootPath = Path.GetFullPath(rootPath);
        IsCloud = isCloud;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public string RootPath { get; }

    public bool IsCloud { get; }
}
