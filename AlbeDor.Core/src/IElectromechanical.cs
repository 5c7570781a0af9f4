using AlbeDor.Core.Elements;

namespace AlbeDor.Core
{
    /// <summary>
    /// 机电对象或机电打包对象
    /// </summary>
    public interface IElectromechanical
    {
        /// <summary>
        /// 更新连接
        /// </summary>
        /// <param name="modelObject"></param>
        void UpdateAssocias(ModelObject modelObject);
    }
}
