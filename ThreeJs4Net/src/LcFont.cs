/*
 * Abstract base that holds a font's name, its file path and a loaded flag.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public abstract class LcFont
    {
        public bool IsLoaded;
        public string Name { get; set; }
        public string FilePath { get; set; }


    }
}
