using System.IdentityModel.Tokens.Jwt;
using System.Threading.Tasks;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;

namespace Melnotro.Sdk.Ids.Jwt
{
    /// <summary>
    /// Performs JWT validation according to OpenID OIDC RC spec for a set provider.
    /// </summary>
    public interface IJwtValidator
    {
        /// <summary>
        /// Helper for determining if a potential JWT is a JWT.
        /// </summary>
        /// <param name="potentialJwt">The potential JWT to check.</param>
        /// <returns>Whether the provided string is a JWT.</returns>
        bool IsJwt(string potentialJwt);

        /// <summary>
        /// Tries to remove a token session.
        /// </summary>
        /// <param name="reference">The token reference JWT session descriptor.</param>
        /// <returns>Whether a token session removal was performed.</returns>
        bool TryRemoveTokenSession(TokenReference reference);

        /// <summary>
        /// Validates a JWT against given parameters.
        /// </summary>
        /// <param name="jwt">The JWT to validate.</param>
        /// <param name="raiseException">Throw an exception on security validation or expiration failure if true.</param>
        /// <returns>The validated JWT or null on failure.</returns>
        Task<JwtSecurityToken> ValidateJwtAsync(string jwt, bool raiseException = false);

        /// <summary>
        /// Validates a JWT against given parameters.
        /// </summary>
        /// <param name="jwt">The JWT to validate.</param>
        /// <param name="raiseException">Throw an exception on security validation or expiration failure if true.</param>
        /// <returns>The validated JWT or null on failure.</returns>
        JwtSecurityToken ValidateJwt(string jwt, bool raiseException = false);
    }
}
