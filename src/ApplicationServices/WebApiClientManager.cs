/*
 * Sends HTTP requests to a server at BaseUrl and turns the JSON answers into typed results. Every
 * public call goes through SendAsync, which builds a fresh HttpClient from the shared Cookies,
 * headers and bearer token and hands back the status code and raw body. PostAsync reads that body
 * as an AjaxResponse envelope and throws on failure. SendPostAsync and GetAsync deserialize the
 * body directly and never look at the status code. ResponseHeaders is overwritten on each call, so
 * it reflects only the most recent answer.
 */
namespace XeroOAuth.ApplicationServices
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using Abp;
    using Abp.Web.Models;
    using Newtonsoft.Json;
    using XeroOAuth.Models;
    using XeroOAuth.Services;

    /// <summary>
    /// Calls the TMS web API over HttpClient, with JSON bodies written and read by Newtonsoft.Json.
    /// </summary>
    public class WebApiClientManager : IWebApiClientManager
    {
        /// <summary>
        /// Request urls are resolved against this. Keep its trailing slash, because without one the
        /// last path segment is replaced, and a url starting with '/' drops BaseUrl's path
        /// entirely.
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Applies to each request; starts at HttpClient's own default of 100 seconds.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);

        /// <summary>
        /// These are copied into a new CookieContainer for every request; cookies the server sets
        /// are not written back here.
        /// </summary>
        public Collection<Cookie> Cookies { get; } = new Collection<Cookie>();

        /// <summary>
        /// Name is the scheme and Value the credential, so ("Bearer", "abc") sends "Authorization:
        /// Bearer abc"; null sends no Authorization header.
        /// </summary>
        public NameValue BearerAuthToken { get; set; }

        public ICollection<NameValue> RequestHeaders { get; } = new List<NameValue>();

        public ICollection<NameValue> ResponseHeaders { get; } = new List<NameValue>();

        public Task PostAsync(string url, int? timeout = null)
        {
            return PostAsync<object>(url, null, timeout);
        }

        public Task PostAsync(string url, object input, int? timeout = null)
        {
            return PostAsync<object>(url, input, timeout);
        }

        public Task<TResult> PostAsync<TResult>(string url, int? timeout = null) where TResult : class
        {
            return PostAsync<TResult>(url, null, timeout);
        }

        /// <summary>
        /// Reads the answer as an AjaxResponse and returns its Result; throws when the answer says it failed.
        /// </summary>
        public async Task<TResult> PostAsync<TResult>(string url, object input, int? timeout = null) where TResult : class
        {
            // A null input sends no body at all rather than the JSON text null, and timeout is in
            // milliseconds.
            var (statusCode, body) = await SendAsync(HttpMethod.Post, url, input == null ? null : JsonConvert.SerializeObject(input), RequestHeaders, BearerAuthToken, timeout);
            var succeeded = (int)statusCode >= 200 && (int)statusCode < 300;
            AjaxResponse<TResult> ajaxResponse = null;
            // The status code matters only when the body can't be read as an envelope: a non-JSON
            // body on a 2xx still throws JsonException, while on any other status it is swallowed
            // and reported below.
            try
            {
                ajaxResponse = JsonConvert.DeserializeObject<AjaxResponse<TResult>>(body);
            }
            catch (JsonException) when (!succeeded)
            {
            }

            // An empty body deserializes to null, which gives a null result on a 2xx. Otherwise,
            // for example, a 404 with an HTML page throws "Could not call ...: the server answered
            // 404 NotFound."
            if (ajaxResponse == null)
            {
                if (!succeeded)
                {
                    throw new AbpException($"Could not call {url}: the server answered {(int)statusCode} {statusCode}.");
                }

                return null;
            }

            // A parsed envelope decides on its own: success false throws even on a 200, and
            // success true returns Result even on a 500.
            if (!ajaxResponse.Success)
            {
                throw ajaxResponse.Error == null ? new WebApiRemoteCallException() : new WebApiRemoteCallException(ajaxResponse.Error);
            }

            return ajaxResponse.Result;
        }

        /// <summary>
        /// Unlike PostAsync, no envelope is unwrapped and nothing is thrown for a failed answer, so
        /// callers must check the returned object themselves.
        /// </summary>
        public Task<TResult> SendPostAsync<TResult>(string url, object input, int? timeout = null, bool addtoQueryString = false) where TResult : class
        {
            if (addtoQueryString)
            {
                // Each public property of input becomes a name=value pair, formatted with the
                // invariant culture so numbers don't vary by machine, and the request then carries
                // no body.
                var queryParams = input.GetType().GetProperties()
                    .Select(p => new NameValue(p.Name, Convert.ToString(p.GetValue(input), CultureInfo.InvariantCulture)));
                return PostForResultAsync<TResult>(AddQueryString(url, queryParams), null, RequestHeaders, BearerAuthToken, timeout);
            }

            return PostForResultAsync<TResult>(url, JsonConvert.SerializeObject(input), RequestHeaders, BearerAuthToken, timeout);
        }

        /// <summary>
        /// Uses only the headers and token passed in, not RequestHeaders or BearerAuthToken, and
        /// falls back to the Timeout property. The body is ignored when addtoQueryString is true,
        /// and queryParams are ignored when it is false.
        /// </summary>
        public Task<TResult> SendPostAsync<TResult>(string url, string body, List<NameValue> queryParams, List<NameValue> headersToAdd, NameValue bearerAuthToken = null, bool addtoQueryString = false) where TResult : class
        {
            if (addtoQueryString)
            {
                return PostForResultAsync<TResult>(AddQueryString(url, queryParams), null, headersToAdd, bearerAuthToken, null);
            }

            return PostForResultAsync<TResult>(url, body, headersToAdd, bearerAuthToken, null);
        }

        public async Task<TResult> GetAsync<TResult>(string url, List<NameValue> queryParams = null) where TResult : class, new()
        {
            var (_, body) = await SendAsync(HttpMethod.Get, AddQueryString(url, queryParams), null, RequestHeaders, BearerAuthToken, null);
            // An empty body gives null from the deserializer, which is replaced here by a new
            // TResult, as the new() constraint allows.
            return JsonConvert.DeserializeObject<TResult>(body) ?? new TResult();
        }

        /// <summary>
        /// Returns the body deserialized as TResult whatever the status code.
        /// </summary>
        private async Task<TResult> PostForResultAsync<TResult>(string url, string jsonBody, IEnumerable<NameValue> headers, NameValue bearerAuthToken, int? timeout)
        {
            var (_, body) = await SendAsync(HttpMethod.Post, url, jsonBody, headers, bearerAuthToken, timeout);
            return JsonConvert.DeserializeObject<TResult>(body);
        }

        private static string AddQueryString(string url, IEnumerable<NameValue> queryParams)
        {
            if (queryParams == null || !queryParams.Any())
            {
                return url;
            }

            // Names and values are percent-escaped and a null value becomes empty, so ("tenancy
            // name", "a&b") becomes tenancy%20name=a%26b.
            var query = string.Join("&", queryParams.Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
            // Uses & when url already has a query, so "x?a=1" plus b=2 gives "x?a=1&b=2".
            return url + (url.Contains('?') ? "&" : "?") + query;
        }

        /// <summary>
        /// Sends one request to url resolved against BaseUrl, with the cookies, the given headers and
        /// bearer token, and a JSON body when one is given; keeps the answer's headers in ResponseHeaders.
        /// </summary>
        private async Task<(HttpStatusCode StatusCode, string Body)> SendAsync(HttpMethod method, string url, string jsonBody, IEnumerable<NameValue> headers, NameValue bearerAuthToken, int? timeout)
        {
            var requestUri = new Uri(new Uri(BaseUrl), url);
            // A new handler and client per call means no connection or cookie state carries over
            // between calls; disposing the client also disposes this handler.
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
            foreach (var cookie in Cookies)
            {
                handler.CookieContainer.Add(requestUri, cookie);
            }

            using (var client = new HttpClient(handler))
            using (var request = new HttpRequestMessage(method, requestUri))
            {
                // timeout is in milliseconds, so 5000 means five seconds; when the time runs out,
                // HttpClient cancels the request and the await throws.
                client.Timeout = timeout.HasValue ? TimeSpan.FromMilliseconds(timeout.Value) : Timeout;
                foreach (var header in headers ?? Enumerable.Empty<NameValue>())
                {
                    // Values are passed on unvalidated, but content headers such as Content-Type
                    // are refused here, with TryAdd returning false and the header dropped.
                    request.Headers.TryAddWithoutValidation(header.Name, header.Value);
                }

                if (bearerAuthToken != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue(bearerAuthToken.Name, bearerAuthToken.Value);
                }

                if (jsonBody != null)
                {
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                }

                using (var response = await client.SendAsync(request))
                {
                    // Cleared first so only the latest answer's headers remain, with content
                    // headers included and multiple values joined by ", ".
                    ResponseHeaders.Clear();
                    foreach (var header in response.Headers.Concat(response.Content.Headers))
                    {
                        ResponseHeaders.Add(new NameValue(header.Key, string.Join(", ", header.Value)));
                    }

                    return (response.StatusCode, await response.Content.ReadAsStringAsync());
                }
            }
        }
    }
}
