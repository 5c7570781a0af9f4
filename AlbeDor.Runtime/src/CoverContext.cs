/*
 * Carries the data of a cover stage between the code that uses it: the projection context, all and
 * in-use remaining polygons, name lists, pre- and post-cover entries and end callbacks, with no
 * logic of its own.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public sealed class CoverContext
    {
        public ProjectionContext PrjCtx { get; set; }
        public List<Polygon> AllRemainPolys { get; set; } = new List<Polygon>();
        public List<Polygon> UseRemainPolys { get; set; } = new List<Polygon>();
        public List<string> Materials = new List<string>();
        public List<string> Categorys = new List<string>();
        public List<string> Majors = new List<string>();
        public List<PreNeedCover> PreNeedCover = new List<PreNeedCover>();
        public List<PostNeedCover> PostNeedCovers = new List<PostNeedCover>();

        public List<CoverEndDelegate> CoverEnds = new List<CoverEndDelegate>();

    }
}
