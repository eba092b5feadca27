/*
 * Wraps IMemoryCache so that callers' factories work on a small CacheEntryAdaptor instead of the
 * real entry. After a factory runs, its choices are copied onto the real entry. A factory can
 * decline caching by disposing the adaptor, or it can give an absolute or a relative expiry.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;

namespace Melnotro.Sdk.Ids.Jwt
{
    /// <summary>
    /// Disposing only records a flag; the adaptor owns no resources, and MemoryCacheAdaptor reads
    /// the flag after the factory returns.
    /// </summary>
    public sealed class CacheEntryAdaptor : IDisposable
    {
        public TimeSpan AbsoluteExpirationRelativeToNow { get; set; }
        public DateTimeOffset? AbsoluteExpiration { get; set; }
        public bool Disposed { get; private set; }
        
        public void Dispose()
        {
            Disposed = true;
        }
    }
    
    public class MemoryCacheAdaptor<TItem>
    {
        /// <summary>
        /// Each adaptor instance has its own MemoryCache, so separate adaptors never share keys.
        /// </summary>
        private IMemoryCache cache = new MemoryCache(new MemoryCacheOptions());

        public async Task<TItem> GetOrCreateAsync(string key, Func<CacheEntryAdaptor, Task<TItem>> factory) =>
            await cache.GetOrCreateAsync(
                key,
                async entry =>
                {
                    var state = new CacheEntryAdaptor();
                    TItem ret = await factory(state).ConfigureAwait(false);
                    // Disposing the real entry before its value is set keeps a null or failed
                    // result out of the cache; no expiry is set on it.
                    if (state.Disposed)
                    {
                        entry.Dispose();
                        return ret;
                    }

                    // An absolute expiry wins when both kinds are set. The relative default is
                    // TimeSpan.Zero, which the memory cache rejects as a relative expiry, so each
                    // factory in this code either disposes, sets AbsoluteExpiration or sets a
                    // positive relative expiry.
                    if (state.AbsoluteExpiration.HasValue)
                    {
                        entry.AbsoluteExpiration = state.AbsoluteExpiration.Value;
                    }
                    else
                    {
                        entry.AbsoluteExpirationRelativeToNow = state.AbsoluteExpirationRelativeToNow;
                    }

                    return ret;
                }).ConfigureAwait(false);

        public TItem GetOrCreate(string key, Func<CacheEntryAdaptor, TItem> factory) =>
            cache.GetOrCreate(
                key,
                entry =>
                {
                    var state = new CacheEntryAdaptor();
                    TItem ret = factory(state);

                    if (state.Disposed)
                    {
                        entry.Dispose();
                        return ret;
                    }

                    if (state.AbsoluteExpiration.HasValue)
                    {
                        entry.AbsoluteExpiration = state.AbsoluteExpiration.Value;
                        return ret;
                    }

                    entry.AbsoluteExpirationRelativeToNow = state.AbsoluteExpirationRelativeToNow;
                    return ret;
                });

        /// <summary>
        /// TryGetValue finds an entry only while it is unexpired, so an expired key reads as
        /// absent.
        /// </summary>
        public bool Contains(string key) => cache.TryGetValue(key, out _);
    }
}
