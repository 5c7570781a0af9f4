/*
 * Plain data holders describing a named creation method with a description and an array of named
 * steps, each with optional option text.
 */
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public class LcCreateStep
    {
        public string Name { get; set; }
        public string? Options { get; set; }
    }

    public class LcCreateMethod
    {
        public string Name { get; set; }
        
        public string Description { get; set; }
        public LcCreateStep[] Steps { get; set; }
    }
}
