/*
 * Rebuilds every spatial index of a document, covering model space, blocks, layouts and loaded
 * external references, after setting the global index kind. Null collections and null entries are
 * skipped.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// Rebuilds the auxiliary bounding-box spatial index for one loaded document.
    /// </summary>
    public static class SpatialIndexRebuilder
    {
        /// <summary>
        /// Rebuild model/block/layout/xref indexes with the selected validation kind.
        /// </summary>
        public static void Rebuild(
            LcDocument document,
            SpatialIndexKind kind)
        {
            if (document == null) return;

            // CurrentKind is static and stays set after this call, so indexes built later also use
            // this kind.
            SpatialIndexFactory.CurrentKind = kind;

            document.ModelSpace?.RebuildSpatialIndex();

            if (document.Blocks != null)
            {
                foreach (var block in document.Blocks)
                {
                    block?.RebuildSpatialIndex();
                }
            }

            if (document.Layouts != null)
            {
                foreach (var layout in document.Layouts)
                {
                    layout?.RebuildSpatialIndex();
                }
            }

            if (document.Xrefs != null)
            {
                foreach (var xref in document.Xrefs)
                {
                    // An external reference is rebuilt only when its loaded document has a model
                    // space. The xref's own index is synced from that document afterwards, so the
                    // sync has to follow the rebuild.
                    if (xref?.XrefDoc?.ModelSpace != null)
                    {
                        xref.XrefDoc.ModelSpace.RebuildSpatialIndex();
                        xref.SyncSpatialIndexFromXrefDocument();
                    }
                }
            }
        }
    }
}
