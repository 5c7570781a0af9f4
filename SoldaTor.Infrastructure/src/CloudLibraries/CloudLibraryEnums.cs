/*
 * Defines enums for where a cloud library comes from, the outcomes of choosing a public library
 * location, and the kinds of local file change.
 */
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    public enum CloudLibrarySourceKind
    {
        Local,
        Cloud
    }

    public enum PublicLibraryLocationChoice
    {
        Cancel = 0,
        ChooseAgain = 1,
        UseLocation = 2,
        ImportSample = 3,
        StartEmpty = 4
    }

    public enum CloudLibraryLocalChangeKind
    {
        Added,
        Modified,
        Missing
    }
}
