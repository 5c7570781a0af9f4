using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using Xunit;

namespace SoldaTor.PublicLibrary.Core.Tests;

public class PathTests : LibraryFolder
{
    [Fact]
    public void NestedFoldersOverlapButASiblingWithTheSamePrefixDoesNot()
    {
        var library = Folder("lib");
        Assert.True(PhysicalLibraryPath.Overlaps(library, Path.Combine(library, "Local", "not-yet-created")));
        Assert.True(PhysicalLibraryPath.Overlaps(Path.Combine(library, "Local"), library));
        Assert.False(PhysicalLibraryPath.Overlaps(library, Folder("lib2")));
    }

    [Fact]
    public void RelativePathsFilePathsAndVolumeRootsAreRefused()
    {
        var file = Path.Combine(Folder("lib"), "note.txt");
        File.WriteAllText(file, "x");
        Assert.Throws<ResourceContractException>(() => PhysicalLibraryPath.Resolve("relative/lib"));
        Assert.Throws<ResourceContractException>(() => PhysicalLibraryPath.Resolve(file));
        Assert.Throws<ResourceContractException>(() => LibraryProductIsolation.ValidateWritableDirectory(Path.GetPathRoot(Scratch)!, []));
    }

    [Fact]
    public void LibraryInsideAProtectedRootIsRefusedForWritesAndConversion()
    {
        var protectedRoot = Folder("FsHolu");
        var inside = Path.Combine(protectedRoot, "Local");
        Assert.Throws<ResourceContractException>(() => LibraryProductIsolation.ValidateWritableDirectory(inside, [protectedRoot]));
        LibraryProductIsolation.ValidateWritableDirectory(Folder("Other"), [protectedRoot]);
        Assert.Throws<ResourceContractException>(() => LibraryProductIsolation.ValidateConversionTarget(Folder("Old"), Path.Combine(Scratch, "Old", "new"), []));
    }
}
