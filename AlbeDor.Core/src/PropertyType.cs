using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// Property data type of a parameter.
    /// </summary>
    public enum PropertyType
    {
        /// <summary>
        /// String 
        /// </summary>
        String = 0,

        /// <summary>
        /// Array.
        /// </summary>
        Array = 1,

        /// <summary>
        /// Double 
        /// </summary>
        Double = 2,

        /// <summary>
        /// Int
        /// </summary>
        Int = 3,

        /// <summary>
        /// Bool 
        /// </summary>
        Bool = 4,

        /// <summary>
        /// None
        /// </summary>
        None = 5,
        ElementId = 6,
        OtherObject = 7,

    }
}
