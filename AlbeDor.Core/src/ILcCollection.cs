/*
 * Untyped index-based insert, remove, set and read operations, each returning an object.
 */
namespace AlbeDor.Core
{
    /// <summary>
    /// 可记录的集合接口
    /// </summary>
    public interface ILcCollection
    {
        object InsertLcItem(int itemIdx, object item);
        object RemoveLcItemAt(int itemIdx);
        object SetLcItem(int itemIdx, object item);
        object LcItemAt(int itemIdx);
    }
}
