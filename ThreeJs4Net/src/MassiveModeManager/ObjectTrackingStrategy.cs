namespace ThreeJs4Net.MassiveModeManager
{
    /// <summary>
    /// Object 3d tracking strategy
    /// </summary>
    public class ObjectTrackingStrategy
    {
        /// <summary>
        /// Whether transform information is tracked.
        /// </summary>
        public bool TrackTransform { get; set; } = true;

        /// <summary>
        /// Whether the change of array is tracked.
        /// </summary>
        public bool TrackChildren { get; set; } = true;

        /// <summary>
        /// Whether the change of massiveTag is tracked.
        /// </summary>
        public bool TrackMassiveTag { get; set; } = true;

        /// <summary>
        /// Whether recursive tracking of child nodes is enabled
        /// </summary>
        public bool RecursiveTracking { get; set; } = true;
    }
}
