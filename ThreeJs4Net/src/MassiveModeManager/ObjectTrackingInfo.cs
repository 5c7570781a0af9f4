using System;

namespace ThreeJs4Net.MassiveModeManager
{
    /// <summary>
    /// Object 3d tracking info
    /// </summary>
    public class ObjectTrackingInfo
    {
        /// <summary>
        /// Object and Strategy are required, so they must be set in the object initializer.
        /// </summary>
        public required Object3D Object { get; set; }

        public ObjectTrackingFlags Flags { get; set; }

        public required ObjectTrackingStrategy Strategy { get; set; }

        /// <summary>
        /// last update
        /// </summary>
        public DateTime LastUpdateTime { get; set; }
    }
}
