/*
 * A list of solids whose DeepClone fills a new collection with each solid's Clone(), in the same
 * order.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core;

public class Solid3dCollection : List<Solid3d>
{
    public Solid3dCollection DeepClone()
    {
        var result = new Solid3dCollection();
        for (int i = 0; i < this.Count; i++)
        {
            result.Add(this[i].Clone());
        }
        return result;
    }
}
