/*
 * Issues ids by pre-incrementing a counter, so the first id is 1000001. RestObjectIdMax only ever
 * raises the counter, so the next id exceeds any id it was given.
 */
namespace AlbeDor.Core
{
    public class IdCreator
    {
        public long ObjectIdIndex { get; internal set; } = 1000000;
        public long GetObjectId()
        {
            return ObjectIdIndex += 1;
        }
        public void RestObjectIdMax(long objectId)
        {
            if (objectId > ObjectIdIndex)
            {
                ObjectIdIndex = objectId;
            }
        }
    }
}
