/*
 * Declares an empty project class with nothing beyond a public parameterless constructor.
 */
using System.Reflection;

namespace Alrato.Core.FsProjects
{
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public class FsProject
    {
        public FsProject()
        {
        }
    }
}
