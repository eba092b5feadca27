/*
 * Routes session IDs that parse as JWTs through validation before any session lookup. A valid
 * token is resolved to a user by its subject through userIdLookup. An invalid token invalidates
 * the session when enforceJwt is set. Everything else falls back to the caller's continuation,
 * such as the cache or database lookup for non-JWT sessions.
 */
using System;

namespace Melnotro.Sdk.Ids.Jwt.TokenManagers
{
    internal sealed class JwtCacheManager<T> : ISmartTokenManager<T>
    {
        private readonly bool enforceJwt;
        private readonly IJwtValidator jwtValidator;
        private readonly Func<string, T> invalidateSession;
        private readonly Func<string, string, T> userIdLookup;

        public JwtCacheManager(
            Func<string, T> invalidateSession,
            Func<string, string, T> userIdLookup,
            IJwtValidator jwtValidator,
            bool enforceJwt = false)
        {
            this.enforceJwt = enforceJwt;
            this.jwtValidator = jwtValidator;
            this.invalidateSession = invalidateSession;
            this.userIdLookup = userIdLookup;
        }

        public void ProcessCached(string sessionId)
        {
            // ProcessCached is the validation-only half of Process: it returns nothing and acts
            // only on an invalid JWT under enforcement.
            if (this.jwtValidator is null || !this.jwtValidator.IsJwt(sessionId))
            {
                return;
            }

            var jwt = this.jwtValidator.ValidateJwt(sessionId);
            if (jwt is null && this.enforceJwt)
            {
                this.invalidateSession(sessionId);
            }
        }

        public T Process(string sessionId, Func<string, T> continuation)
        {
            // If not jwt or no validator, use straight continuation
            if (this.jwtValidator is null || !this.jwtValidator.IsJwt(sessionId))
            {
                return continuation(sessionId);
            }

            var jwt = this.jwtValidator.ValidateJwt(sessionId);
            // If mustuse jwts and invalid jwt, invalidate
            if (jwt is null && this.enforceJwt)
            {
                // Under enforcement, the invalidation callback's result replaces any lookup, so an
                // invalid token never reaches the continuation.
                return this.invalidateSession(sessionId);
            }

            // If key is a valid jwt and we can lookup userId, return the value
            if (jwt is null)
            {
                return continuation(sessionId);
            }

            T userId = this.userIdLookup(jwt.Subject, sessionId);
            // For a value type T this test is always true, so the lookup's result is returned even
            // when it is the default value.
            if (userId is not null)
            {
                return userId;
            }

            // fallback to cache/db lookup otherwise (ie - legacy afs tokens)
            return continuation(sessionId);
        }
    }
}
