/*
 * A reusable entity tree, identified by Id, that component instances share.
 */
namespace AlbeDor.MathLib
{
    public sealed class SUSolidComponentDef
    {
        public string Id;
        public string Name;
        public string Description;
        public SUSolidEntities Entities = new SUSolidEntities();
    }
}
