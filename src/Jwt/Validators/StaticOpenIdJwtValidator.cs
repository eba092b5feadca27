/*
 * Validates every token against one identity endpoint fixed at construction and ignores the
 * token's own issuer when choosing keys. The configuration URL is built once, as HTTPS by default,
 * and the shared OpenIdConfigurationManager cache supplies the signing keys.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;

namespace Melnotro.Sdk.Ids.Jwt.Validators
{
    internal sealed class StaticOpenIdJwtValidator : BaseJwtValidator
    {
        private readonly Uri configurationUrl;
        private readonly string issuer;

        public StaticOpenIdJwtValidator(Uri identityEndpoint, string issuer = null, bool forceHttps = true)
        {
            this.issuer = issuer;
            this.configurationUrl =
                OpenIdConfigurationManager.BuildConfigurationUrl(identityEndpoint, forceHttps);
        }

        protected override async Task<TokenValidationParameters> GetValidationParametersAsync(JwtSecurityToken token)
        {
            var config = await OpenIdConfigurationManager.Instance.GetConfigurationAsync(
                this.configurationUrl).ConfigureAwait(false);

            // When no issuer is given, issuer checking is off, so a token from any issuer passes
            // if it is signed by one of these keys.
            return GenerateValidationParameters(config.SigningKeys, issuer);
        }

        protected override TokenValidationParameters GetValidationParameters(JwtSecurityToken token)
        {
            var config = OpenIdConfigurationManager.Instance.GetConfiguration(this.configurationUrl);
            return GenerateValidationParameters(config.SigningKeys, issuer);
        }
    }
}
