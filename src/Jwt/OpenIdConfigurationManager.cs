/*
 * Loads OpenID Connect discovery documents with their signing keys and caches each one per
 * configuration URL for the library's default refresh interval plus up to 59 random minutes. On
 * the async path the library retriever fetches the document and the key set; the blocking path
 * fetches both itself and adds each signing key. Both paths refuse a key set served over plain
 * HTTP when the configuration URL is HTTPS. BuildConfigurationUrl produces the URLs that both
 * paths are keyed on.
 */
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace Melnotro.Sdk.Ids.Jwt
{
internal class OpenIdConfigurationManager
{
    private const string RFC8414_OPENID_CONFIGURATION_PATH = ".well-known/openid-configuration";

    /// <summary>
    /// RequireHttps is off here so that HTTP identity endpoints can be read; the case of an HTTPS
    /// endpoint with an HTTP key set is handled by EnsureJwksUriScheme instead.
    /// </summary>
    public static OpenIdConfigurationManager Instance { get; } =
        new OpenIdConfigurationManager(
            new OpenIdConnectConfigurationRetriever(),
            new HttpDocumentRetriever(SharedHttpClient.Instance) {RequireHttps = false},
            new MemoryCacheAdaptor<OpenIdConnectConfiguration>());

    private readonly MemoryCacheAdaptor<OpenIdConnectConfiguration> configurationCache;
    private readonly IConfigurationRetriever<OpenIdConnectConfiguration> configurationRetriever;
    private readonly IDocumentRetriever httpRetriever;

    public OpenIdConfigurationManager(
        IConfigurationRetriever<OpenIdConnectConfiguration> configurationRetriever,
        IDocumentRetriever httpRetriever,
        MemoryCacheAdaptor<OpenIdConnectConfiguration> configurationCache
    )
    {
        this.configurationRetriever = configurationRetriever;
        this.httpRetriever = httpRetriever;
        this.configurationCache = configurationCache;
    }

    public Task<OpenIdConnectConfiguration> GetConfigurationAsync(Uri configurationUrl)
    {
        return configurationCache.GetOrCreateAsync(
            configurationUrl.AbsoluteUri,
            async entry =>
            {
                // Random.Next(60) gives 0 to 59 extra minutes, so entries cached together do not
                // all expire at once.
                entry.AbsoluteExpirationRelativeToNow = Microsoft.IdentityModel.Tokens.BaseConfigurationManager.DefaultAutomaticRefreshInterval + TimeSpan.FromMinutes(new Random().Next(60)); // Same as OIDC lib

                OpenIdConnectConfiguration configuration = await configurationRetriever.GetConfigurationAsync(
                    configurationUrl.AbsoluteUri, httpRetriever, CancellationToken.None).ConfigureAwait(false);
                // This check runs after the library has already fetched the key set; a
                // SecurityException propagates to the caller instead of the configuration being
                // returned.
                EnsureJwksUriScheme(configurationUrl, configuration?.JwksUri);
                return configuration;
            });
    }

    public OpenIdConnectConfiguration GetConfiguration(Uri configurationUrl)
    {
        return configurationCache.GetOrCreate(
            configurationUrl.AbsoluteUri,
            entry =>
            {
                entry.AbsoluteExpirationRelativeToNow = Microsoft.IdentityModel.Tokens.BaseConfigurationManager.DefaultAutomaticRefreshInterval + TimeSpan.FromMinutes(new Random().Next(60)); // Same as OIDC lib
                string configuration = SharedHttpClient.GetString(SharedHttpClient.BuildRequest(configurationUrl));
                var rootConfig = new OpenIdConnectConfiguration(configuration);
                // A document without jwks_uri is returned with no signing keys, so tokens checked
                // against it find no key to verify with.
                if (!string.IsNullOrEmpty(rootConfig.JwksUri))
                {
                    // Here the check runs before the key set is requested, so an HTTP key set
                    // behind an HTTPS endpoint is never fetched.
                    EnsureJwksUriScheme(configurationUrl, rootConfig.JwksUri);
                    string jwksStr = SharedHttpClient.GetString(SharedHttpClient.BuildRequest(new Uri(rootConfig.JwksUri)));
                    rootConfig.JsonWebKeySet = new Microsoft.IdentityModel.Tokens.JsonWebKeySet(jwksStr);
                    foreach (Microsoft.IdentityModel.Tokens.SecurityKey key in rootConfig.JsonWebKeySet.GetSigningKeys())
                    {
                        rootConfig.SigningKeys.Add(key);
                    }
                }

                return rootConfig;
            });
    }

    private static void EnsureJwksUriScheme(Uri configurationUrl, string jwksUri)
    {
        // A relative jwks_uri makes the Uri constructor throw rather than pass the check, and an
        // HTTP configuration URL skips the check entirely.
        if (configurationUrl.Scheme == Uri.UriSchemeHttps
            && !string.IsNullOrEmpty(jwksUri)
            && new Uri(jwksUri, UriKind.Absolute).Scheme != Uri.UriSchemeHttps)
        {
            throw new SecurityException("The signing key set of an HTTPS identity endpoint must be served over HTTPS.");
        }
    }

    /// <summary>
    /// A base path "/tenant" gives "/tenant/.well-known/openid-configuration". With forceHttps, an
    /// http URL on port 8080 becomes https on the default port, because Port -1 drops the explicit
    /// port.
    /// </summary>
    public static Uri BuildConfigurationUrl(Uri identityEndpoint, bool forceHttps)
    {
        var configurationUrl = SharedHttpClient.CombineUrl(
            identityEndpoint, RFC8414_OPENID_CONFIGURATION_PATH);

        if (forceHttps && configurationUrl.Scheme != Uri.UriSchemeHttps)
        {
            return new UriBuilder(configurationUrl)
            {
                Scheme = Uri.UriSchemeHttps,
                Port = -1
            }.Uri;
        }

        return configurationUrl;
    }
}
}
