/*
 * Plain data holder for one changed entry in a public library, pairing a path with display labels
 * and a missing flag.
 */
namespace SoldaTor.Client.ViewModels;

public sealed class PublicLibraryChangeItem
{
    public string Path { get; set; } = string.Empty;
    public string ResourceLabel { get; set; } = string.Empty;
    public string FieldDetails { get; set; } = string.Empty;
    public string KindLabel { get; set; } = string.Empty;
    public bool IsMissing { get; set; }
}
