/*
 * Exposes the active Project; only code in this assembly can assign it.
 */
namespace AlbeDor.Runtime
{
    public class ProjectManager
    {
        public Project Project { get; internal set; }

    }
}
