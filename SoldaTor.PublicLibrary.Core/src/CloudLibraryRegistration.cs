namespace SoldaTor.PublicLibrary.Core
{
    using SoldaTor.PublicLibrary.Contracts;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// A library counts as cloud-registered only when its physical root holds a .soldator directory
    /// containing a baseline or a pending publication file.
    /// </summary>
    public static class CloudLibraryRegistration
    {
        public static bool Exists(string sourceRoot)
        {
            string? registry = Directory.EnumerateFileSystemEntries(PhysicalLibraryPath.Resolve(sourceRoot))
                .FirstOrDefault(path => string.Equals(Path.GetFileName(path), ".soldator", System.StringComparison.OrdinalIgnoreCase));
            if (registry == null)
                return false;
            // A plain file named .soldator is a contract error rather than "not registered", so it
            // cannot silently hide an existing registration.
            if ((File.GetAttributes(registry) & FileAttributes.Directory) == 0)
                throw new ResourceContractException("公共库登记路径必须为目录：" + registry);
            PhysicalLibraryPath.RejectLinkedAncestors(registry);
            // File names are matched case-insensitively on every platform, so Baseline.json also
            // counts.
            return Directory.EnumerateFileSystemEntries(registry).Any(path =>
                string.Equals(Path.GetFileName(path), Path.GetFileName(".soldator/baseline.json"), System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(path), Path.GetFileName(".soldator/pending-publication.json"), System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
