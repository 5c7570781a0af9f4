/*
 * Ties texture UV coordinates to 3D points on a face, paired by index, for one material Id. Clone
 * copies each point, each UV and the projection vector one by one. It keeps null elements as null
 * and turns null arrays into empty ones.
 */
using System.Linq;

namespace AlbeDor.MathLib
{
    public sealed class SUSolidTextureMapping
    {
        public string MaterialId;
        public Vector3[] Points = System.Array.Empty<Vector3>();
        public Vector2[] UvCoords = System.Array.Empty<Vector2>();
        public bool IsPositioned;
        public bool IsProjected;
        public bool IsAffine;
        public Vector3 Projection;

        public SUSolidTextureMapping Clone()
        {
            return new SUSolidTextureMapping
            {
                MaterialId = MaterialId,
                Points = Points?.Select(point => point?.Clone()).ToArray() ?? System.Array.Empty<Vector3>(),
                UvCoords = UvCoords?.Select(uv => uv?.Clone()).ToArray() ?? System.Array.Empty<Vector2>(),
                IsPositioned = IsPositioned,
                IsProjected = IsProjected,
                IsAffine = IsAffine,
                Projection = Projection?.Clone()
            };
        }
    }
}
