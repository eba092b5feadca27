/*
 * Concurrent key-value store whose TryRemove drops an entry without disposing it, unlike
 * DisposableObjectRepository. Adds never overwrite an existing key.
 */
using System.Collections.Concurrent;

namespace Melnotro.Sdk.Ids.Services.Repositories
{
    public class KeyValueRepository<TKey, TValue> : IKeyValueRepository<TKey, TValue>, ICollectionCleaner<TKey>
    {
        private readonly ConcurrentDictionary<TKey,TValue> items = new ConcurrentDictionary<TKey, TValue>();

        public bool TryAdd(TKey key, TValue entity) => items.TryAdd(key, entity);
        public bool TryGet(TKey key, out TValue value) => items.TryGetValue(key, out value);
        public bool TryRemove(TKey key) => items.TryRemove(key, out var _);
    }
}
