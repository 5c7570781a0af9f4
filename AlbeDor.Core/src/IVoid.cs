/*
 * Defines embed objects with a host-switch flag, associations and hole profiles, plus a flags enum
 * of 3D profile types.
 */
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using System;

namespace AlbeDor.Core
{
    
    /// <summary>
    /// 预制通用型开洞接口
    /// </summary>
    public interface IEmbed
    {
        /// <summary>
        /// 是否需要切换宿主 
        /// </summary>
        bool CanChangeHost { get;}
        
        LcList<EmbedAssociation> EmbedAssociations { get; }

   

        /// <summary>获取绑定预制件的开洞轮廓线</summary>
        Profile2[] GetEmbedHoles();
    }
}

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Marked as flags with Normal at 1 and ClipArea at 2, so the two combine as 3; no member is 0.
    /// </summary>
    [Flags]
    public enum Profile3dType
    {
        /// <summary>正常轮廓</summary>
        Normal=1,
        /// <summary>裁剪区域</summary>
        ClipArea = 2,
    
    }
}
