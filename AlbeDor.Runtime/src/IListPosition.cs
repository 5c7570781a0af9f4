/*
 * Cursor over objects: Start, Last, Next and Previous move it, and SetPosition reports success as
 * a bool.
 */
namespace AlbeDor.Runtime
{
    public interface IListPosition
    {
        object Last();
        object Next();
        object Previous();
        void SetCurrentIndex(int index);
        bool SetPosition(object entity);
        object Start();
        object Current { get; }
        int CurrentIndex { get;}
    }
}
