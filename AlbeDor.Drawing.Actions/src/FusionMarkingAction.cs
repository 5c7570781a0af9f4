/*
 * Builds a fusion marking from the selected component instances and from selected groups that
 * contain any. It attaches the marking to the owner of the first instance and hands it, with a
 * reverse marking, to FusionMarkingManager.ExecF. ExecCreate only filters the selection.
 * ExecuteFusion does the work and extends the caller's list with the instances found inside those
 * groups. The owner is either the block being edited in place, which also supplies the reverse
 * marking through AddFusionMark, or the model space.
 */
using AlbeDor.Core.Elements;
using AlbeDor.Core;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using netDxf.Entities;
using System.Collections.Generic;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;
using BlockRef = AlbeDor.Core.Elements.LcBlockRef;
using Table = AlbeDor.Core.Elements.LcTable;

namespace AlbeDor.Drawing.Actions
{
    public class FusionMarkingAction : ViewPortRtAction
    {
        public FusionMarkingAction(IDocumentEditor docEditor) : base(docEditor)
        {

        }
        public async void ExecCreate(string[] args)
        {
            // Only elements implementing IComponentInstance pass. Groups are picked up again from
            // the full selection inside ExecuteFusion.
            var selectedInstanceOfComponentEles=this.docRt.Action.SelectedElements.Where(x=> x is IComponentInstance).Cast<IComponentInstance>().ToList();
            ExecuteFusion(selectedInstanceOfComponentEles);
        }
        
        public void  ExecuteFusion(List<IComponentInstance> selEles) {
            // Each instance is cast to LcElement for its Id. These ids come first in
            // FusionInstances, followed by the ids of the qualifying groups.
            var instanceElementIds = selEles.Select(x => (x as LcElement).Id).ToList();
           
            var fusionMarking = new LcFusionMarking();
            fusionMarking.SetFusionInstances(instanceElementIds);
            // A group qualifies when at least one direct member is an IComponentInstance. Groups
            // nested inside groups are not searched.
            var selectedGEles =this.docRt.Action.SelectedElements.Where(x => {
                var group = x as LcGroup;
                return group != null && group.Elements.Where(b=>b is IComponentInstance).Count() > 0;
                })
                .Cast<LcGroup>()
                .ToList();
            var selectedGroupIds = selectedGEles.Select(x=>x.Id).ToList();
            // The group ids go into FusionInstances, but the ids of their member instances do not.
            // Those members only reach ExecF through selEles.
            fusionMarking.FusionInstances.AddRange(selectedGroupIds);

            //将选中的组元素的ComponentInstance元素都缓存到selEles
            var eleListInGroup=selectedGEles.SelectMany(x=> { 
                return x.Elements.Where(a=>a is IComponentInstance) ;
            })
                .Cast<IComponentInstance>().ToList();
            // This mutates the list the caller passed in.
            selEles.AddRange(eleListInGroup);

            var reverseFusionMarking = new LcFusionMarking();
            // With no instances at all, whether selected directly or found in groups, nothing is
            // attached and ExecF is not called.
            if (selEles.Count> 0)
            {
                fusionMarking.Initilize(docRt.Document);
                reverseFusionMarking.Initilize(docRt.Document);
                // The parent of the first instance decides the owner for the whole marking.
                LcObject parent =(selEles.FirstOrDefault() as LcElement).Parent;
                // Inside an in-place block edit, the marking is re-initialised against the block's
                // document and stored on the block. The reverse marking returned by AddFusionMark
                // replaces the empty one created above.
                if (parent is RefEditingObject refEditingObject
                    && refEditingObject.Target is BlockRef blockRef)
                {
                    fusionMarking.Initilize(blockRef.Document);
                    blockRef.Block.FusionMarkings.Add(fusionMarking);
                    reverseFusionMarking = refEditingObject.AddFusionMark(fusionMarking);
                }
                else
                {
                    fusionMarking.Initilize(docRt.Document);
                    reverseFusionMarking.Initilize(docRt.Document);
                    (parent as LcModelSpace).FusionMarkings.Add(fusionMarking);
                }
                // ExecF receives both markings and the combined instance list, including the group
                // members.
                FusionMarkingManager.ExecF(fusionMarking, reverseFusionMarking, selEles);
            }
        }
  
 


    }



  

}
