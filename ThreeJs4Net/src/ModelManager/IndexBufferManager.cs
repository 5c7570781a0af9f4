/*
 * Declares an index buffer manager type with only an empty constructor.
 */
using OpenTK.Graphics.ES30;

namespace ThreeJs4Net.ModelManager
{
    public class IndexBufferManager
    {
        public IndexBufferManager()
        { 
            
        }
    }
}
