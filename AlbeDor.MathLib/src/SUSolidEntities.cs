/*
 * Container for one level of the scene: faces, component instances and nested groups, with each
 * list starting empty.
 */
using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    public sealed class SUSolidEntities
    {
        public List<SUSolidFace> Faces = new List<SUSolidFace>();

        public List<SUSolidCompontInstance> CompontInstances = new List<SUSolidCompontInstance>();

        public List<SUSolidGrop> Groups = new List<SUSolidGrop>();
    }
}
