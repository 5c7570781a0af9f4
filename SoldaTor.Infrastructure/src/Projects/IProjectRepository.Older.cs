/*
 * Contract to check, load and save a DesignProject by project root.
 */
namespace SoldaTor.Infrastructure.Projects
{
    public interface IProjectRepository
    {
        bool Exists(string projectRoot);
        DesignProject Load(string projectRoot);
        void Save(string projectRoot, DesignProject project);
    }
}
