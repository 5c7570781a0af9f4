/*
 * Builds an XrefFileInfo from a base path string that the caller passes in.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using Newtonsoft.Json.Linq;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public interface IAttachXref
    {
        /// <summary>
        /// 获取文件信息
        /// </summary>
        /// <returns></returns>
        XrefFileInfo GetFileInfo(string basepath);
    }
}
