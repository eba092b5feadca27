using System;

namespace Melnotro.Sdk.Ids.Jwt
{
    /// <summary>
    /// Smart authentication token management.
    /// </summary>
    /// <typeparam name="T">The type.</typeparam>
    public interface ISmartTokenManager<T>
    {
        /// <summary>
        /// Loads, if present, the current smart token from within the cache.
        /// </summary>
        /// <param name="sessionId">The session ID.</param>
        void ProcessCached(string sessionId);

        /// <summary>
        /// Loads the smart token from within the cache or proxies to <paramref name="runProxy"/> if the request is a cache miss.
        /// </summary>
        /// <param name="sessionId">The session ID.</param>
        /// <param name="runProxy">The proxy function.</param>
        /// <returns>The smart token or the result of the proxy callback function.</returns>
        T Process(string sessionId, Func<string, T> runProxy);
    }
}
