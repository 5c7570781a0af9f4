/*
 * Tree-node contract with settable expanded state, selected state and name.
 */
namespace Alrato.Core.FsProjects
{
    public interface IFsNode
    {
        // 实时更改视图上树节点的是否选中状态
        bool IsExpanded { get; set; }
        bool IsSelected { get; set; }

        string Name { get; set; }
    }
}
