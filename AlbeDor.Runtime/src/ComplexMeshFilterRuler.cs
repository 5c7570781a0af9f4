/*
 * Runs its registered delegates in order on one shared mesh list, each trimming the list in place,
 * and reports whether any meshes survive.
 */
#nullable disable
using AlbeDor.Core;
using AlbeDor.MathLib;
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Runtime {
    /// <summary>
    /// 过滤器规则对象，目前用于特定规则过滤某些对象的mesh
    /// </summary>
    public class ComplexMeshFilterRuler {
        List<ComplexMeshFilterDelegate> _complexMeshFilters;

        public ComplexMeshFilterRuler() {
            _complexMeshFilters = new List<ComplexMeshFilterDelegate>();
        }

        public ComplexMeshFilterRuler AddComplexMeshFilter(ComplexMeshFilterDelegate meshfilter) {
            _complexMeshFilters.Add(meshfilter);

            // Returns this so that several delegates can be added in one chained expression.
            return this;
        }

        /// <summary>
        /// Stops at the first delegate that empties the list; with no delegates, an empty input
        /// list still yields Abort and a non-empty one yields Continue.
        /// </summary>
        public MeshFilterRtn Filter(ModelNode ele, ListEx<Mesh> validMesh) {
            for (var fIdx = 0; fIdx < _complexMeshFilters.Count; fIdx++) {
                _complexMeshFilters[fIdx](ele, validMesh);

                if (validMesh.Count == 0) break;
            }

            if (validMesh.Count != 0) return MeshFilterRtn.Continue;

            return MeshFilterRtn.Abort;
        }
    }
}
