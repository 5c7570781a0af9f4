/*
 * Checks whether a name is already used by another view definition in any building of the
 * document.
 */
using AlbeDor.Core;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    public class ViewDefManager
    {
        public static bool NameIsExists(LcDocument doc,string newName, LcViewDef lcViewDef)
        {
            // The edited definition itself is excluded, so keeping its own name is not a clash;
            // names must match exactly.
            var list = doc.Buildings.SelectMany(b => b.ViewDefs).Except(new HashSet<LcViewDef>() { lcViewDef}).ToList().Select(x=>x.Name).Distinct().ToList();
            return list.Contains(newName);
        }
    }
}
