/*
 * Wraps one HttpClient bound to a base address so callers can send JSON POSTs and GETs to relative
 * endpoints and read JSON bodies back. A bearer token set through SetAuthorizationToken sits in
 * the client's default headers and goes with every later request until ClearAuthorization removes
 * it. Responses come back raw, and callers pass them to ReadJsonResponseAsync, which yields
 * default for non-success status codes.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace Bravitra.Utilities.Backend
{
    public class BackendConnectionService
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// baseUrl must parse as an absolute URI, or the Uri constructor throws before the client
        /// exists.
        /// </summary>
        public BackendConnectionService(string baseUrl = "https://api.example.com")
        {
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(baseUrl)
            };
        }
        public void SetAuthorizationToken(string token)
        {
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
        }

        public void ClearAuthorization()
        {
            _httpClient.DefaultRequestHeaders.Authorization = null;
        }

        public async Task<HttpResponseMessage> PostAsync<T>(string endpoint, T payload)
        {
            return await _httpClient.PostAsJsonAsync(endpoint, payload);
        }
        public async Task<HttpResponseMessage> GetAsync(string endpoint)
        {
            return await _httpClient.GetAsync(endpoint);
        }
        public async Task<T?> ReadJsonResponseAsync<T>(HttpResponseMessage response)
        {
            // A non-success status returns default (null for reference types) without reading the
            // body.
            if (!response.IsSuccessStatusCode)
                return default;

            var stream = await response.Content.ReadAsStreamAsync();
            // Read with the same web (camelCase, case-insensitive) names that PostAsJsonAsync writes.
            return await JsonSerializer.DeserializeAsync<T>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
    }

}
