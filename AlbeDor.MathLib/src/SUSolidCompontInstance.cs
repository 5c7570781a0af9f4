/*
 * Places a component definition in the scene with its own transform, tag and optional material
 * override. The definition and material may be held as objects or only by Id. The Resolve methods
 * look up a missing object on the given solid and cache it in the field, and they fill a blank Id
 * from an object already held.
 */
namespace AlbeDor.MathLib
{
    public sealed class SUSolidCompontInstance
    {
        public string ComponentDefId;
        public SUSolidComponentDef ComponentDef;
        public string TagId;
        public Matrix4 Transform = new Matrix4();
        public string MaterialId;
        public SUSolidMaterial Material;

        public SUSolidCompontInstance() { }

        /// <summary>
        /// A null definition leaves ComponentDefId null, and a null matrix becomes a default
        /// Matrix4.
        /// </summary>
        public SUSolidCompontInstance(SUSolidComponentDef componentDef, Matrix4 trans)
        {
            ComponentDef = componentDef;
            ComponentDefId = componentDef != null ? componentDef.Id : null;
            Transform = trans ?? new Matrix4();
        }

        public SUSolidComponentDef ResolveComponentDef(SUSolid3d solid)
        {
            if (ComponentDef == null && solid != null)
            {
                ComponentDef = solid.GetComponentDefinition(ComponentDefId);
            }

            if (string.IsNullOrWhiteSpace(ComponentDefId) && ComponentDef != null)
            {
                ComponentDefId = ComponentDef.Id;
            }

            return ComponentDef;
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
