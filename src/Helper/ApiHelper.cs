/*
 * Wraps one HttpClient for GET and POST calls that return the response body as a raw string. Both
 * methods set the client's base address on first use, so relative paths such as the
 * GlobalConstants endpoints resolve under ApiUrl plus "/v1/". A non-empty token becomes the
 * client's default Bearer header, so it goes with every later request on that client until another
 * token replaces it.
 */
using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace DralaRel.Helper
{
    public class ApiHelper
    {
        private readonly HttpClient _client;

        public ApiHelper(HttpClient client)
        {
            _client = client;
        }

        public async Task<string> GetAsync(string url, string token = "")
        {
            // The Origin header goes with the launch request alone, not onto the shared client.
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The match is a substring test, so any url that contains the launch path gets the
            // Origin header, whether it is relative or absolute.
            if (url.Contains(DralaRel.Models.Constants.GlobalConstants.ExchangeApiUrl))
            {
                request.Headers.Add("Origin", DralaRel.Models.Constants.GlobalConstants.BaseUrl);
            }
            // The base address is built from GlobalConstants.ApiUrl once and is not rebuilt, so
            // ApiUrl must be assigned before the first request.
            if (_client.BaseAddress == null)
            {
                _client.BaseAddress = new Uri(DralaRel.Models.Constants.GlobalConstants.ApiUrl + "/v1/");
            }
            if (!string.IsNullOrEmpty(token))
            {
                _client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            // The status code is not checked, so callers receive the body text of non-success
            // responses as well.
            var response = await _client.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            return content;
        }
        public async Task<string> PostAsync(string url, string data, string token = "")
        {
            if (_client.BaseAddress == null)
            {
                _client.BaseAddress = new Uri(DralaRel.Models.Constants.GlobalConstants.ApiUrl + "/v1/");
            }
            if (!string.IsNullOrEmpty(token))
            {
                _client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            // The data string is sent unchanged with a UTF-8 application/json content type, so
            // callers must serialize it themselves.
            var response = await _client.PostAsync(url, new StringContent(data, Encoding.UTF8, "application/json"));
            var content = await response.Content.ReadAsStringAsync();
            return content;
        }
    }
}
