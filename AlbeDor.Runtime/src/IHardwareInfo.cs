/*
 * Exposes one method, ShowDialog, that presents its information window.
 */
using AlbeDor.Core;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 这个类是用来获取显卡信息的
    /// </summary>
    public interface IHardwareInfo
    {
        void ShowDialog();
    }
}
