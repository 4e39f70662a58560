/*
 * Runs WebApiClientManager against a TmsServer with scripted answers and checks both what was sent
 * and what the caller gets back. Each test lists its answers in the order its calls are made, so
 * adding or reordering a call means updating the answers to match.
 */
namespace XeroOAuth.Tests
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Abp;
    using Abp.Web.Models;
    using XeroOAuth.ApplicationServices;
    using XeroOAuth.Models;
    using Xunit;

    public class WebApiClientManagerTests
    {
        /// <summary>
        /// A failure envelope with an error message, served with status 500 to show that the body
        /// alone decides the outcome.
        /// </summary>
        private const string FailureAnswer = "{\"success\":false,\"error\":{\"message\":\"Invalid user name or password\"}}";

        /// <summary>
        /// The TMS sign-in and the Xero settings update, made as MainWindow makes them.
        /// </summary>
        [Fact]
        public async Task SendPostAsync_SignsInToTmsThenPostsWithTheBearerToken()
        {
            using (var server = new TmsServer((200, "{\"success\":true,\"result\":\"tms-token\"}"), (200, "{\"success\":true}"), (500, FailureAnswer)))
            {
                var client = new WebApiClientManager { BaseUrl = server.BaseUrl };

                // The anonymous object's properties are serialized in declaration order, which the
                // exact body asserted below relies on.
                var signIn = await client.SendPostAsync<AjaxResponse>("api/Account/Authenticate", new { password = "secret", tenantCode = "acme", usernameOrEmailAddress = "admin" });
                var authenticate = server.Requests.Take();
                Assert.Equal("/api/Account/Authenticate", authenticate.Path);
                Assert.Equal("{\"password\":\"secret\",\"tenantCode\":\"acme\",\"usernameOrEmailAddress\":\"admin\"}", authenticate.Body);
                // No bearer token is set yet, so no Authorization header goes out.
                Assert.Null(authenticate.Authorization);
                Assert.True(signIn.Success);
                Assert.Equal("tms-token", signIn.Result.ToString());

                client.BearerAuthToken = new NameValue("Bearer", signIn.Result.ToString());
                await client.SendPostAsync<AjaxResponse>("api/services/app/Tenant/UpdateTenantXeroSettings", new { XeroOAuthToken = "xero-token" });
                // Once set, the token goes out on every later call from this client.
                Assert.Equal("Bearer tms-token", server.Requests.Take().Authorization);

                // SendPostAsync doesn't throw on the 500; the failure arrives as an envelope with
                // Success false.
                var failed = await client.SendPostAsync<AjaxResponse>("api/Account/Authenticate", new { password = "wrong" });
                Assert.False(failed.Success);
                Assert.Equal("Invalid user name or password", failed.Error.Message);
            }
        }

        /// <summary>
        /// PostAsync unwraps the result and throws the failures that the answer reports.
        /// </summary>
        [Fact]
        public async Task PostAsync_UnwrapsTheResultAndThrowsOnFailure()
        {
            using (var server = new TmsServer((200, "{\"success\":true,\"result\":{\"name\":\"acme\"}}"), (500, FailureAnswer), (500, "{\"success\":false}"), (404, "<html>Not Found</html>")))
            {
                var client = new WebApiClientManager { BaseUrl = server.BaseUrl };

                var result = await client.PostAsync<NameValue>("api/services/app/Tenant/Get", new { id = 1 });
                Assert.Equal("acme", result.Name);

                // The test expects the exception's Message to carry the message from the
                // envelope's error.
                var withError = await Assert.ThrowsAsync<WebApiRemoteCallException>(() => client.PostAsync<NameValue>("api/services/app/Tenant/Get"));
                Assert.Equal("Invalid user name or password", withError.Message);

                // {"success":false} has no error, so the parameterless exception is thrown and
                // ErrorInfo stays null.
                var withoutError = await Assert.ThrowsAsync<WebApiRemoteCallException>(() => client.PostAsync("api/services/app/Tenant/Get"));
                Assert.Null(withoutError.ErrorInfo);

                // The HTML body doesn't parse, and with status 404 that becomes an AbpException
                // naming the code.
                var notAjax = await Assert.ThrowsAsync<AbpException>(() => client.PostAsync("api/services/app/Tenant/Missing"));
                Assert.Contains("404", notAjax.Message);
            }
        }

        /// <summary>
        /// GetAsync puts its parameters on the query string, and an empty answer gives a new result.
        /// </summary>
        [Fact]
        public async Task GetAsync_SendsTheQueryAndMakesANewResultFromAnEmptyBody()
        {
            using (var server = new TmsServer((200, "{\"name\":\"acme\"}"), (200, "")))
            {
                var client = new WebApiClientManager { BaseUrl = server.BaseUrl };

                var result = await client.GetAsync<NameValue>("api/services/app/Tenant/Get", new List<NameValue> { new NameValue("tenancy name", "a&b") });
                // The space and & are percent-escaped so they can't split the pair.
                Assert.Equal("?tenancy%20name=a%26b", server.Requests.Take().Query);
                Assert.Equal("acme", result.Name);

                // The empty body deserializes to null, which GetAsync replaces with a new
                // NameValue.
                Assert.NotNull(await client.GetAsync<NameValue>("api/services/app/Tenant/Get"));
            }
        }
    }
}
