/*
 * Immutable holder for a transfer's channel, version and file name, plus paths to its partial file
 * and metadata file; the constructor assigns all five and nothing changes them afterwards.
 */
namespace SoldaTor.Update.Core;

internal sealed class ResumableTransferOptions
{
    public ResumableTransferOptions( string channel, string version, string fileName, string partialPath, string metadataPath )
    {
        Channel = channel;
        Version = version;
        FileName = fileName;
        PartialPath = partialPath;
        MetadataPath = metadataPath;
    }

    public string Channel { get; }
    public string Version { get; }
    public string FileName { get; }
    public string PartialPath { get; }
    public string MetadataPath { get; }
}
