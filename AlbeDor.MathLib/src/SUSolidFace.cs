/*
 * A planar surface with front and back materials and texture mappings, each material held as an
 * object, an Id or both. Resolving a side looks up a missing material by Id on the solid and
 * caches it, and fills a blank Id from a held material. Once a material is cached, later calls
 * return it even if the Id changes.
 */
namespace AlbeDor.MathLib
{
    public sealed class SUSolidFace
    {
        public PlanarSurface3d Face;
        public string FrontMaterialId;
        public string BackMaterialId;
        public string TagId;
        public SUSolidMaterial FrontMaterial;
        public SUSolidMaterial BackMaterial;
        public SUSolidTextureMapping FrontTextureMapping;
        public SUSolidTextureMapping BackTextureMapping;

        public SUSolidMaterial ResolveFrontMaterial(SUSolid3d solid)
        {
            if (FrontMaterial == null && solid != null)
            {
                FrontMaterial = solid.GetMaterial(FrontMaterialId);
            }

            if (string.IsNullOrWhiteSpace(FrontMaterialId) && FrontMaterial != null)
            {
                FrontMaterialId = FrontMaterial.Id;
            }

            return FrontMaterial;
        }

        public SUSolidMaterial ResolveBackMaterial(SUSolid3d solid)
        {
            if (BackMaterial == null && solid != null)
            {
                BackMaterial = solid.GetMaterial(BackMaterialId);
            }

            if (string.IsNullOrWhiteSpace(BackMaterialId) && BackMaterial != null)
            {
                BackMaterialId = BackMaterial.Id;
            }

            return BackMaterial;
        }

        /// <summary>
        /// Returns the stored mapping for the requested side without any material lookup.
        /// </summary>
        public SUSolidTextureMapping ResolveTextureMapping(bool front)
        {
            return front ? FrontTextureMapping : BackTextureMapping;
        }
    }
}
