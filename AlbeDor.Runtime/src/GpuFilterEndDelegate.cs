/*
 * Callback signature that is handed the list of visible meshes.
 */
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public delegate void GpuFilterEndDelegate(List<Mesh> visibleMeshes);
}
