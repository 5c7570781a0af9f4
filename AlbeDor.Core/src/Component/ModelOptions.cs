using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core.Component
{
    /// <summary>
    /// Options for building a component's solids: the level of detail and the creator that script
    /// and DLL providers build with.
    /// </summary>
    public class ModelOptions
    {
        /// <summary>Shared defaults; callers Clone it before changing anything.</summary>
        public static ModelOptions Default { get; } = new ModelOptions();

        public ModelLOD LOD { get; set; } = ModelLOD.Middle;

        public SolidCreator SolidCreator { get; set; }

        public ModelOptions Clone()
        {
            return new ModelOptions { LOD = LOD, SolidCreator = SolidCreator };
        }
    }

    /// <summary>Two options are the same cache key when LOD and creator are the same.</summary>
    public class ModelOptionsComparer : IEqualityComparer<ModelOptions>
    {
        public bool Equals(ModelOptions x, ModelOptions y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            return x.LOD == y.LOD && ReferenceEquals(x.SolidCreator, y.SolidCreator);
        }

        public int GetHashCode(ModelOptions obj)
        {
            if (obj == null)
                return 0;
            return ((int)obj.LOD * 397) ^ (obj.SolidCreator?.GetHashCode() ?? 0);
        }
    }

    /// <summary>
    /// Handed to solid providers (scripts, DLLs) so they can build solids; no members are used yet.
    /// </summary>
    public class SolidCreator
    {
    }
}
