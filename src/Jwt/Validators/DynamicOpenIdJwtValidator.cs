/*
 * Trusts a token's issuer only if the supplied predicate accepts it. It then loads that issuer's
 * discovery document, forced to HTTPS, and validates the token against its signing keys, with the
 * issuer required to match. Because the configuration URL comes from the token itself, the
 * predicate is what limits which hosts are contacted.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;

namespace Melnotro.Sdk.Ids.Jwt.Validators
{
    internal sealed class DynamicOpenIdJwtValidator : BaseJwtValidator
    {
        private readonly Func<string, bool> issuerValidator;

        public DynamicOpenIdJwtValidator(Func<string, bool> issuerValidator)
        {
            this.issuerValidator = issuerValidator;
        }

        protected override async Task<TokenValidationParameters> GetValidationParametersAsync(JwtSecurityToken token)
        {
            // A token without an issuer, or one that the predicate rejects, gets null parameters
            // and so is refused before any request is made.
            if (token.Issuer is null || !this.issuerValidator(token.Issuer))
            {
                return null;
            }

            var config = await OpenIdConfigurationManager.Instance.GetConfigurationAsync(
                ConfigurationUrl(token)).ConfigureAwait(false);

            return GenerateValidationParameters(config.SigningKeys, token.Issuer);
        }

        protected override TokenValidationParameters GetValidationParameters(JwtSecurityToken token)
        {
            if (token.Issuer is null || !this.issuerValidator(token.Issuer))
            {
                return null;
            }

            var config = OpenIdConfigurationManager.Instance.GetConfiguration(ConfigurationUrl(token));
            return GenerateValidationParameters(config.SigningKeys, token.Issuer);
        }

        /// <summary>
        /// An issuer on http with an explicit port maps to https on the default port, with the
        /// discovery path appended.
        /// </summary>
        private static Uri ConfigurationUrl(JwtSecurityToken token)
        {
            return OpenIdConfigurationManager.BuildConfigurationUrl(new Uri(token.Issuer, UriKind.Absolute), forceHttps: true);
        }
    }
}
