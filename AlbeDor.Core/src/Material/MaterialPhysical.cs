/*
 * Plain data record for a physically based material: numeric factors such as roughness, metalness
 * and ior are doubles, colors and texture maps are strings, and id is a Guid. It has only public
 * fields and no methods, so any defaults and validation rest with whatever fills it.
 */
using AlbeDor.MathLib;
using System;

namespace AlbeDor.Core.Material
{
    public class MaterialPhysical
    {
        public Guid id;
        public string preview;
        public string name;
        public bool transparent;
        public double opacity;
        public string color;
        public string emissive;
        public double roughness;
        public double metalness;

        public double ior;
        public double reflectivity;

        public double iridescence;
        public double iridescenceIOR;

        public double sheen;
        public double sheenRoughness;
        public string sheenColor;

        public double clearcoat;
        public double clearcoatRoughness;

        public double specularntensity;
        public string specularColor;

        public string map;
        public string roughnessMap;
        public string alphaMap;
        public string metalnessMap;
        public string normalMap;
        public string iridescenceMap;
    }
}
