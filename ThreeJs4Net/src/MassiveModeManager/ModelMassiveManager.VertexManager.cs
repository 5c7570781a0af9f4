/*
 * Declares two plain data holders with no behavior: a capacity check outcome with index expansion
 * flags, and a fragment record of offset, size and creation time.
 */
using System;
using ThreeJs4Net;
using ThreeJs4Net.Materials;
using ThreeJs4Net.Cameras;
using OpenTK.Graphics.OpenGL4;

namespace ThreeJs4Net.MassiveModeManager
{
    /// <summary>
    /// Capacity check result
    /// </summary>
    public struct CapacityCheckResult
    {
        public bool CanAdd { get; set; }
        public bool NeedsIndexExpansion { get; set; }
        public int RequiredIndexCapacity { get; set; }
    }

    /// <summary>
    /// Fragment info
    /// </summary>
    public class FragmentInfo
    {
        public int Offset { get; set; }
        public int Size { get; set; }
        /// <summary>
        /// Defaults to local clock time when the instance is constructed, unless an object
        /// initializer assigns another value.
        /// </summary>
        public DateTime CreatedTime { get; set; } = DateTime.Now;
    }
}
