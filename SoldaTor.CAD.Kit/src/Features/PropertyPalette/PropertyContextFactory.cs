/*
 * Turns a selection of database objects into property contexts. For each object, it picks the
 * first registered provider that can handle it and lets that provider build one context. Objects
 * that no provider handles are dropped. It also records each context's entity kind, counts the
 * contexts from editable providers by kind, and takes the smallest auto-apply limit per kind.
 * These go into a build result that decides the root context and the commit mode.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using IServiceProvider = System.IServiceProvider;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    /// <summary>将每个选中实体独立映射为一个业务上下文，并记录类型统计。</summary>
    public static class PropertyContextFactory
    {
        public static PropertyContextBuildResult Create(
            IReadOnlyList<DBObject> entities,
            Transaction transaction,
            IServiceProvider services,
            IEnumerable<IPropertyContextProvider> providers = null)
        {
            if (entities == null) throw new ArgumentNullException(nameof(entities));
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));
            if (services == null) throw new ArgumentNullException(nameof(services));

            // An explicit provider list replaces the container lookup. The list is materialized
            // once because both the limit grouping and the per-entity search enumerate it.
            var aggregateContexts = (providers ?? ResolveProviders(services)).ToList();
            var contexts = new List<PropertyItem.Context.EntityPropertyListContext>();
            var contextKinds = new Dictionary<PropertyItem.Context.EntityPropertyListContext, PropertyEntityKind>();
            var counts = new Dictionary<PropertyEntityKind, int>();
            // The limit for each kind is the smallest MaxAutoApplyCount among all providers of
            // that kind, whether or not they handle any entity. For example, two providers of one
            // kind with limits 50 and 20 give 20.
            var autoApplyLimits = aggregateContexts
                .GroupBy(provider => provider.EntityKind)
                .ToDictionary(group => group.Key, group => group.Min(provider => provider.MaxAutoApplyCount));
            
            foreach (var entity in entities)
            {
                // The first provider whose CanHandle accepts the object wins, so the order of the
                // providers decides which context type is built.
                var provider = aggregateContexts.FirstOrDefault(candidate => candidate.CanHandle(entity, transaction));
                if (provider == null)
                {
                    // An unhandled object gets no context and is not counted.
                    continue;
                }
                var context = provider.Create(entity, transaction, services);
                contexts.Add(context);
                // Keyed by the context instance, so each object's context keeps its own kind
                // entry.
                contextKinds[context] = provider.EntityKind;
        
                    // Only editable providers add to the counts, so read-only contexts are shown
                    // but never push the session into batch mode.
                    if (provider.IsEditable)
                    {
                        counts[provider.EntityKind] = counts.TryGetValue(provider.EntityKind, out var count) ? count + 1 : 1;
                    }
                    
            }
            
            return new PropertyContextBuildResult(contexts, contextKinds, counts, autoApplyLimits);
        }

        /// <summary>从服务容器解析已注册的提供者；未注册时返回空集合。</summary>
        private static IEnumerable<IPropertyContextProvider> ResolveProviders(IServiceProvider services)
        {
            // A missing registration, or one of another type, gives an empty list, and then no
            // object gets a context.
            var providers = services.GetService(typeof(IEnumerable<IPropertyContextProvider>)) as IEnumerable<IPropertyContextProvider>;
            return providers ?? Array.Empty<IPropertyContextProvider>();
        }
    }
}
