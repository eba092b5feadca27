using System;
using System.IO;
using System.Net;
using System.Net.Http;

namespace Melnotro.Sdk.Ids.Jwt
{
    internal static class SharedHttpClient
    {
        /// <summary>
        /// One process-wide HttpClient, shared by every async fetch.
        /// </summary>
        public static HttpClient Instance { get; } = new HttpClient();

        /// <summary>
        /// Resolves a relative path under a base URL. The base path gets a trailing slash, so the
        /// path is added to it, not put in place of its last segment, such as a tenant path.
        /// </summary>
        public static Uri CombineUrl(Uri baseUrl, string relativePath)
        {
            var builder = new UriBuilder(baseUrl);
            if (!builder.Path.EndsWith("/"))
            {
                builder.Path += "/";
            }

            return new Uri(builder.Uri, relativePath);
        }

        public static HttpWebRequest BuildRequest(Uri url)
        {
            var req = HttpWebRequest.CreateHttp(url);
            req.Method = HttpMethod.Get.Method;
            req.Accept = "application/json";
            return req;
        }

        public static string GetString(HttpWebRequest request)
        {
            using HttpWebResponse response = (HttpWebResponse) request.GetResponse();
            // A non-success response returns null; note that GetResponse itself throws
            // WebException for most error status codes.
            if (!IsSuccessStatusCode(response.StatusCode))
            {
                return null;
            }

            using Stream stream = response.GetResponseStream();
            if (stream is null)
            {
                return null;
            }

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        private static bool IsSuccessStatusCode(HttpStatusCode statusCode) =>
            (int) statusCode >= 200 && (int) statusCode <= 299;
    }
}
