/*
 * Declares an asynchronous HTTP client contract: a settable base URL and timeout, POST overloads
 * with or without a body or typed result, and a GET with query parameters. It also gives access to
 * cookies, a bearer token and the request and response headers.
 */
namespace XeroOAuth.Services
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Net;
    using System.Threading.Tasks;
    using Abp;
    using Abp.Dependency;

    /// <summary>
    /// Defines API for Web API Client.
    /// </summary>
    public interface IWebApiClientManager
    {
        string BaseUrl { get; set; }

        System.TimeSpan Timeout { get; set; }

        Task PostAsync(
            string url, int? timeout = null);

        Task PostAsync(
            string url, object input, int? timeout = null);

        Task<TResult> PostAsync<TResult>(
            string url, int? timeout = null) where TResult : class;

        Task<TResult> PostAsync<TResult>(
            string url, object input, int? timeout = null) where TResult : class;

        Task<TResult> SendPostAsync<TResult>(string url, object input, int? timeout = null, bool addtoQueryString = false) where TResult : class;

        /// <summary>
        /// Takes an already-built string body rather than an object, and lets the caller supply
        /// query parameters, headers and a bearer token for this one call.
        /// </summary>
        Task<TResult> SendPostAsync<TResult>(string url, string body, List<NameValue> queryParams, List<NameValue> headersToAdd, NameValue bearerAuthToken = null, bool addtoQueryString = false) where TResult : class;

        Collection<Cookie> Cookies { get; }

        /// <summary>
        /// Gets or sets authentication header bearer token.
        /// </summary>
        NameValue BearerAuthToken { get; set; }

        ICollection<NameValue> RequestHeaders { get; }

        ICollection<NameValue> ResponseHeaders { get; }

        /// <summary>
        /// Unlike the POST overloads, TResult here must also have a public parameterless
        /// constructor.
        /// </summary>
        Task<TResult> GetAsync<TResult>(string url, List<NameValue> queryParams = null) where TResult : class, new();
    }

}
