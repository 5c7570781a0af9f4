/*
 * Builds the property panel's data whenever the selection changes or a selected element reports a
 * property change. Selected elements are grouped by element type, with a group replaced by its
 * main element. Each type's built-in observers come from its registered element action, and
 * component-instance and dynamic-block parameter observers are then appended to those lists in
 * place. Observers whose display name occurs once per type are merged into a common list.
 * Everything goes to the IPropertyControl, together with a callback that sends UI edits back to
 * the document action.
 */
using AlbeDor.Core;
using AlbeDor.Core.DynamicBlocks;
using AlbeDor.Core.Elements;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    public class PropertiesRuntime
    {
        DocumentRuntime docRt { get; set; }
        public IPropertyControl PropertyCtrl { get; set; }
        public PropertiesRuntime(DocumentRuntime docRt, IPropertyControl control)
        {
            this.docRt = docRt;
            this.PropertyCtrl = control;

            // With both subscriptions, the panel is rebuilt on a selection change and also when a
            // selected element is edited by other code.
            this.docRt.Action.SelectsChanged += Action_SelectsChanged;
            this.docRt.Document.PropertyChangedAfter += Action_PropertyChangeChanged;
        }

        private void Action_PropertyChangeChanged(object sender, PropertyChangedEventArgs args)
        {
            // Changes to unselected elements are ignored; the rebuild handler does not read its
            // sender or args, so passing nulls is enough.
            if (this.docRt.Action.SelectedElements.Contains(args.Object))
            {
                Action_SelectsChanged(null, null);
            }
        }

        private void Action_SelectsChanged(IDocumentEditor sender, SelectedEventArgs e)
        {
            DocumentAction docAction = this.docRt.Action;
            // The keys of this dictionary decide which element types get observers below.
            var eleGPs = GroupingSelectedElements(docAction.SelectedElements);
            var canSharPropObservers = PropertyAction.GetSharedPropertyObservers(docAction);

            var eleTypeObservers = GetElementTypeObservers(eleGPs.Keys.ToList());
            // This mutates eleTypeObservers by adding parameter observers, so it must run before
            // MergeObservers or the merged list would lack them.
            GetInstancePropertyObservers(eleTypeObservers, eleGPs);

            var mergedObservers = MergeObservers(eleTypeObservers);

            // The control is given the document runtime before the selection data so the callback
            // and observers act on the right document.
            PropertyCtrl.SetCurrentDocRt(this.docRt);
            PropertyCtrl.SelectsChanged(eleGPs, canSharPropObservers, eleTypeObservers, mergedObservers, eles =>
            {
                this.docRt.Action.PropertyUIChange(eles);
            });
        }

        /// <summary>
        /// Every key of grpEles must already exist in eleTypeObservers, since the indexer below
        /// throws otherwise; GetElementTypeObservers builds one entry per key, which meets this.
        /// </summary>
        public void GetInstancePropertyObservers(Dictionary<ElementType, List<PropertyObserver>> eleTypeObservers, Dictionary<ElementType, List<LcElement>> grpEles)
        {
            // Int parameters are shown as String, so they are edited as text and turned back into
            // numbers by ConvertText in the setter; unmapped storage types return OtherObject and
            // are skipped.
            PropertyType GetpropertyType(ParameterDefinition k)
            {
                switch (k.DataType)
                {
                    case StorageType.String:
                    case StorageType.Int:
                        return PropertyType.String;
                    case StorageType.Double:
                        return PropertyType.Double;
                    case StorageType.Bool:
                        return PropertyType.Bool;
                    case StorageType.ElementId:
                        return PropertyType.ElementId;
                    default:
                        return PropertyType.OtherObject;
                }
            }
            foreach (var item in grpEles)
            {
                // Only the first element of each type group is checked and used as the source of
                // parameter definitions for the whole group.
                if (item.Value.FirstOrDefault() is IComponentInstance inst)
                {
                    // Project parameters, when present, are merged first, then the definition's
                    // instance parameters.
                    ParameterSetDefinition paramDef = new();
                    var projDef = inst.Definition.GetProjectParams(docRt.Document);
                    if (projDef != null)
                    {
                        paramDef.Merge(projDef);
                    }
                    var instDef = inst.Definition.GetInstanceParams();
                    paramDef.Merge(instDef);//元件实例参数定义合并
                    if (paramDef.Count == 0)
                        continue;

                    // Only instance-level parameter definitions become observers here.
                    var propInstDefs = paramDef.Where(x => x.IsInstance).ToList();
                    foreach (var k in propInstDefs)
                    {
                        // A parameter whose name matches a built-in observer of the type is
                        // skipped, so the built-in observer stays the one shown.
                        var containPropName = eleTypeObservers[item.Key].Select(x => x.Name).ToList().Contains(k.Name);
                        if (containPropName)
                            continue;
                        var propertyType = GetpropertyType(k);
                        if (propertyType == PropertyType.OtherObject)
                            continue;

                        // Category name is fixed while the displayed category comes from the
                        // parameter's group; getter and setter address the parameter by name and
                        // by id respectively.
                        PropertyObserver propertyObserver = new()
                        {
                            PropNumber = k.Id,
                            Name = k.Name,
                            DisplayName = k.Name,
                            CategoryName = "Geometry",
                            CategoryDisplayName = k.Group,
                            PropType = propertyType,
                            Getter = (ele) =>
                            {
                                return (ele as IComponentInstance).Properties[k.Name];
                            },
                            Setter = (ele, value) =>
                            {
                                // The value is sent through text first, so any UI value type is
                                // parsed the same way, e.g. 5 becomes "5" and then the parameter's
                                // own type.
                                var pvalue = k.ConvertText(value.ToString()); //string=》对应的数据类型值
                                var prop = (k.Id, pvalue);
                                ele.SetProps(prop);
                            },
                        };
                        eleTypeObservers[item.Key].Add(propertyObserver);
                    }
                }
            }

            // Dynamic-block observers are appended after the component-instance ones, into the
            // BlockRef list.
            AppendBlockRefDynamicPropertyObservers(eleTypeObservers, grpEles);
        }

        /// <summary>
        /// 块参照且定义为动态块时，在 PropertyObserver 列表中追加 DynParam:ParameterId 属性
        /// </summary>
        private static void AppendBlockRefDynamicPropertyObservers(
            Dictionary<ElementType, List<PropertyObserver>> eleTypeObservers,
            Dictionary<ElementType, List<LcElement>> grpEles)
        {
            // Dynamic parameters are added only if the selection holds block references that all
            // point to one block and are all dynamic; otherwise the list is left as is.
            if (!grpEles.TryGetValue(BuiltinElementType.BlockRef, out var blockRefEles))
                return;

            var refs = blockRefEles.OfType<LcBlockRef>().ToList();
            if (refs.Count == 0)
                return;

            // References to different blocks would carry different parameter sets, so a mixed
            // selection gets no dynamic properties.
            long firstBid = refs[0].BlockId;
            if (refs.Any(r => r.BlockId != firstBid))
                return;

            if (!refs.All(r => r.IsDynamicBlock))
                return;

            // The first reference serves as the sample for parameter definitions and display names
            // for all selected references.
            var sample = refs[0];
            if (sample.ParamSet?.Definition == null)
                return;

            var dynDef = sample.Block?.DynamicDefinition;
            if (dynDef?.Parameters == null || dynDef.Parameters.Count == 0)
            {
                return;
            }

            if (!eleTypeObservers.TryGetValue(BuiltinElementType.BlockRef, out var observers))
                return;

            foreach (var p in dynDef.Parameters)
            {
                var id = p.Id;
                if (string.IsNullOrEmpty(id))
                    continue;
                // A parameter also needs an entry in the sample's parameter-set definition, or it
                // is skipped.
                if (!sample.ParamSet.Definition.Contains(id))
                    continue;

                // The prefix keeps dynamic parameters apart from ordinary property names, e.g. id
                // "Width" becomes "DynParam:Width"; the check below prevents duplicates when the
                // list already holds it.
                string prefixedName = "DynParam:" + id;
                if (observers.Any(x => x.Name == prefixedName))
                    continue;

                var pdef = sample.ParamSet.Definition[id];
                // Falls back to the raw id when the definition has no display name.
                string displayName = string.IsNullOrEmpty(pdef.DisplayName) ? id : pdef.DisplayName;

                // Kind picks the editor type: Lookup is String, Visibility is Bool, any other kind
                // is Double.
                switch (p.Kind)
                {
                    case LcDynamicParameterKind.Lookup:
                        observers.Add(new PropertyObserver
                        {
                            Name = prefixedName,
                            DisplayName = displayName,
                            CategoryName = "DynamicBlock",
                            CategoryDisplayName = "动态块",
                            PropType = PropertyType.String,
                            Getter = ele => (ele as LcBlockRef)?.ParamSet?[id],
                            Setter = (ele, value) =>
                            {
                                // Elements that are not dynamic block references or lack a
                                // parameter set are left unchanged.
                                if (!(ele is LcBlockRef br) || br.ParamSet == null || !br.IsDynamicBlock)
                                    return;
                                // A null value is stored as an empty string; syncing afterwards
                                // re-evaluates the block so its geometry follows the new value.
                                br.ParamSet.SetValue(id, value?.ToString() ?? "");
                                br.SyncDynamicParamsFromParamSetAndEvaluate();
                            }
                        });
                        break;
                    case LcDynamicParameterKind.Visibility:
                        observers.Add(new PropertyObserver
                        {
                            Name = prefixedName,
                            DisplayName = displayName,
                            CategoryName = "DynamicBlock",
                            CategoryDisplayName = "动态块",
                            PropType = PropertyType.Bool,
                            Getter = ele => (ele as LcBlockRef)?.ParamSet?[id],
                            Setter = (ele, value) =>
                            {
                                if (!(ele is LcBlockRef br) || br.ParamSet == null || !br.IsDynamicBlock)
                                    return;
                                // A bool passes through; other values are parsed as text, so
                                // "True" gives true while "yes", null or unparsable text give
                                // false.
                                bool b = value is bool bl ? bl : bool.TryParse(value?.ToString(), out bool parsed) && parsed;
                                br.ParamSet.SetValue(id, b);
                                br.SyncDynamicParamsFromParamSetAndEvaluate();
                            }
                        });
                        break;
                    default:
                        observers.Add(new PropertyObserver
                        {
                            Name = prefixedName,
                            DisplayName = displayName,
                            CategoryName = "DynamicBlock",
                            CategoryDisplayName = "动态块",
                            PropType = PropertyType.Double,
                            Getter = ele => (ele as LcBlockRef)?.ParamSet?[id],
                            Setter = (ele, value) =>
                            {
                                if (!(ele is LcBlockRef br) || br.ParamSet == null || !br.IsDynamicBlock)
                                    return;
                                // The value is stored without conversion, unlike the other two
                                // kinds.
                                br.ParamSet.SetValue(id, value);
                                br.SyncDynamicParamsFromParamSetAndEvaluate();
                            }
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// 根据元素组，把不同化的元素合并并归纳到一起
        /// </summary>
        /// <param name="selectedEles"></param>
        /// <returns></returns>
        private Dictionary<ElementType, List<LcElement>> GroupingSelectedElements(List<LcElement> selectedEles)
        {
            // E.g. two lines and a group whose main element is a circle give {Line: [l1, l2],
            // Circle: [c]}; a group with no main element is kept as the group itself.
            return selectedEles.Select(e => e is LcGroup grp && grp.MainEle != null ? grp.MainEle : e)
            .GroupBy(e => e.Type).ToDictionary(K => K.Key, V => V.ToList());
        }

        /// <summary>
        /// 根据输入的元素类型，生成类型属性指示器（元素类型，属性指示器信息集合）
        /// </summary>
        /// <param name="eleTypes"></param>
        /// <returns></returns>
        private Dictionary<ElementType, List<PropertyObserver>> GetElementTypeObservers(List<ElementType> eleTypes)
        {
            var observers = new Dictionary<ElementType, List<PropertyObserver>>();

            foreach (var eleType in eleTypes)
            {
                // Each type needs an entry in ElementActions that implements IPropertyObserver; a
                // missing key throws.
                var propertyObservers = ((LcDocument.ElementActions[eleType]) as IPropertyObserver).GetPropertyObservers(eleType);
                observers.Add(eleType, propertyObservers);
            }
            return observers;
        }

        /// <summary>
        /// 根据每一个元素的属性指示器集合，计算出可以共同编辑的属性指示器集合
        /// </summary>
        /// <param name="observers">元素类型, 属性指示器集合</param>
        /// <returns></returns>
        private static List<PropertyObserver> MergeObservers(Dictionary<ElementType, List<PropertyObserver>> observers)
        {
            Dictionary<string, List<PropertyObserver>> dic = new Dictionary<string, List<PropertyObserver>>();
            // Observers from all types are pooled and grouped by display name; a group is kept
            // only when its size equals the number of types. E.g. with Line and Circle each having
            // "Color", that group has 2 entries and stays, while a Circle-only "Radius" has 1 and
            // is dropped.
            var g = observers.SelectMany(p => p.Value).ToList().GroupBy(p => p.DisplayName).ToDictionary(K => K.Key, V => V.ToList());
            var typeCount = observers.Keys.Count;
            foreach (var item in g)
            {
                if (item.Value.Count == typeCount)
                {
                    dic.Add(item.Value.First().Name, item.Value);
                }
            }
            // The first observer of each kept group stands for all types in the merged list.
            var p = dic.Select(P => P.Value.First()).ToList();

            return p;
        }
    }
}
