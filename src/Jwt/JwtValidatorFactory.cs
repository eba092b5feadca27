using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Melnotro.Sdk.Ids.Jwt.Validators;

namespace Melnotro.Sdk.Ids.Jwt
{
    public static class JwtValidatorFactory
    {
        /// <param name="url">Uri of IDS.</param>
        /// <returns>A JWT validator for OpenIDConnect tokens provided by the the IDS.</returns>
        public static async Task<IJwtValidator> FromIdsUrlAsync(Uri url, CancellationToken cancellation = default)
        {
            // Use consistent access token with afs:OpenIDConnect authentication.
            var config = await IdsConfigurationManager.Instance.GetConfigurationAsync(url, cancellation).ConfigureAwait(false);
            IList<string> issuers = config?.AcceptedTokenIssuers;
            // A missing configuration or issuer list yields no validator at all, so the token
            // manager factory falls back to the no-op manager.
            return issuers is null ? null : new DynamicOpenIdJwtValidator(issuer => issuers.Contains(issuer));
        }

        /// <param name="url">Uri of IDS.</param>
        /// <returns>A JWT validator for OpenIDConnect tokens provided by the the IDS.</returns>
        public static IJwtValidator FromIdsUrl(Uri url)
        {
            // Use consistent access token with afs:OpenIDConnect authentication.
            var config = IdsConfigurationManager.Instance.GetConfiguration(url);
            IList<string> issuers = config?.AcceptedTokenIssuers;
            return issuers is null ? null : new DynamicOpenIdJwtValidator(issuer => issuers.Contains(issuer));
        }

        public static IJwtValidator FromIssuers(params Uri[] issuers)
        {
            var lookup = new HashSet<Uri>();
            foreach (Uri u in issuers)
            {
                lookup.Add(u);
            }

            // Issuers are compared as Uri values; an issuer that is not an absolute URI is rejected.
            return new DynamicOpenIdJwtValidator(issuer => Uri.TryCreate(issuer, UriKind.Absolute, out var uri) && lookup.Contains(uri));
        }

        /// <summary>
        /// Keys come from one fixed endpoint; issuer is checked only when a non-null issuer is
        /// given.
        /// </summary>
        public static IJwtValidator FromIdentityEndpoint(Uri identityEndpoint, string issuer = null, bool forceHttps = true)
        {
            return new StaticOpenIdJwtValidator(identityEndpoint, issuer, forceHttps);
        }
    }
}
