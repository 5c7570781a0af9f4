namespace AlbeDor.MathLib{
    /// <summary>
    /// Level of detail, ordered from coarsest to finest.
    /// </summary>
    public enum ModelLOD {
        Low,
        Middle,
        High
    };
}
