/*
 * Start and end hooks, each given the document runtime and a component instance.
 */
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public interface IComponentInstance2dAction
    {
        void OnActionStart(DocumentRuntime docRt, IComponentInstance com);
        void OnActionEnd(DocumentRuntime docRt, IComponentInstance com);
    }
}
