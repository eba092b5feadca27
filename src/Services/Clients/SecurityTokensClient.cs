/*
 * Fetches event channel security keys over HTTP for a session. GetSecurityTokenAsync builds a JSON
 * GET request to the security tokens path under the given base URI and adds the session id header.
 * It throws on a non-success status and otherwise deserializes the body with Json.NET into
 * EventSecurityKeysResponse.
 */
using Melnotro.Sdk.Ids.Contracts.Models.Dto.ApiResponses;
using Melnotro.Sdk.Ids.Jwt;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Melnotro.Sdk.Ids.Services.Clients
{
    public class SecurityTokensClient : ISecurityTokensClient
    {
        public async Task<EventSecurityKeysResponse> GetSecurityTokenAsync(Uri baseUri, string sessionId, CancellationToken cancellation = default)
        {
            using var httpClient = new HttpClient();
            var request = CreateHttpRequestMessage(baseUri, HttpMethod.Get, "api/eventchannels/securitytokens");
            request.Headers.Add("AFSSessionID", sessionId);
            var response = await httpClient.SendAsync(request, cancellation).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await GetResponseAsync<EventSecurityKeysResponse>(response).ConfigureAwait(false);
        }

        /// <summary>
        /// Every request built here asks for JSON and carries the API version header.
        /// TryAddWithoutValidation adds that header without the format checks that Add would apply.
        /// </summary>
        private HttpRequestMessage CreateHttpRequestMessage(Uri baseUri, HttpMethod method, string path)
        {
            var requestUri = SharedHttpClient.CombineUrl(baseUri, path);
            var request = new HttpRequestMessage(method, requestUri);
            request.Headers.Accept.Clear();
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("AFSApiVersion", "2.0");
            return request;
        }

        /// <summary>
        /// Reads the whole body as a string before deserializing it, and a body of JSON null yields
        /// a null result.
        /// </summary>
        private async Task<TResponse> GetResponseAsync<TResponse>(HttpResponseMessage message) =>
            JsonConvert.DeserializeObject<TResponse>(await message.Content.ReadAsStringAsync().ConfigureAwait(false));
    }
}
