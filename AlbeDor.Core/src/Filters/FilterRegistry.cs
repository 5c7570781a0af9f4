/*
 * Keeps one process-wide table of filter providers, keyed by ProviderId and stored in a
 * ConcurrentDictionary declared at the bottom of the class. Lookups by provider or filter id
 * return null for a null or empty id or a miss, rather than throwing. Condition lookup and
 * creation ask the providers one by one and return the first non-null result. InitializeProviders
 * and DisposeProviders call every registered provider and swallow its exceptions, so one failing
 * provider does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core.Filters;
using System.Collections.Concurrent;

namespace AlbeDor.Core.Filters
{
    public static class FilterRegistry
    {
        public static void RegisterFilterProvider(IFilterProvider provider)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");
            // The indexer overwrites without any check, so registering a second provider with the
            // same ProviderId replaces the first. A null ProviderId makes the dictionary throw
            // ArgumentNullException.
            _providers[provider.ProviderId] = provider;
        }

        public static void UnregisterFilterProvider(string providerId)
        {
            if (string.IsNullOrEmpty(providerId))
                throw new ArgumentNullException("providerId");

            IFilterProvider removedProvider;
            // Removing an id that is not registered does nothing. The removed provider is only
            // dropped from the table and is not disposed here.
            _providers.TryRemove(providerId, out removedProvider);
        }

        public static IEnumerable<IFilterProvider> GetFilterProviders()
        {
            // ToList takes a snapshot, so callers can iterate safely while the registry changes.
            return _providers.Values.ToList();
        }

        public static IFilterProvider GetFilterProvider(string providerId)
        {
            // Unlike UnregisterFilterProvider, a null or empty id here returns null instead of
            // throwing.
            if (string.IsNullOrEmpty(providerId))
                return null;

            IFilterProvider provider;
            _providers.TryGetValue(providerId, out provider);
            return provider;
        }

        public static IEnumerable<IFilterCondition> GetAllFilterConditions()
        {
            // ToList runs every provider's GetFilterConditions at once. Conditions with the same
            // FilterId from different providers are all kept.
            return _providers.Values.SelectMany(p => p.GetFilterConditions()).ToList();
        }

        public static IFilterCondition GetFilterCondition(string filterId)
        {
            if (string.IsNullOrEmpty(filterId))
                return null;

            // Providers are searched in dictionary order, which is not guaranteed. If several
            // providers match, which one wins is undefined.
            foreach (var provider in _providers.Values)
            {
                var condition = provider.GetFilterConditions()
                    .FirstOrDefault(c => c.FilterId == filterId);
                if (condition != null)
                    return condition;
            }
            return null;
        }

        public static IFilterCondition CreateFilterCondition(string filterId)
        {
            if (string.IsNullOrEmpty(filterId))
                return null;

            foreach (var provider in _providers.Values)
            {
                // The first provider that returns a non-null condition wins, and the same
                // search-order caveat as in GetFilterCondition applies.
                var condition = provider.CreateFilterCondition(filterId);
                if (condition != null)
                    return condition;
            }
            return null;
        }

        public static void InitializeProviders(LcDocument document)
        {
            foreach (var provider in _providers.Values)
            {
                // A provider that throws is skipped and the rest still run, with the exception
                // discarded.
                try
                {
                    provider.Initialize(document);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void DisposeProviders()
        {
            // Disposed providers stay in the table, so lookups still return them afterwards.
            foreach (var provider in _providers.Values)
            {
                try
                {
                    provider.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The static field is declared last. No other static initialiser depends on it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IFilterProvider> _providers = new ConcurrentDictionary<string, IFilterProvider>();
    }
}
