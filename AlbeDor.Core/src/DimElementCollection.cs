/*
 * A subclass of ElementCollection that declares only an empty parameterless constructor and adds
 * no members of its own.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public class DimElementCollection : ElementCollection
    {
        
        public DimElementCollection() { 
        
        }
    }
}
