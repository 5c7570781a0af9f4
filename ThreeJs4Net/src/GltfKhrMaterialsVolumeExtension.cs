/*
 * Plain property bags for the JSON fields of three glTF extensions: material volume, Basis
 * Universal texture source and texture transform. Nullable members let an absent field be told
 * apart from a zero value.
 */
namespace ThreeJs4Net
{
    internal sealed class GltfKhrMaterialsVolumeExtension
    {
        public double? thicknessFactor { get; set; }
        public GltfSchema.TextureInfo thicknessTexture { get; set; }
        public double? attenuationDistance { get; set; }
        public double[] attenuationColor { get; set; }
    }

    internal sealed class GltfKhrTextureBasisuExtension
    {
        public int source { get; set; }
    }

    internal sealed class GltfKhrTextureTransformExtension
    {
        public int? texCoord { get; set; }
        public double[] offset { get; set; }
        public double? rotation { get; set; }
        public double[] scale { get; set; }
    }
}
