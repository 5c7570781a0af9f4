/*
 * Holds one cached drawing item for an elevation: either a point list with a paint color and fill
 * flag, or a text string with its placement matrix. Each constructor fills only its own group of
 * properties. The kind is kept in cacheInfoType, and CheckCacheInfoType answers whether it equals
 * a given kind.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    public class ElevationCacheInfo
    {
        public List<Vector2> Points { get; set; }

        public Color LcPaintColor { get; set; }
        public bool IsHasSolidFill { get; set; }
        public string TextContent { get; set; }

        public Matrix3 TextMatrix { get; set; }
        public ElevationCacheInfo(List<Vector2> points, Color lcPaintColor, ElevationCacheInfoType elevationCacheInfoType, bool isHasSolidFill = false)
        {
            this.Points = points;
            this.LcPaintColor = lcPaintColor;
            this.IsHasSolidFill= isHasSolidFill;
            this.cacheInfoType = elevationCacheInfoType;
        }

        /// <summary>
        /// Sets only Points, so cacheInfoType keeps the enum's default value and the color and fill
        /// flag keep their defaults.
        /// </summary>
        public ElevationCacheInfo(List<Vector2> points)
        {
            this.Points = points;
        }

        /// <summary>
        /// Marks the entry as MarkText; Points stays null.
        /// </summary>
        public ElevationCacheInfo(string textContent,Matrix3 textMatrix) {
            this.cacheInfoType = ElevationCacheInfoType.MarkText;
            this.TextMatrix = textMatrix;
            this.TextContent= textContent;
        }
        
        public ElevationCacheInfoType cacheInfoType { get; set; }

        public bool CheckCacheInfoType(ElevationCacheInfoType elevationCacheInfoType) {
            if (elevationCacheInfoType == this.cacheInfoType) {
                return true;
            }
            return false;
        }
    }
}
