/*
 * Holds a component definition's symbol with its type parameter set and a provider mapping
 * property numbers to parameter strings, both saved through ToDictionary and FromDictionary.
 * BindParams keeps that map and the document's binding graph in step: a string binds the number,
 * null unbinds it. Graph edits happen only when the symbol has a document, a parent
 * LcComponentDefinition and non-blank Uuids on both.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    public class LcComponentSymbol : LcObject
    {
        public string Uuid { get; set; } = null;

        public string Name { get; set; }

        public SymbolParameterProvider SymbolParameterProvider { get; set; } = null;

        public LcParameterSet TypeParameterSet { get; set; } = null;

        public LcComponentSymbol() : base() { }

        /// <summary>
        /// Gets a fresh GUID and a parameter set built from the definition's PropertyDefs2 with an
        /// empty FixProps list; a null definition throws on that access.
        /// </summary>
        public LcComponentSymbol(LcComponentDefinition definition, LcDocument doc = null)
        {
            Uuid = Guid.NewGuid().ToString();
            TypeParameterSet = new LcParameterSet(definition.PropertyDefs2);
            TypeParameterSet.FixProps = new List<ParameterDefinition>();
            this.Parent = definition;
            this.Initilize(doc);
        }

        public void BindParams(int? propertyNumber, string pm)
        {
            // The provider is created on first use and kept, even when the call then returns
            // because propertyNumber is null.
            var provider = SymbolParameterProvider ?? (SymbolParameterProvider = ParameterProvider.CreateProvider(this) as SymbolParameterProvider);
            if (!propertyNumber.HasValue)
                return;

            var number = propertyNumber.Value;
            var parentDefinition = Parent as LcComponentDefinition;
            // A router exists only for a symbol attached to a document; its request is built once,
            // before the code knows whether this binds or unbinds.
            var router = Document != null
                ? new DriveIntentRouter(Document)
                : null;
            var request = router?.CreateEditBoundSymbolPropertyRequest(
                parentDefinition,
                this,
                number,
                pm);

            // Null pm unbinds: the local entry goes first, then the matching graph binding if the
            // graph can be addressed.
            if (pm == null)
            {
                if (provider.Params.ContainsKey(number))
                    provider.Params.Remove(number);

                var parentDef = Parent as LcComponentDefinition;
                if (Document != null
                    && parentDef != null
                    && !string.IsNullOrWhiteSpace(parentDef.Uuid)
                    && !string.IsNullOrWhiteSpace(Uuid))
                {
                    var graphId = GraphMutator.CreateSymbolPropertyBindingGraphId(parentDef.Uuid, Uuid);
                    var bindingKey = GraphMutator.CreateSymbolPropertyBindingKey(parentDef.Uuid, Uuid, number);
                    // With a router the removal runs through ExecuteMutation with the request;
                    // without one it runs directly.
                    if (router != null)
                    {
                        router.ExecuteMutation(request, () =>
                            new GraphMutator(Document).RemoveBinding(graphId, bindingKey));
                    }
                    else
                    {
                        new GraphMutator(Document).RemoveBinding(graphId, bindingKey);
                    }
                }
            }
            else
            {
                // A repeated number overwrites the earlier string, and the local value stays set
                // even when the graph step below is skipped.
                provider.Params[number] = pm;
                if (Document == null
                    || parentDefinition == null
                    || string.IsNullOrWhiteSpace(parentDefinition.Uuid)
                    || string.IsNullOrWhiteSpace(Uuid))
                {
                    return;
                }

                var mutator = new GraphMutator(Document);
                // The graph id comes from the definition and symbol Uuids and the key adds the
                // property number, so each number gets its own binding within that pair's graph.
                var propertyKey = GraphMutator.CreateSymbolPropertyBindingKey(
                    parentDefinition.Uuid,
                    Uuid,
                    number);
                if (router != null)
                {
                    router.ExecuteMutation(request, () => mutator.BindSymbolProperty(
                        GraphMutator.CreateSymbolPropertyBindingGraphId(parentDefinition.Uuid, Uuid),
                        pm,
                        propertyKey,
                        parentDefinition.Uuid,
                        Uuid,
                        number));
                }
                else
                {
                    mutator.BindSymbolProperty(
                        GraphMutator.CreateSymbolPropertyBindingGraphId(parentDefinition.Uuid, Uuid),
                        pm,
                        propertyKey,
                        parentDefinition.Uuid,
                        Uuid,
                        number);
                }
            }
        }

        public override string ToString()
        {
            // A null name shows as an empty string.
            return Name ?? string.Empty;
        }

        public void SetDef(ParameterDefinition def, object value)
        {
            // Repeat calls for the same definition add it to FixProps again, as List.Add keeps
            // duplicates.
            TypeParameterSet[def.Name] = value;
            TypeParameterSet.FixProps.Add(def);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Uuid", Uuid);
            dict.Add("Name", Name);
            dict.Add("TypeParameterSet", TypeParameterSet);
            dict.Add("SymbolParameterProvider", SymbolParameterProvider);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Uuid = props.GetString("Uuid");
            Name = props.GetString("Name");
            if (string.IsNullOrEmpty(Name))
            {
                // A missing or empty saved name falls back to a fixed default.
                Name = "标准1";
            }
            TypeParameterSet = props.GetObject<LcParameterSet>("TypeParameterSet");
            SymbolParameterProvider = props.GetObject<SymbolParameterProvider>("SymbolParameterProvider");
        }
    }
}
