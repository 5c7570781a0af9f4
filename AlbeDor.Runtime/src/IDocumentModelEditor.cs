using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 模型编辑接口
    /// </summary>
    public interface IDocumentModelEditor : IDocument3dEditor, IDocumentEditor
    {
        /// <summary>
        /// 专业过滤器
        /// </summary>
        SelectedItemsCollection<MajorInfo> MajorFilter { get; }
        /// <summary>
        /// 专业说明问题
        /// </summary>
        SelectedItemsCollection<MajorInfo> MajorGray { get; }
        /// <summary>
        /// 图层过滤器
        /// </summary>
        SelectedItemsCollection<MaterilIdNameVair> Material2dFilter { get; }
        /// <summary>
        /// 材质过滤器
        /// </summary>
        SelectedItemsCollection<MaterilIdNameVair> Material3dFilter { get; }
        /// <summary>
        /// 构件类型过滤器
        /// </summary>
        SelectedItemsCollection<string> CategoryFilter { get; }
        /// <summary>
        /// 楼层过滤器
        /// </summary>
        SelectedItemsCollection<LcLevel> LevelFilter { get; }
        /// <summary>
        /// 可见的专业过滤器
        /// </summary>
        IEnumerable<string> VisibleMajorNames { get; }
    }
}
