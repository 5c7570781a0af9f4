/*
 * Holds the ElementSpace given at construction in Container, which only the constructor sets.
 */
namespace AlbeDor.Core
{
    public class ElementManager
    {


        public ElementSpace Container { get; private set; }


        public ElementManager(ElementSpace container)
        {
            Container = container;
        }

    }

}
