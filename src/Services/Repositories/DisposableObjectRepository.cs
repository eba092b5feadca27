/*
 * Concurrent-dictionary store that owns its IDisposable values. Removing an entry disposes its
 * value, and disposing the repository disposes every value still stored.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Melnotro.Sdk.Ids.Services.Repositories
{
    public sealed class DisposableObjectRepository<TKey, TValue> : IKeyValueRepository<TKey, TValue>, ICollectionCleaner<TKey>, IDisposable
        where TValue : IDisposable
    {
        private readonly ConcurrentDictionary<TKey, TValue> items = new ConcurrentDictionary<TKey, TValue>();
        private bool isDisposed;

        public bool TryAdd(TKey key, TValue entity) => items.TryAdd(key, entity);
        public bool TryGet(TKey key, out TValue value) => items.TryGetValue(key, out value);

        public bool TryRemove(TKey key)
        {
            if (!items.TryRemove(key, out var value)) return false;
            value?.Dispose();
            return true;
        }

        public void Dispose()
        {
            if (isDisposed) return;
            isDisposed = true;
            // Values are copied to a list first so disposal walks a snapshot. Entries stay in the
            // dictionary, and repeat calls do nothing.
            foreach (var value in items.Values.ToList()) value?.Dispose();
        }
    }
}
