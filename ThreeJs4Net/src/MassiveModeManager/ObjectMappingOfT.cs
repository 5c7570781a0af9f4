/*
 * Ties a source object that has geometry and materials to a vertex range given by VertexOffset and
 * VertexCount. Its world matrix and geometry are read live from the object on every access.
 * UsedMaterial answers whether a given material is one the object renders with, using a material
 * lookup and an equality comparer that the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreeJs4Net.MassiveModeManager
{
    /// <summary>
    /// Object mapping
    /// </summary>
    public abstract class ObjectMapping<T> where T : Object3D, IGeometry, IMaterialObject
    {
        /// <summary>
        /// vertex offset
        /// </summary>
        public int VertexOffset { get; set; }

        /// <summary>
        /// vertex count
        /// </summary>
        public int VertexCount { get; set; }

        /// <summary>
        /// Source Object
        /// </summary>
        public T SourceObject { get; set; }

        /// <summary>
        /// world matrix
        /// </summary>
        public AlbeDor.MathLib.Matrix4 WorldMatrix => SourceObject.matrixWorld;

        /// <summary>
        /// Original geometry
        /// </summary>
        public BufferGeometry SourceGeometry => SourceObject.getGeometry();

        public bool UsedMaterial(Material material,
            Func<T, AlbeDor.MathLib.ListEx<Material>> getRenderMaterials,
            IEqualityComparer<Material> materialComparer)
        {
            var geometry = SourceGeometry;
            var renderMaterials = getRenderMaterials(SourceObject);

            // With more than one geometry group, each distinct material index among the groups is
            // checked, and an index past the end falls back to the last material. Groups with
            // indices 0, 2, 2 and two render materials check material 0, then material 1.
            if (geometry.groups is { Count: > 1 })
            {
                var materialIndices = geometry.groups.Select(g => g.MaterialIndex).Distinct();
                foreach (var materialIndex in materialIndices)
                {
                    var renderMaterial = renderMaterials.Length > materialIndex
                        ? renderMaterials[materialIndex]
                        : renderMaterials.LastOrDefault();
                    if (materialComparer.Equals(material, renderMaterial)) return true;
                }

                return false;
            }

            // A null group list or a single group compares only the first render material; an
            // empty material list compares against null.
            return materialComparer.Equals(material, renderMaterials.FirstOrDefault());
        }
    }
}
