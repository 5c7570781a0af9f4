/*
 * An empty public class with no members; its attribute excludes it from renaming.
 */
using System.Reflection;

namespace Alrato.Service
{
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public class DesignType
    {
    }
}
