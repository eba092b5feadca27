/*
 * Picks a token manager: with a validator it returns a JwtCacheManager that invalidates sessions
 * whose JWT fails validation; without one, NullTokenManager passes every session ID straight
 * through.
 */
using System;
using Melnotro.Sdk.Ids.Jwt.TokenManagers;

namespace Melnotro.Sdk.Ids.Jwt
{
    public static class TokenManagerFactory<T>
    {
        public static ISmartTokenManager<T> FromValidator(Func<string, T> sessionInvalidate, Func<string, string, T> userIdLookup, IJwtValidator jwtValidator)
        {
            if (jwtValidator is not null)
            {
                return new JwtCacheManager<T>(sessionInvalidate, userIdLookup, jwtValidator, true);
            }

            return NullTokenManager<T>.Instance;
        }
    }
}
