using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace FennoLio
{
    /// <summary>
    /// Calls the launcher API relative to its base address and keeps the status and error body of
    /// the last call, which the login view reads to choose its message.
    /// </summary>
    public class ApiClient
    {
        private readonly HttpClient _http;

        /// <summary>Sent as a Bearer Authorization header once set.</summary>
        public string? BearerToken { get; set; }

        /// <summary>Status of the last call; 0 when no response came.</summary>
        public int LastStatusCode { get; private set; }

        /// <summary>Body of the last failed response, or null after a success.</summary>
        public string? LastErrorBody { get; private set; }

        public ApiClient(string baseAddress = "https://launcher.example/api/")
        {
            _http = new HttpClient { BaseAddress = new Uri(baseAddress), Timeout = TimeSpan.FromSeconds(20) };
        }

        /// <summary>
        /// Posts the body as JSON. A success status gives the parsed document; anything else,
        /// including a network error, gives null.
        /// </summary>
        public async Task<JsonDocument?> PostAsync(string path, object body)
        {
            LastStatusCode = 0;
            LastErrorBody = null;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
                if (!string.IsNullOrWhiteSpace(BearerToken))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                using var response = await _http.SendAsync(request);
                LastStatusCode = (int)response.StatusCode;
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    LastErrorBody = text;
                    return null;
                }
                return JsonDocument.Parse(text);
            }
            catch
            {
                return null;
            }
        }
    }
}
