/*
 * Fetches the IDS client configuration from the root URL's "api/clientconfig" path and caches it
 * per absolute URL for one day. The async path uses the shared HttpClient and the blocking path
 * uses HttpWebRequest. Both paths build the same URL, use the same cache key and cache, and send
 * the same version header, so a value fetched by either is served to both. A null result is handed
 * back to the caller with its entry marked disposed instead of being given the one-day expiry.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.ApiResponses;
using Newtonsoft.Json;

namespace Melnotro.Sdk.Ids.Jwt
{
    internal sealed class IdsConfigurationManager
    {
        private static readonly TimeSpan ExpireTimeIdsConfig = TimeSpan.FromDays(1);

        /// <summary>
        /// The shared instance pairs the process-wide HttpClient with its own cache, so every
        /// caller of Instance sees one set of cached configurations.
        /// </summary>
        public static IdsConfigurationManager Instance { get; } =
            new IdsConfigurationManager(SharedHttpClient.Instance, new MemoryCacheAdaptor<ConfigResponse>());

        private readonly MemoryCacheAdaptor<ConfigResponse> configCache;
        private readonly HttpClient http;

        public IdsConfigurationManager(HttpClient http, MemoryCacheAdaptor<ConfigResponse> configCache)
        {
            this.http = http;
            this.configCache = configCache;
        }

        public Task<ConfigResponse> GetConfigurationAsync(Uri rootUrl, CancellationToken cancellation)
        {
            Uri configUrl = GetConfigUrl(rootUrl);
            return configCache.GetOrCreateAsync(
                configUrl.AbsoluteUri,
                async entry =>
                {
                    // The factory captures the cancellation token, so the token only affects the
                    // request made on a cache miss; a hit returns without touching the network.
                    ConfigResponse config = await GetResponseAsync<ConfigResponse>(http, configUrl, cancellation).ConfigureAwait(false);
                    // A failed status and a JSON "null" body both arrive here as null.
                    if (config is null)
                    {
                        entry.Dispose();
                        return null;
                    }

                    entry.AbsoluteExpirationRelativeToNow = ExpireTimeIdsConfig;
                    return config;
                });
        }

        public ConfigResponse GetConfiguration(Uri rootUrl)
        {
            Uri configUrl = GetConfigUrl(rootUrl);
            return configCache.GetOrCreate(
                configUrl.AbsoluteUri,
                entry =>
                {
                    ConfigResponse response = GetResponse<ConfigResponse>(configUrl);
                    if (response is null)
                    {
                        entry.Dispose();
                        return null;
                    }

                    entry.AbsoluteExpirationRelativeToNow = ExpireTimeIdsConfig;
                    return response;
                });
        }

        /// <summary>
        /// CombineUrl keeps the root's last path segment, so a root path ending in "/tenant" gives
        /// "/tenant/api/clientconfig" rather than replacing "tenant".
        /// </summary>
        private static Uri GetConfigUrl(Uri rootUrl) => SharedHttpClient.CombineUrl(rootUrl, "api/clientconfig");

        private static async Task<TResponse> GetResponseAsync<TResponse>(HttpClient http, Uri configUrl, CancellationToken cancellation)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, configUrl);
            request.Headers.Accept.Clear();
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("AFSApiVersion", "2.0");

            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
            // With ResponseHeadersRead the status is checked before the body is read, and a
            // non-success status returns default without reading the body at all.
            if (!response.IsSuccessStatusCode)
            {
                return default;
            }

            return JsonConvert.DeserializeObject<TResponse>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        private static TResponse GetResponse<TResponse>(Uri configUrl)
        {
            // The blocking path goes through HttpWebRequest, whose built request already asks for
            // JSON, so only the version header is added here.
            HttpWebRequest req = SharedHttpClient.BuildRequest(configUrl);
            req.Headers.Add("AFSApiVersion", "2.0");
            string json = SharedHttpClient.GetString(req);
            return JsonConvert.DeserializeObject<TResponse>(json);
        }
    }
}
