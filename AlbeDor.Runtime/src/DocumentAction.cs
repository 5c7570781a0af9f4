/*
 * Manages one document's editing session: the current selection, hover picking, erase and property
 * changes, undo and redo, and copy, cut and paste through the system clipboard. SelectElements and
 * the ClearSelects overloads keep SelectedElements, each element's IsSelected flag and the
 * SelectsChanged event in step, and the clipboard methods read that list. Copy clones the
 * selection, shifts it so a base point becomes the origin, and writes it as JSON under the
 * "AlbeDor_Copy_Data" format. GetPastingElements reads that JSON back with fresh ids, and Paste
 * and PasteBlock store the result in the Pasting properties. Paste takes one of two paths,
 * depending on whether the data came from this process and an open document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AlbeDor.Compatibility;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    public class DocumentAction:LcAction, IElementDrawingTabMenu
    {
        /// <summary>
        /// Raised by SelectElements when at least one element was newly selected, and by both
        /// ClearSelects overloads whenever their list was not empty.
        /// </summary>
        public event SelectsChangedEvent SelectsChanged;
        public event PropertyUIChangedEvent PropertyUIChanged;
        /// <summary>
        /// Set by HoverSelectElement to the element given the Hovered status. It is reset to null,
        /// with that status cleared, at the start of each hover test and by HoverUnselectElement.
        /// </summary>
        public LcElement HoveredElement { get; set; }
        public IDocumentEditor ActiveDocEditor => DocRt.ActiveEditRt;
        /// <summary>
        /// When not null, Copy shifts the copied elements so this point becomes the origin, and
        /// PasteBlock uses it as the block's base. Otherwise the lower corner of the bounding box
        /// is used. ClearSelects resets it to null.
        /// </summary>
        public Vector2 CopyBasePoint { get; set; }

        public DocumentRuntime DocRt { get; }
        protected override DocumentRuntime docRt => DocRt;
        public LcDocument Document => DocRt.Document;
        /// <summary>
        /// Both helper actions are created with no editor; Erase and ChangeProperty attach the
        /// active editor just before each run.
        /// </summary>
        internal EraseAction EraseAction { get; set; } = new EraseAction(null);
        internal PropertyAction PropertyAction { get; set; } = new PropertyAction(null);

        /// <summary>
        /// Filled by Paste and PasteBlock from the result of GetPastingElements.
        /// </summary>
        public List<LcElement> PastingElements { get; set; } = new List<LcElement>();
        public List<IElementSet> PastingContainers { get; set; } = new List<IElementSet>();
        /// <summary>
        /// Maps an element's old id, as text, to the new id it got while being pasted; keys are
        /// compared without regard to case.
        /// </summary>
        public Dictionary<string, string> PastingElementIdMap { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);


        /// <summary>
        /// Holds exactly the elements this action marked selected; Copy, Cut and
        /// SetSelectsToDragging iterate it.
        /// </summary>
        public List<LcElement> SelectedElements { get;} = new List<LcElement>();

        /// <summary>
        /// The base gets no editor here; StartExcute binds the active one when an operation starts.
        /// </summary>
        public DocumentAction(DocumentRuntime docRt) : base(null)
        {
            DocRt = docRt;
        }
        public override void StartExcute(string excuteName = "")
        {
            // Binds whichever editor is active at call time before the base start runs, so the
            // started operation records against that editor.
            this.SetDocEditor(DocRt.ActiveEditRt);
            base.StartExcute(excuteName);
        }

        public void Instance_CommandExecute(object sender, CommandExecuteEventArgs e)
        {
            // Names are compared after ToUpper, so "copy" and "Copy" both reach COPY. Unmatched
            // names leave e.Result untouched.
            switch (e.Command.Name.ToUpper())
            {
                case "COPY":
                    {
                        this.Copy();
                        e.Result.Success = true;
                        break;
                    }
                case "CUT":
                    {
                        Cut();
                        e.Result.Success = true;
                        break;
                    }
                case "UNDO":
                    {
                        this.Undo();
                        e.Result.Success = true;
                        break;
                    }
                case "REDO":
                    {
                        this.Redo();
                        e.Result.Success = true;
                        break;
                    }
                case "ERASE":
                    {
                        this.Erase();
                        e.Result.Success = true;
                        break;
                    }
                case "SELECTALL":
                    {
                        this.SelectAll();
                        e.Result.Success = true;
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        public void Erase()
        {
            // The editor is reattached on each call because the active editor can change between
            // erases.
            EraseAction.SetDocEditor(this.ActiveDocEditor);
            EraseAction.Excute();
        }

        /// <summary>
        /// 改变属性
        /// </summary>
        /// <param name="elePropInfos">Action(设置属性),lc(修改属性的元素),object(新的属性值)</param>
        public void ChangeProperty(params (Action<LcElement,object>, LcElement, object)[] elePropInfos)
        {
            PropertyAction.SetDocEditor(this.ActiveDocEditor);
            PropertyAction.Excute(elePropInfos);
        }

        /// <summary>
        /// 选择图元
        /// </summary>
        /// <param name="elements"></param>
        public void SelectElements(IDocumentEditor docEditor, List<LcElement> elements)
        {
            // Collects only the elements this call newly selects, which become the event payload.
            // Null, unselectable, already selected or permission-rejected elements are skipped, so
            // an element listed twice is selected and reported once.
            List<LcElement> selectedEles = new List<LcElement>();
            foreach (var ele in elements)
            {
                if (ele != null && ele.GetSelectable() && ele.IsSelected == false && PermissionManager.Instance.ValidateOperation(docEditor, ele, ElementOperationType.Select))
                {
                    ele.IsSelected = true;
                    ele.IsSelectChange = true;
                    selectedEles.Add(ele);
                    SelectedElements.Add(ele);
                }
            }
            if (selectedEles.Count > 0)
            {
                var e = new SelectedEventArgs
                {
                    Selected = true,
                    Elements = selectedEles
                };
                SelectsChanged?.Invoke(docEditor, e);
            }
        }

        public void SetSelectsToDragging(bool dragging)
        {
            // Changes only the runtime status, not IsSelected; passing false resets every selected
            // element to Normal, whatever status it had before.
            foreach (var ele in SelectedElements)
            {
                ele.RtStatus = dragging ? ElementStatus.Dragging : ElementStatus.Normal;
            }
        }

        /// <summary>
        /// 给所有指定组的所有组设置成选中状态
        /// </summary>
        /// <param name="lcGroup"></param>
        public void ParentIsSelectChange(LcGroup lcGroup)
        {
            // Recurses up through nested groups and flags only the outermost one, whose Parent is
            // not an LcGroup. For an element in group A inside group B inside a space, a call with
            // A recurses to B and sets B.IsSelectChange, leaving A unchanged.
            if (lcGroup.Parent is LcGroup)
            {
                ParentIsSelectChange(lcGroup.Parent as LcGroup);
            }
            else
            {
                lcGroup.IsSelectChange = true;
            }
        }
        /// <summary>
        /// 清除当前所有选择
        /// </summary>
        public void ClearSelects()
        {
            // The count is taken before the list is cleared, so the event fires only if something
            // was selected.
            int selectCount = SelectedElements.Count;
            List<LcElement> selectedEles = new List<LcElement>();
            foreach (var ele in SelectedElements)
            {
                ele.IsSelected = false;
                ele.IsSelectChange = true;
                selectedEles.Add(ele);
                if (ele.Parent is LcGroup)
                {
                    // Flags the outermost enclosing group as changed as well, so that group also
                    // sees the selection change.
                    ParentIsSelectChange(ele.Parent as LcGroup);
                }
            }
            SelectedElements.Clear();
            CopyBasePoint = null;
            if (selectCount > 0)
            {
                // The sender is the active editor, unlike the overload below, which uses the
                // editor passed in.
                SelectsChanged?.Invoke(DocRt.ActiveEditRt, new SelectedEventArgs { Selected = false, Elements = selectedEles});
            }
        }
        /// <summary>
        /// 清除当前 指定docEditeor 选择
        /// </summary>
        /// <param name="docEditor"></param>
        /// <param name="eles"></param>
        public void ClearSelects(IDocumentEditor docEditor, List<LcElement> eles)
        {
            // Every listed element is deselected and removed from SelectedElements, even one that
            // was never in it, and the event fires for any non-empty list.
            int selectCount = eles.Count;
            List<LcElement> selectedEles = new List<LcElement>();
            foreach (var ele in eles)
            {
                ele.IsSelected = false;
                ele.IsSelectChange = true;
                selectedEles.Add(ele);
                SelectedElements.Remove(ele);
            }
            if (selectCount > 0)
            {
                SelectsChanged?.Invoke(docEditor, new SelectedEventArgs { Selected = false, Elements = selectedEles });
            }
        }
        /// <summary>
        /// 捕捉选中图元
        /// </summary>
        /// <param name="hitPoint"></param>
        /// <param name="selectSize"></param>
        /// <returns></returns>
        public LcElement HoverSelectElement(ElementSpace container, Vector2 hitPoint, double selectSize)
        {
            // The previous hover is cleared first, so this method leaves at most one element in
            // the Hovered status.
            if (HoveredElement != null)
            {
                HoveredElement.SetStatus(ElementStatus.Hovered, false);
                HoveredElement = null;
            }
            // Square of side 2*selectSize centred on hitPoint; for example, hitPoint (10,5) with
            // selectSize 2 gives corner (8,3), width 4 and height 4.
            var selectBox = new Box2(new Vector2(hitPoint.X - selectSize, hitPoint.Y - selectSize), selectSize * 2, selectSize * 2);
            var selectRange = selectBox.ToPolygon();

            // The spatial index gives a coarse candidate set by box; each candidate is then tested
            // exactly against the polygon below.
            var items = container.SpatialIndex.Search(selectBox)
                .OfType<LcElement>().ToHashSet();
            // Scans the container's list from its end, so when several elements are hit, the one
            // latest in the list is returned.
            for( var i=container.Elements.Count -1; i>=0; i--)
            {
                var element = container.Elements[i];
                if (items.Contains(element) && element.GetSelectable() && element.IntersectWithBox(selectRange))
                {
                    element.SetStatus(ElementStatus.Hovered, true);
                    HoveredElement = element;
                    return element;
                }
            }
            return null;
        }
        public void HoverUnselectElement()
        {
            if (HoveredElement != null)
            {
                HoveredElement.SetStatus(ElementStatus.Hovered, false);
                HoveredElement = null;
            }
        }
        public void Copy()
        {
            // With nothing selected, the clipboard is left as it was.
            if (SelectedElements.Count == 0)
            {
                return;
            }
            var eles = new List<LcElement>();
            Vector2 copyBasePoint = null;
            if (CopyBasePoint!=null)
                copyBasePoint = CopyBasePoint.Clone();
            Box2 box = new Box2(null, null);
            box.MakeEmpty();
            foreach (var ele in SelectedElements)
            {
                
                // The bounding box is built only when no base point was set, since it is needed
                // only to supply one.
                if (copyBasePoint == null)
                {
                    box.Union(ele.BoundingBox);
                }  
                // A clone that fails is reported to the UI and left out; the other elements are
                // still copied.
                try
                {
                    LcElement copyEle = ele.Clone();
                    // A clone with no valid id or no document is initialized against the source
                    // element's document before it is written.
                    if (copyEle.Id ==-1 || copyEle.Document==null)
                    {
                        copyEle.Initilize(ele.Document);
                    }
                    eles.Add(copyEle);
                }
                catch (Exception ex)
                {
                    AppRuntime.UISystem.ShowExceptionAsync(ex);
                }
            }

            if (copyBasePoint == null)
            {
                copyBasePoint = box.Min.Clone();
            }
            
            // Moves each clone so the base point becomes the origin. With base (100,50), a point
            // at (120,70) moves to (20,20). LcXLine clones are not moved.
            foreach (var ele in eles)
            {
                if (!(ele is LcXLine))
                    ele.Translate(-copyBasePoint.X, -copyBasePoint.Y);
            }
            // Get the clipboard data object
            object clipboardObj = AppRuntime.UISystem.NewClipboardDataObject();
            
            var stream = new MemoryStream();

            // Serialize the copyObject to JSON
            JsonSerializerOptions soptions = new JsonSerializerOptions { WriteIndented = false };
            var writerOptions = new JsonWriterOptions { Indented = false };
            using (var writer = new System.Text.Json.Utf8JsonWriter(stream, writerOptions))
            {
                // Writes {DocumentUuid, ProcessId, Elements:[...],
                // RelatedObjects:{elementId:{key:{...}}}}, the same property names that
                // GetPastingElements reads back.
                writer.WriteStartObject();
                writer.WriteStringProperty("DocumentUuid", Document.Uuid);
                // The process id lets a paste tell whether the data was written by this running
                // process.
                writer.WriteStringProperty("ProcessId", System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                var relatedDict = new Dictionary<long, Dictionary<string, Dictionary<string, PropertyObject>>>();
                writer.WriteCollectionProperty("Elements", eles,soptions ,(cwriter, ele) =>
                {
                    // Related objects are keyed by each clone's Id, the same Id the paste path
                    // uses to find them again; Dictionary.Add throws on a repeated key.
                    relatedDict.Add(ele.Id, ele.GetCopyRelatedObject()); //get related
                    cwriter.WriteElementObject(ele, soptions);
                });

                //write related
                writer.WritePropertyName("RelatedObjects");
                writer.WriteStartObject();
                foreach (KeyValuePair<long, Dictionary<string, Dictionary<string, PropertyObject>>>
 itemRelated in relatedDict)
                {
                    writer.WritePropertyName(itemRelated.Key.ToString());
                    writer.WriteStartObject();
                    foreach (KeyValuePair<string, Dictionary<string, PropertyObject>> itemDirect in itemRelated.Value)
                    {
                        // Related entries with a null value are skipped, so they appear in neither
                        // the JSON nor the paste.
                        if (itemDirect.Value != null)
                        {
                            writer.WritePropertyName(itemDirect.Key.ToString());
                            writer.WriteStartObject();
                            foreach (var itDictObj in itemDirect.Value)
                            {
                                writer.WritePropertyObject(itDictObj.Key,itDictObj.Value, soptions);
                            }
                            writer.WriteEndObject();
                        }
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();

                writer.WriteEndObject();
                writer.Flush();
            }
            string jsonStr = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            // The format name must match the one GetPastingElements requests.
            AppRuntime.UISystem.SetClipboardData(clipboardObj, "AlbeDor_Copy_Data", jsonStr);
            // Set the copied data object in the clipboard
            AppRuntime.UISystem.SetToClipboard(clipboardObj);
        }

        public void CopyBase(Vector2 basePoint)
        {
            // The base point stays set after this copy until ClearSelects resets it.
            CopyBasePoint = basePoint.Clone();
            Copy();
        }


        /// <summary>
        /// 剪切
        /// </summary>
        internal void Cut()
        {
            // Cut brackets the copy and the removals in one StartExcute/EndExcute operation. If
            // anything throws, RollBack undoes it, and the selection is cleared either way.
            if (SelectedElements.Count == 0)
            {
                return;
            }
            try
            {
                StartExcute("Cut");
                this.Copy();
                foreach (var ele in SelectedElements)
                {
                    ((ele.Parent as ElementSpace)).RemoveElement(ele);                  
                }
                EndExcute();
            }
            catch (Exception)
            {
                RollBack();
            }
            // Runs after both success and rollback, so no element stays selected once it has been
            // removed.
            this.ClearSelects();
        }
        /// <summary>
        /// Paste elements from clipboard
        /// </summary>
        public async Task Paste()
        {
            // A null result means the clipboard had no copy data or nothing could be read;
            // selection and pasting state are then kept.
            var pasteInfo = await GetPastingElements(docRt.Document);
            if (pasteInfo is null)
                return;
            var eles = pasteInfo.Value.Elements;
            var box = pasteInfo.Value.Box;
            // The current selection is cleared before the new pasting state is stored.
            this.ClearSelects();
            PastingElements = eles;
            PastingContainers = pasteInfo.Value.Containers;
            PastingElementIdMap = pasteInfo.Value.IdMap;
        }

        /// <summary>
        /// Declared async void, so callers cannot await it or see when PastingElements has been
        /// set.
        /// </summary>
        public async void PasteBlock()
        {
            var pasteInfo = await GetPastingElements(docRt.Document);
            if (pasteInfo is null)
                return;
            var eles = pasteInfo.Value.Elements;
            var box = pasteInfo.Value.Box;
            // Containers and the id map are stored before the empty check, so they update even
            // when no elements were read.
            PastingContainers = pasteInfo.Value.Containers;
            PastingElementIdMap = pasteInfo.Value.IdMap;
            if (eles == null || eles.Count == 0)
                return;
            LcDocument doc = docRt.Document;
            var block = docRt.Document.CreateObject<LcBlock>();
            block.Name = Guid.NewGuid().ToString();
            // Base point: the set CopyBasePoint if there is one, otherwise the lower corner of the
            // pasted elements' box.
            var basePoint = CopyBasePoint?.Clone() ?? box.Min.Clone();
            foreach (var ele in eles)
            {
                ele.Initilize(doc);
                block.InsertElement(ele);
                // Each element is moved so the base point sits at the block's origin. The
                // reference is then translated back by basePoint, so the block's contents appear
                // where they were read.
                ele.Translate(-basePoint);
            }
            block.BasePoint = Vector2.Zero;
            docRt.Document.Blocks.Add(block);
            var blockRef = doc.CreateObject<LcBlockRef>(block);
            // PastingElements now holds only the block reference, not the individual elements.
            PastingElements = new List<LcElement>() { blockRef };
            blockRef.Matrix = Matrix3.GetTranslate(basePoint);
            
        }

        /// <summary>
        /// Read pasting elements from clipboard
        /// </summary>
        public static async Task<(List<LcElement> Elements,Box2 Box,List<IElementSet> Containers, Dictionary<string, string> IdMap)?> GetPastingElements(LcDocument doc, LcDocument sDoc = null)
        {
            // Returns null when the clipboard holds no string under this format.
            var strJson = await AppRuntime.UISystem.GetClipboardData("AlbeDor_Copy_Data") as string;

            if (strJson==null)
                return null;
            // Parse throws on malformed JSON, and GetProperty throws if any of the expected
            // properties is missing.
            var jsonRoot = System.Text.Json.JsonDocument.Parse(strJson.Trim()).RootElement;
            var newEleList = new List<LcElement>();
            var newIdMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var jeles = jsonRoot.GetProperty("Elements");
            var itemArray = jeles.EnumerateArray().ToArray();
            string docUuid = jsonRoot.GetProperty("DocumentUuid").GetString();
            // Block ids are recorded before reading, so blocks created while elements are read can
            // be told apart afterwards as newBlocks.
            var oldBlocks = doc.Blocks.Select(b => b.Id).ToList();
            var proccessId = jsonRoot.GetProperty("ProcessId").GetString();
            // The source is looked up among open documents by its Uuid; sDoc is used only when
            // none matches.
            LcDocument filDoc = DocumentManager.Documents.FirstOrDefault(d => d.Uuid == docUuid);
            if (filDoc == null)
                filDoc = sDoc;
            // A matching process id means the source document may still be open here. It is then
            // looked up live, and cross-document handling is used only when its Uuid differs from
            // the target. A source closed since the copy is read as from another process.
            if (proccessId == (System.Diagnostics.Process.GetCurrentProcess().Id).ToString()
                && (filDoc != null || docUuid == doc.Uuid))
            {
                // cross is true only when the source document is found and differs from the
                // target; pasting into the same document skips every cross step.
                bool cross = filDoc != null && filDoc.Uuid != doc.Uuid;
                for (int i = 0; i < itemArray.Length; i++)
                {
                    var itemObj = itemArray[i].ConvertToDictionaryObject();
                    if (cross)
                    {
                        // The component definitions used by the source are brought into the target
                        // before the element is read.
                        PasteIComponentInstance(itemObj, doc, filDoc.UsedComponentDefinitions);
                    }
                    var ele = itemObj.ReadElement(doc);
                    if (ele != null)
                    {
                        itemObj.AttachElementProperty(ele);
                        if (cross)
                        {
                            ele.OnParseBefore(filDoc, doc);
                        }
                        var oldId = ele.Id;
                        // Every pasted element gets a fresh id; only positive old ids are recorded
                        // in the map.
                        ele.Id = doc.IdCreator.GetObjectId();
                        if (oldId > 0)
                        {
                            newIdMap[oldId.ToString()] = ele.Id.ToString();
                        }
                        // para stays empty unless a cross paste meets a window or door whose Style
                        // is not -1; it then holds the numeric result of ReplaceStyleOrNot.
                        string para = "";
                        if (cross)
                        {
                            if (ele is IWindowDoorStyle winDoor && winDoor.Style != -1)
                            {
                                int dlgRes = ReplaceStyleOrNot(winDoor.Style, doc);
                                para = dlgRes.ToString();
                            }
                        }
                        // An element is dropped only when para parses to 2; an empty para fails
                        // TryParse, so the element is kept.
                        if (!int.TryParse(para, out int choice) || choice != 2)
                        {
                            if (cross)
                            {
                                ele.OnParseAfter(filDoc, doc, para);
                            }
                            newEleList.Add(ele);
                        }
                            
                        
                    }
                }
            }
            else
            {
                //Attach related object
                var relatedObj = jsonRoot.GetProperty("RelatedObjects");
                var itemRelatedArr = relatedObj.EnumerateObject().ToArray();
                Dictionary<long, Dictionary<string, Dictionary<string, PropertyObject>>>  relateDict = new Dictionary<long, Dictionary<string, Dictionary<string, PropertyObject>>>();
                foreach (var itemRelated in itemRelatedArr)
                {
                    // Property names are the element ids written by Copy; Convert.ToInt64 throws
                    // if one is not numeric.
                    var eleId = Convert.ToInt64(itemRelated.Name);
                    relateDict.Add(eleId, new Dictionary<string, Dictionary<string, PropertyObject>>());
                    var directArray = itemRelated.Value.EnumerateObject().ToArray();
                    foreach (var itemDirect in directArray)
                    {
                        var itemObj = itemDirect.Value.ConvertToDictionaryObject();
                        relateDict[eleId][itemDirect.Name.ToString()] = itemObj;
                    }
                }
                for (int i = 0; i < itemArray.Length; i++)
                {
                    var itemObj = itemArray[i].ConvertToDictionaryObject();
                    var ele = itemObj.ReadElement(doc);
                    if (ele != null)
                    {
                        itemObj.AttachElementProperty(ele);
                        var oldId = ele.Id;
                        ele.Id = doc.IdCreator.GetObjectId();
                        if (oldId > 0)
                        {
                            newIdMap[oldId.ToString()] = ele.Id.ToString();
                        }
                        // The lookup uses the id as read from the JSON, before reassignment, which
                        // matches the key Copy wrote.
                        if (relateDict.TryGetValue(oldId, out var dictRelated))
                        {
                            ele.SetCopyRelatedObject(dictRelated);
                        }
                        newEleList.Add(ele);
                    }
                }
            }
            // Blocks added while reading are returned as the containers the pasted elements may
            // refer to.
            var newBlocks = doc.Blocks.Where(b => !oldBlocks.Contains(b.Id)).Cast<IElementSet>().ToList();
            if (newEleList.Count > 0)
            {
                foreach (var ele in newEleList)
                {
                    // Profile and viewport references are swapped for the target document's
                    // objects with the same id.
                    if (ele is LcProfileRef eleRef)
                    {
                        var profile = doc.Profiles[eleRef.Profile.Id];
                        eleRef.Profile = profile;
                    }
                    else if (ele is LcPViewport lcViewport)
                    {
                        LcViewport viewport = doc.Viewports[lcViewport.Viewport.Id.ToString()];
                        lcViewport.Viewport = viewport;
                    }
                }

                // Relations are reset over the whole pasted set at once, so links between pasted
                // elements are handled together.
                LcDocument.ResetObjectRelation(newEleList);

                var box = new Box2(null, null);
                box.MakeEmpty();
                foreach (var ele in newEleList)
                    box.Union(ele.BoundingBox);
                return (newEleList, box,newBlocks, newIdMap);
            }
            // Returns null when no element was read, even if blocks were created on the way.
            return null;
        }

        /// <summary>
        /// 添加组件定义到文档，
        /// 若有覆盖添加用覆盖替换
        /// </summary>
        /// <param name="dictObj"></param>
        /// <param name="doc"></param>
        /// <param name="defs"></param>
        public static void PasteIComponentInstance(Dictionary<string, PropertyObject> dictObj, LcDocument doc, DocComDefCollection defs)
        {
            var typeFullName = dictObj.GetString("BaseType");
            // Only these two BaseType strings are handled; any other element leaves the document
            // unchanged.
            if (typeFullName == "LcComponentInstance"|| typeFullName == "DirectComponent")
            {//此时不用考虑生成新的comid,在正常获取插入时已生成新的comid
                string comId = dictObj.GetString("ComponentId");
                // SingleOrDefault throws if more than one definition has this Uuid and yields null
                // if none does.
                var coms = defs.SingleOrDefault(x => x.Uuid == comId);
                if (coms != null)
                {
                    LcComponentDefinition comdef = DocumentManager.AddOrOverComdef(doc, coms);

                    // A definition is added to UsedComponentDefinitions only once, however many
                    // pasted elements use it.
                    if(comdef!=null && !doc.UsedComponentDefinitions.Contains(comdef))
                        doc.UsedComponentDefinitions.Add(comdef);      
                }
            }

        }

        public void CancelAll()
        {
            // Calls CancelAll on every editor of the document, skipping null entries.
            DocRt.ForeachDocEditor(d => { d?.CancelAll(); });
        }

        internal void Undo()
        {
            // The selection is cleared before the record is undone, so no element undone away
            // stays selected.
            ClearSelects();
            DocumentUtils.Save(Document, null, false);
            Document.DocRecord.Undo();
        }
       

        internal void Redo()
        {
            // The selection is cleared before the redo, as in Undo.
            ClearSelects();
            Document.DocRecord.Redo();
        }

        public void PropertyUIChange(List<LcElement> elements)
        {
            PropertyUIChanged.Invoke(elements);
        }

        /// <summary>
        /// 是否替换,并返回替换的决策
        /// </summary>
        /// <param name="style"></param>
        /// <param name="tragetDoc"></param>
        /// <returns></returns>
        public static int ReplaceStyleOrNot(long style, LcDocument tragetDoc)
        {
            // A style missing from the target returns No without asking. Otherwise the user picks
            // Yes, No or Cancel, and that choice is returned as a number.
            tragetDoc.ComponentCustomStyles.TryGetValue(style, out LcComponentCustomStyle lcStyle);

            if (lcStyle == null)
            {
                return (int)LcDialogResult.No;
            }
            else
            {
                // The name comes only from styles that are LcGroup; otherwise it is null and the
                // message shows no name.
                string styleName = (lcStyle as LcGroup)?.Name;
                var result = AppRuntime.UISystem.ShowMessageBox("是否替换样式" + styleName + "?", "样式替换", LcMessageBoxButtons.YesNoCancel, LcMessageBoxIcon.Question);
                return (int)result;
            }
            
        }

        public void SelectAll()
        {
            // Selection is delegated to each editor of the document; this method does not add to
            // SelectedElements itself.
            docRt.ForeachDocEditor(d =>
            {
                d.SelectAll();
            });
        }

        /// <summary>
        /// This class offers no tab item for any element and an empty list of button groups.
        /// </summary>
        public TabItem GetTabItem(LcElement ele=null)
        {
            return null;
        }
        public List<TabButtonGroup> GetTabButtonGroups()
        {
            return new List<TabButtonGroup>();
        }
    }

   
}
