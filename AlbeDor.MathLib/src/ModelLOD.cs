namespace AlbeDor.MathLib{
    /// <summary>
    /// Level of detail: Low, Middle and High are ordered from coarsest to finest; the others name
    /// the level a particular use asks for.
    /// </summary>
    public enum ModelLOD {
        Low,
        Middle,
        High,
        /// <summary>Enough for an outline (contour projection).</summary>
        Minimal,
        /// <summary>For a flat (plane) projection.</summary>
        Plane,
        /// <summary>Detail view: the mesh simplified to a hundredth of its faces.</summary>
        Detail,
        /// <summary>Property view: the mesh simplified to a tenth of its faces.</summary>
        Properity,
    };
}
