namespace SoldaTor.Infrastructure.Projects
{
    /// <summary>
    /// 项目级 DesignProject 仓储接口。按 projectRoot 直接读写，不与 CAD 绑定。
    /// </summary>
    public interface IProjectRepository
    {
        /// <summary>
        /// Every member is keyed only by projectRoot.
        /// </summary>
        bool Exists(string projectRoot);
        DesignProject Load(string projectRoot);
        void Save(string projectRoot, DesignProject project);
    }
}
