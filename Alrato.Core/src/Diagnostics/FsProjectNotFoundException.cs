/*
 * Exception that carries the FsProject it concerns in the read-only Project property, next to the
 * message and an optional inner exception.
 */
using Alrato.Core.FsProjects;

namespace Alrato.Core.Diagnostics
{
    [Serializable]
    public class FsProjectNotFoundException : Exception
    {
        public FsProjectNotFoundException(string message, FsProject project) : base(message)
        {
            this.Project = project;

        }
        public FsProjectNotFoundException(string message, FsProject project, Exception inner)
            : base(message, inner)
        {
            this.Project = project;
        }
        public FsProject Project { get; }
    }
}
