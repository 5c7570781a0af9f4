/*
 * Two hooks, Init and Saving, each handed an IDocumentEditor.
 */
namespace AlbeDor.Runtime
{
    /// <summary>
    /// 构件模板实现类一定是单例的
    /// </summary>
    public interface IComponentTemplate
    {
        void Init(IDocumentEditor comEditRt);
        void Saving(IDocumentEditor comEditRt);
    }
}
