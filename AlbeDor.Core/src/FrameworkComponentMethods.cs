/*
 * Keeps a component instance's wipe curves: adding creates the collection on first use, hosted by
 * the component, and clearing empties it and drops it so the next add starts a new one.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    internal static class FrameworkComponentMethods
    {
        public static void AddWipeCurves(IComponentInstance component,
            IEnumerable<Curve2d> curves)
        {
            if (component.WipeCurves == null)
                component.WipeCurves = new WipeCurveCollection
                {
                    Host = component as LcObject,
                    Name = "WipeCurves", 
                };
            component.WipeCurves.AddRange(curves);
        }

        public static void ClearWipeCurves(IComponentInstance component)
        {
            component.WipeCurves?.Clear();
            component.WipeCurves = null;
        }
    }
}
