/*
 * Keeps an in-process set of revoked token IDs (jti). Each ID is held until its token's own expiry
 * time.
 */
using System;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;

namespace Melnotro.Sdk.Ids.Jwt
{
public static class TokenBlacklistManager
{
    private static readonly MemoryCacheAdaptor<object> InvalidTokensCache = new MemoryCacheAdaptor<object>();

    public static bool TryBlackList(TokenReference reference)
    {
        // An ID that is already listed returns false and leaves the existing entry's expiry as it
        // is.
        if (InvalidTokensCache.Contains(reference.Jti))
        {
            return false;
        }

        var itemToCache = new object();
        object cacheValue = InvalidTokensCache.GetOrCreate(
            reference.Jti,
            entry =>
            {
                // Expiry is the token's exp value in Unix seconds, turned into an absolute cache
                // expiry.
                entry.AbsoluteExpiration = DateTimeOffset.FromUnixTimeSeconds(reference.Expiry);
                return itemToCache;
            });

        // If value retrieved from cache matches our local container item,
        // then this blacklist attempt succeeded.
        return itemToCache == cacheValue;
    }

    public static bool IsJtiBlackList(string tokenIdentifier)
    {
        return InvalidTokensCache.Contains(tokenIdentifier);
    }
}
}
