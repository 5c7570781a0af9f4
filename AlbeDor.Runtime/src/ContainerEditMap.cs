/*
 * Lets a container's elements be edited in a temporary document or space and then written back.
 * Init copies the container document's parameter graph, layers, line types and blocks into the
 * temporary document. It then fills the temporary space with copies of the container's elements,
 * each linked to its original through Host. ApplyChange works the other way: it pushes document
 * resources back, deletes originals whose copy is gone, overwrites or inserts elements, raises
 * ApplyChangeAfter and refreshes the editors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;

namespace AlbeDor.Runtime
{
    public class ContainerEditMap
    {
        public readonly DocumentRuntime ContainerDocRt;
        public readonly LcDocument ContainerDoc;
        public readonly ElementSpace Container;
        public readonly LcDocument TmpDocument;
        public readonly ElementSpace TmpSpace;

        public bool Close;
        public readonly LcComponentDefinition ComDef;

        public event Action<ElementSpace, LcDocument, ElementSpace> ApplyChangeAfter;

        /// <summary>
        /// docRt may be null here; the container document is then taken from the container space.
        /// </summary>
        public ContainerEditMap(DocumentRuntime docRt, ElementSpace container, LcDocument tmpDocument, LcComponentDefinition comDef = null)
        {
            this.ContainerDocRt = docRt;
            this.ContainerDoc = docRt?.Document ?? container.Document;
            this.Container = container;

            this.TmpDocument = tmpDocument;
            this.TmpSpace = tmpDocument.ModelSpace;
            this.ComDef = comDef;
        }

        /// <summary>
        /// This overload reads docRt.Document without a null check, so docRt must not be null. The
        /// temporary document is the one that owns tmpSpace.
        /// </summary>
        public ContainerEditMap(DocumentRuntime docRt, ElementSpace container, ElementSpace tmpSpace, LcComponentDefinition comDef = null)
        {
            this.ContainerDocRt = docRt;
            this.ContainerDoc = docRt.Document ?? container.Document;
            this.Container = container;

            this.TmpSpace = tmpSpace;
            this.TmpDocument =tmpSpace.Document;
            this.ComDef = comDef;
        }

        public GeometryProviderSource ProviderSource { get; set; }

        public void Init()
        {
            SyncDocumentParamGraph(ContainerDoc, TmpDocument);
            InitLayers();
            InitLineTypes();
            InitComponents();
            InitBlocks();

            TmpSpace.Elements.Clear();
            foreach (var e in Container.Elements)
            {
                // Each copy is created for the temporary document and linked to its original
                // through Host. It gets the original's data through a dictionary round trip.
                var ne = JsonReaderExt.CreateNewElement(e, TmpDocument);
                ne.Host = e;
                ne.FromDictionary(e.ToDictionary());
                TmpSpace.InsertElement(ne);
            }

            if (Container.CombinationSets != null && Container.CombinationSets.Count > 0)
            {
                TmpSpace.CombinationSets = new CombinationSetCollection();
                foreach (var c in Container.CombinationSets)
                {
                    LcCombinationSet set = new LcCombinationSet();
                    set.FromDictionary(c.ToDictionary());
                    TmpSpace.CombinationSets.Add(set);
                }
            }

            TmpDocument.IdCreator.RestObjectIdMax(ContainerDoc.IdCreator.ObjectIdIndex);
        }

        private void InitLayers()
        {
            foreach (var layer in ContainerDoc.Layers)
            {
                // A same-named layer already in the temporary document is reused and has the
                // container layer's properties cloned onto it. Otherwise a new layer is
                // initialized for the temporary document and added.
                var newLayer = TmpDocument.Layers.GetByName(layer.Name);

                if (newLayer == null)
                {
                    newLayer = new LcLayer();
                    newLayer.Initilize(TmpDocument);
                    TmpDocument.Layers.Add(newLayer);
                }

                LcObject.Clone(layer, newLayer);
            }
        }

        private void InitLineTypes()
        {
            foreach (var lineType in ContainerDoc.LineTypes)
            {
                // Only missing line types are added; a same-named one already in the temporary
                // document is left unchanged.
                var newLineType = TmpDocument.LineTypes[lineType.Name];

                if (newLineType == null)
                {
                    newLineType = new LcLineType(lineType.Definition);
                    TmpDocument.LineTypes.AddLineType(newLineType);
                }
            }
        }

        private void InitBlocks()
        {
            foreach (var blk in ContainerDoc.Blocks)
            {
                var newBlk = TmpDocument.Blocks[blk.Name];

                // A new block is loaded for the temporary document and gets the container block's
                // id back after Initilize. An existing block takes the container block's data but
                // keeps its own id.
                if (newBlk == null)
                {
                    var dic = blk.ToDictionary();
                    newBlk = JsonReaderExt.LoadBlk(dic, TmpDocument);
                    var oldId = blk.Id;
                    newBlk.Initilize(TmpDocument);
                    newBlk.Id = oldId;
                    TmpDocument.Blocks.Add(newBlk);
                }
                else
                {
                    var oldId = newBlk.Id;
                    newBlk.FromDictionary(blk.ToDictionary());
                    newBlk.Id = oldId;
                }
            }
        }

        private void InitComponents()
        {

        }

        private static void SyncDocumentParamGraph(LcDocument source, LcDocument target)
        {
            if (source == null || target == null)
                return;

            // Saves the target's definitions, then replaces them with a clone of the source's, or
            // with the target's own when the source has none. Each saved target value is then
            // written back, so values the target already held win over the source's.
            var targetGlobalDef = target.GlobalDef?.Clone();
            target.GlobalDef = source.GlobalDef?.Clone() ?? targetGlobalDef?.Clone();
            if (targetGlobalDef != null && target.GlobalDef != null)
            {
                foreach (var definition in targetGlobalDef)
                    target.GlobalDef.SetVal(definition, definition.Value);
            }

            target.CopyDriveGraphFrom(source);
        }

        private void ApplyComponents()
        {
            // The keys are copied to an array first. Each temporary definition is copied into the
            // container definition with the same key, or into a new instance of its runtime type
            // made by Activator, which needs a public parameterless constructor.
            var compKeyArray = TmpDocument.UsedComponentDefinitions.Select(b => b.Key).ToArray();

            for (int i = 0; i < compKeyArray.Length; i++)
            {
                var compKey = compKeyArray[i];

                var comp = ContainerDoc.UsedComponentDefinitions.FirstOrDefault(s => s.Key == compKey);
                var compNew = TmpDocument.UsedComponentDefinitions[compKey];

                if (comp == null)
                {
                    comp = System.Activator.CreateInstance(compNew.GetType()) as LcComponentDefinition;
                    comp.FromDictionary(compNew.ToDictionary());
                    ContainerDoc.UsedComponentDefinitions.Add(comp);
                }
                else
                {
                    comp.FromDictionary(compNew.ToDictionary());
                }
            }
        }

        public void ApplyChange()
        {
            // Clearing the container's GlobalDef first leaves no target values to write back, so
            // the temporary definitions replace the container's outright. When the temporary
            // document has none, the container keeps its own.
            if (TmpDocument.GlobalDef != null)
                ContainerDoc.GlobalDef = null;
            SyncDocumentParamGraph(TmpDocument, ContainerDoc);
            ApplyLayers();
            ApplyLineTypes();
            ApplyTextStyle();
            ApplyComponents();
            // Blocks are applied before elements, so the block references rebound below find their
            // blocks in the container document.
            ApplyBlock();



            // Deletes container elements that no temporary copy points to through Host. ToArray
            // collects them before the first removal, so the container is not changed while it is
            // enumerated. If no temporary element has a Host link, the container is emptied.
            foreach (var e in Container.Elements.Where(e => !TmpSpace.Elements.Any(te => te.Host == e)).ToArray())
                Container.RemoveElement(e);

            foreach (var ele in TmpSpace.Elements)
            {
                // A copy whose original is still in the container overwrites it in place. The
                // original keeps its id and is marked DirtyType.Replace.
                if (ele.Host != null && Container.Elements.Any(e => ele.Host == e))
                {
                    var oldId = ele.Host.Id;
                    if (ele.ToDictionary() != null)
                    {
                        ele.Host.FromDictionary(ele.ToDictionary());
                        ele.Host.DirtyType = DirtyType.Replace;
                        ele.Host.Id = oldId;
                    }
                }
                else
                {
                    // Any other copy gets a clone as its new original, so a later ApplyChange
                    // updates that clone instead of adding another. The clone is inserted unless
                    // IsBaseElement is set, and its data is set after insertion.
                    var host = ele.Clone();
                    ele.Host = host;
                    if (!Container.Elements.Contains(host) && !host.IsBaseElement)
                    {
                        Container.InsertElement(host);
                        host.FromDictionary(ele.ToDictionary());
                        // Rebinds the block reference by name to the container document's block,
                        // which ApplyBlock has already added or updated.
                        if (host is LcBlockRef blkRef)
                        {
                            var blk = Container.Document.Blocks[blkRef.BlockName];
                            
                            blkRef.Block = blk;
                        }
                    }
                }
            }

            ApplyChangeAfter?.Invoke(Container, TmpDocument, TmpSpace);

            // Refreshes every editor, since the predicate accepts all of them; nothing is
            // refreshed when no document runtime was given.
            ContainerDocRt?.RefreshEditors(e => true);
        }

        private void ApplyLineTypes()
        {

            string[] lineTypeNames = this.TmpDocument.LineTypes.GetAllLineTypeNames();
            string[] lineTypeNames2 = ContainerDoc.LineTypes.GetAllLineTypeNames();

            // Container line types missing from the temporary document are removed. Of the rest,
            // only missing ones are added, and same-named ones are not updated.
            var lineTypeNamesDel = lineTypeNames2.Except(lineTypeNames).ToArray();
            var lineTypeNamesAdd = lineTypeNames.Except(lineTypeNames2).ToArray();

            foreach (var blkName in lineTypeNamesDel)
            {
                ContainerDoc.LineTypes.Remove(blkName);
            }

            foreach (var lineTypeName in lineTypeNames)
            {
                var lineType = TmpDocument.LineTypes[lineTypeName];
                var lineTypeNew = ContainerDoc.LineTypes[lineTypeName];

                if (lineTypeNew == null)
                {
                    lineTypeNew = new LcLineType(lineType.Definition);
                    ContainerDoc.LineTypes.AddLineType(lineTypeNew);
                }
            }
        }

        private void ApplyLayers()
        {
            var layerNames = TmpDocument.Layers.Select(layer => layer.Name).ToArray();

            var layerNames2 = ContainerDoc.Layers.Select(layer => layer.Name).ToArray();
            var layerNamesDel = layerNames2.Except(layerNames).ToArray();
            var layerNamesAdd = layerNames.Except(layerNames2).ToArray();


            // Each temporary layer is cloned onto the same-named container layer. If there is
            // none, it is cloned onto a new layer that is then initialized for the container
            // document and added.
            foreach (var layerName in layerNames)
            {
                var layer = TmpDocument.Layers.GetByName(layerName);
                var layerNew = ContainerDoc.Layers.GetByName(layerName);

                if (layerNew == null)
                {
                    layerNew = new LcLayer();
                    LcObject.Clone(layer, layerNew);
                    layerNew.Initilize(ContainerDoc);

                    ContainerDoc.Layers.Add(layerNew);
                }
                else
                {
                    LcObject.Clone(layer, layerNew);
                }
            }
        }

        private void ApplyTextStyle()
        {
            var styleNames = TmpDocument.TextStyles.Select(t => t.StyleName).ToList();

            LcText.ApplyTextStyle(TmpDocument, ContainerDoc, styleNames);
        }

        private void ApplyBlock()
        {

            string[] blkNames =  this.TmpDocument.Blocks.Select(b => b.Name).ToArray();
            string[] blkNames2 = ContainerDoc.Blocks.Select(layer => layer.Name).ToArray();

            var blkNamesAdd = blkNames.Except(blkNames2).ToArray();

            // Each temporary block overwrites its container namesake, which is removed and
            // re-added with its id kept. A block with no namesake is added as a new block
            // initialized for the container document.
            foreach (var blkName in blkNames)
            {
                var blk = ContainerDoc.Blocks[blkName];

                if (blk == null)
                {
                    blk = new LcBlock();
                    blk.FromDictionary(TmpDocument.Blocks[blkName].ToDictionary());
                    blk.Initilize(ContainerDoc);

                    ContainerDoc.Blocks.Add(blk);
                }
                else
                {
                    ContainerDoc.Blocks.Remove(blk);
                    var oldId = blk.Id;
                    blk.FromDictionary(TmpDocument.Blocks[blkName].ToDictionary());
                    blk.Id = oldId;

                    ContainerDoc.Blocks.Add(blk);
                }
            }
        }
    }
}
