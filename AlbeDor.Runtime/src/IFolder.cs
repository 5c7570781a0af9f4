/*
 * Folder node with a name, path and major, listing its subfolder and file nodes.
 */
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IFolder
    {
        string Name { get; set; }
        string FolderPath { get; set; }
        string Major { get; set; }
        List<PmFolderNode> SubFolders { get; }
        List<PmFileNode> SubFiles { get; }
    }
}
