/*
 * A nested set of entities with its own transform, tag and optional material. During traversal
 * that material replaces the inherited one for everything inside the group. ResolveMaterial looks
 * up a missing material by Id on the solid, caches it, and fills a blank Id from a held material.
 */
namespace AlbeDor.MathLib
{
    public sealed class SUSolidGrop
    {
        public SUSolidEntities Entities;
        public string TagId;
        public Matrix4 Transform = new Matrix4();
        public string MaterialId;
        public SUSolidMaterial Material;

        public SUSolidGrop()
        {
            Entities = new SUSolidEntities();
        }

        public SUSolidGrop(Matrix4 trans)
        {
            Entities = new SUSolidEntities();
            Transform = trans ?? new Matrix4();
        }

        public SUSolidMaterial ResolveMaterial(SUSolid3d solid)
        {
            if (Material == null && solid != null)
            {
                Material = solid.GetMaterial(MaterialId);
            }

            if (string.IsNullOrWhiteSpace(MaterialId) && Material != null)
            {
                MaterialId = Material.Id;
            }

            return Material;
        }
    }
}
