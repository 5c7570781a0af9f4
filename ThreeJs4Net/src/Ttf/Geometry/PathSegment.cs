namespace ThreeJs4Net.Ttf.Geometry
{
    /// <summary>
    /// Represents an internal part of a PathFigure.
    /// </summary>
    public abstract class PathSegment
    {
        /// <summary>
        /// Converts the value of the current PathSegment object to its equivalent string representation.
        /// </summary>
        public abstract override string ToString();

        /// <summary>
        /// Converts the value of the current PathSegment object to its equivalent string representation.
        /// </summary>
        public abstract string ToString(double x, double y);

        /// <summary>
        /// Converts the value of the current PathSegment object to its equivalent string representation.
        /// </summary>
        public abstract string ToString(double x, double y, int roundDigits);

        /// <summary>
        /// Allows to draw curve or not
        /// </summary>
        public bool IsStroked
        {
            // The stroke flag is stored only; none of the string forms shown include it.
            get;
            set;
        }
    }
}
