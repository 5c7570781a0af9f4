/*
 * Drives one projection context through filter, cover and union in a fixed order, with the
 * context's own begin and end delegates between them. A null delegate is skipped, and the chain
 * stops as soon as any step leaves IsAbort set.
 */
using System;

namespace AlbeDor.Runtime
{
    public sealed class ProjectionBranch
    {
        public ProjectioinFilter Filter = new ProjectioinFilter();
        public ProjectioinCover Cover = new ProjectioinCover();
        public ProjectioinSingleUnion Union = new ProjectioinSingleUnion();

        public void Projective(ProjectionContext context)
        {
            Invoke(context,
                   context.FilterBegin,
                   Filter.Process,
                   context.FilterEnd,
                   context.CoverBegin,
                   Cover.Process,
                   context.SingleUnionBegin,
                   Union.Process,
                   context.SingleUnionEnd
                   );
        }

        private void Invoke(ProjectionContext context, params Action<ProjectionContext>[] actions)
        {
            foreach (var action in actions)
            {
                action?.Invoke(context);
                if (context.IsAbort)
                {
                    break;
                }
            }
        }
    }
}
