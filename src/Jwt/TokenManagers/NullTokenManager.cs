/*
 * Does nothing with tokens: ProcessCached is a no-op and Process hands each session ID straight to
 * the continuation.
 */
using System;

namespace Melnotro.Sdk.Ids.Jwt.TokenManagers
{
    internal sealed class NullTokenManager<T> : ISmartTokenManager<T>
    {
        public static ISmartTokenManager<T> Instance { get; } = new NullTokenManager<T>();

        public void ProcessCached(string sessionId) { }

        public T Process(string sessionId, Func<string, T> continuation) => continuation(sessionId);
    }
}
