using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
    /// <summary>
    /// The plain three.js orbit camera control. RvtControls is this program's port of it (same
    /// state, same orbit, pan and dolly), so an OrbitControls is an RvtControls under the
    /// three.js name, and the other controls copy its state as they copy RvtControls'.
    /// </summary>
    public class OrbitControls : RvtControls
    {
        public OrbitControls(Camera _object, IGLControl glControl, Vector3 initTarget = null)
            : base(_object, glControl, initTarget)
        {
        }
    }
}
