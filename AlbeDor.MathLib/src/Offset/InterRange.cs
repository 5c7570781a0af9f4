namespace AlbeDor.MathLib.Offset
{
    /// <summary>
    /// A closed interval [Min, Max] of curve parameters; empty when Min is above Max.
    /// </summary>
    public class InterRange
    {
        public double Min { get; }
        public double Max { get; }

        public InterRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public bool IsEmpty() => Min > Max;
    }
}
