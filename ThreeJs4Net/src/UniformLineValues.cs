/*
 * Exposes line uniforms as typed properties, each reading and writing the Uniforms indexer under a
 * fixed string key.
 */
namespace ThreeJs4Net
{
    public sealed class UniformLineValues : Uniforms
    {
        /// <summary>
        /// Each key string is separate from the property name, so renaming a property leaves its
        /// key unchanged.
        /// </summary>
        public Uniform worldUnits { get => this["worldUnits"]; set => this["worldUnits"] = value; }
        public Uniform linewidth { get => this["linewidth"]; set => this["linewidth"] = value; }
        public Uniform resolution { get => this["resolution"]; set => this["resolution"] = value; }
        public Uniform dashOffset { get => this["dashOffset"]; set => this["dashOffset"] = value; }
        public Uniform dashScale { get => this["dashScale"]; set => this["dashScale"] = value; }
        public Uniform dashSize { get => this["dashSize"]; set => this["dashSize"] = value; }
        public Uniform gapSize { get => this["gapSize"]; set => this["gapSize"] = value; }
    }
}
