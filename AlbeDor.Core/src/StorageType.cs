using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// Storage type of a parameter.
    /// </summary>
    public enum StorageType
    {
        /// <summary>
        ///String
        /// </summary>
        String = 0,

        /// <summary>
        ///Integer
        /// </summary>
        Int = 1,

        /// <summary>
        ///Double
        /// </summary>
        Double = 2,

        /// <summary>
        ///Boolean
        /// </summary>
        Bool = 3,

        /// <summary>
        ///ElementId
        /// </summary>
        ElementId = 4,

        /// <summary>
        ///None
        /// </summary>
        None = 5,

        /// <summary>
        ///DateTime
        /// </summary>
        DateTime = 6,

        /// <summary>
        ///Point2d
        /// </summary>
        Point2d = 7,

        /// <summary>
        ///Point3d
        /// </summary>
        Point3d = 8,

        /// <summary>
        ///CurveArray
        /// </summary>
        CurveArray = 9,

        /// <summary>
        ///Curve3dArray
        /// </summary>
        Curve3dArray = 10,

        /// <summary>
        ///Curve2d
        /// </summary>
        Curve2d = 11,

        /// <summary>
        ///Curve3d
        /// </summary>
        Curve3d = 12,

        /// <summary>
        ///Material
        /// </summary>
        Material = 13,

        /// <summary>
        ///Color
        /// </summary>
        Color = 14,

        /// <summary>
        ///Texture
        /// </summary>
        Texture = 15,

        ///<summary>
        /// Long
        ///</summary>
        Long =16

    }
}
