/*
 * Validates JWTs in two steps shared by the static and dynamic validators. A token whose jti is on
 * the revocation list is rejected first. Otherwise the subclass supplies validation parameters,
 * and JwtSecurityTokenHandler checks the signature, the lifetime and, when one is set, the issuer;
 * null parameters mean the token is refused. Failures return null unless raiseException is set. In
 * that case, revocation and refusal raise an access-denied exception carrying the jti and sid, and
 * handler failures rethrow the handler's exception.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Threading.Tasks;
using Melnotro.Sdk.Ids.Contracts.Exceptions;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;
using Melnotro.Sdk.Ids.Jwt;
using Microsoft.IdentityModel.Tokens;

namespace Melnotro.Sdk.Ids.Jwt.Validators
{
    internal abstract class BaseJwtValidator : IJwtValidator
    {
        /// <summary>
        /// One handler per validator instance serves both CanReadToken and validation.
        /// </summary>
        private readonly JwtSecurityTokenHandler jstHandler = new JwtSecurityTokenHandler();

        public bool IsJwt(string potentialJwt)
        {
            return this.jstHandler.CanReadToken(potentialJwt);
        }

        /// <summary>
        /// Revokes the token by jti until it expires, so later validation of it fails at the first
        /// step; the result is false when the token is already revoked.
        /// </summary>
        public bool TryRemoveTokenSession(TokenReference reference)
        {
            return TokenBlacklistManager.TryBlackList(reference);
        }

        /// <summary>
        /// Audience is never checked, and the issuer is checked only when one is given. With a
        /// two-minute ClockSkew, a token whose exp passed 90 seconds ago still passes, while one 3
        /// minutes past fails.
        /// </summary>
        protected TokenValidationParameters GenerateValidationParameters(
            ICollection<SecurityKey> signingKeys,
            string issuer = null)
        {
            return new TokenValidationParameters
            {
                RequireExpirationTime = true,
                RequireSignedTokens = true,
                ValidateIssuer = issuer != null,
                ValidIssuer = issuer,
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = signingKeys,
                ValidateLifetime = true,
                ValidateAudience = false,
                ClockSkew = TimeSpan.FromMinutes(2)
            };
        }

        public async Task<JwtSecurityToken> ValidateJwtAsync(string jwt, bool raiseException = false)
        {
            // The constructor parses the token without validating it and throws on text that is
            // not a JWT, which is why JwtCacheManager calls IsJwt first.
            var token = new JwtSecurityToken(jwt);
            // The revocation check comes before any key lookup, so a revoked token triggers no
            // configuration fetch.
            if (token.Payload.TryGetValue("jti", out object jti) && TokenBlacklistManager.IsJtiBlackList((string) jti))
            {
                return Error(raiseException, jti, token);
            }

            TokenValidationParameters validationParams = await GetValidationParametersAsync(token).ConfigureAwait(false);
            if (validationParams is null)
            {
                // jti is null here when the token has no jti claim, and the exception data then
                // holds null for it.
                return Error(raiseException, jti, token);
            }

            TokenValidationResult tknResult = await this.jstHandler.ValidateTokenAsync(jwt, validationParams).ConfigureAwait(false);
            if (!tknResult.IsValid)
            {
                if (raiseException)
                {
                    throw tknResult.Exception;
                }

                return null;
            }

            return token;
        }

        public JwtSecurityToken ValidateJwt(string jwt, bool raiseException = false)
        {
            var token = new JwtSecurityToken(jwt);
            if (token.Payload.TryGetValue("jti", out object jti) && TokenBlacklistManager.IsJtiBlackList((string) jti))
            {
                return Error(raiseException, jti, token);
            }

            TokenValidationParameters validationParams = this.GetValidationParameters(token);
            if (validationParams is null)
            {
                return Error(raiseException, jti, token);
            }

            // The blocking path waits on the handler's async validation and then applies the same
            // result handling as the async path.
            TokenValidationResult tknResult = this.jstHandler.ValidateTokenAsync(jwt, validationParams).GetAwaiter().GetResult();
            if (!tknResult.IsValid)
            {
                if (raiseException)
                {
                    throw tknResult.Exception;
                }

                return null;
            }

            return token;
        }

        protected abstract Task<TokenValidationParameters> GetValidationParametersAsync(JwtSecurityToken token);

        protected abstract TokenValidationParameters GetValidationParameters(JwtSecurityToken token);

        private static JwtSecurityToken Error(bool raiseException, object jti, JwtSecurityToken st)
        {
            if (!raiseException)
            {
                return null;
            }

            throw AccessDeniedException((string) jti, st);
        }

        private static Exception AccessDeniedException(string jti, JwtSecurityToken st)
        {
            var ex = new IDSClientInvalidSessionException("Access denied! User login required for this service.",
                String.Empty);
            ex.Data.Add("jti", jti);
            if (st.Payload.TryGetValue("sid", out object sid))
            {
                ex.Data.Add("sid", sid);
            }

            return ex;
        }
    }
}
