/*
 * Runs a desktop OAuth2 authorization-code flow for Xero inside an embedded WebView2 and hands the
 * resulting tokens to the TMS web API. Settings are loaded from configSettings.json next to the
 * executable into the text boxes, and written back when the Authorize button is clicked. Authorize
 * builds an authorize URL and sends the browser there. The NavigationStarting handler then watches
 * for the callback URI, exchanges its code for tokens, signs in to TMS and posts the tokens with
 * an expiry time. The shared fields set the order: settings must be loaded first, and _xconfig
 * stays null until Authorize runs, so the handler ignores earlier navigations.
 */
using Abp.Extensions;
using Abp.Web.Models;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Policy;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Xero.NetStandard.OAuth2.Config;
using Xero.NetStandard.OAuth2.Token;
using XeroOAuth.ApplicationServices;
using XeroOAuth.Models;
using XeroOAuth.Services;
using IdentityModel.Client;
using System.Web;

namespace XeroOAuth
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null until the first Authorize. The navigation handler uses it both as its gate and as
        /// the source of the callback prefix.
        /// </summary>
        private XeroConfiguration _xconfig;
        /// <summary>
        /// Reset to null by Authorize. While it is non-null, later callback navigations skip the
        /// code exchange.
        /// </summary>
        private XeroAccessTokenReponse _xeroAccessTokenReponse;
        /// <summary>
        /// Stays null if the file is missing or deserializes to null. The button handler checks
        /// this before UpdateConfigFile dereferences it.
        /// </summary>
        private ConfigSettings _configSettings;
        /// <summary>
        /// One client shared by the TMS sign-in and the settings update. Each of those calls resets
        /// its headers and bearer token first.
        /// </summary>
        private readonly IWebApiClientManager _webApiClientManager;
        private IXeroToken _xeroToken;
        public MainWindow()
        {
            _webApiClientManager = new WebApiClientManager();
            InitializeComponent();
            // Sizes the window to 95% of the primary screen, so a 1080-pixel-high screen gives a
            // height of 1026.
            Height = SystemParameters.PrimaryScreenHeight * 0.95;
            Width = SystemParameters.PrimaryScreenWidth * 0.95;
            AppInitializer();
        }

        public void AppInitializer()
        {      
            // Resolved against the application base directory, so the result does not depend on
            // the process working directory.
            var pathLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configSettings.json");
            if (File.Exists(pathLocation))
            {
                var configJson = File.ReadAllText(pathLocation);
                if (configJson != null)
                {
                    // If the JSON is empty or literally null, the result is null. The boxes then
                    // stay blank and no message is shown.
                    _configSettings = JsonConvert.DeserializeObject<ConfigSettings>(configJson);
                    if (_configSettings != null)
                    {
                        TmsTenantName.Text = _configSettings.TenancyName;
                        TmsUserName.Text = _configSettings.UsernameOrEmailAddress;
                        TmsPassword.Text = _configSettings.Password;
                        XeroClientID.Text = _configSettings.ClientId;
                        XeroClientSecret.Text = _configSettings.ClientSecret;                       
                    }
                }
                else
                {
                    MessageBox.Show("Could not load/find Application Config values from JSON file!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }

            } else
            {
                MessageBox.Show("Could not load/find Application Config values from JSON file!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the text box values into the in-memory settings whether or not the file exists.
        /// Authorize reads those values either way, but the file is rewritten only if it is still
        /// present.
        /// </summary>
        public void UpdateConfigFile()
        {
            _configSettings.TenancyName = TmsTenantName.Text;
            _configSettings.UsernameOrEmailAddress = TmsUserName.Text;
            _configSettings.Password = TmsPassword.Text;
            _configSettings.ClientId = XeroClientID.Text;
            _configSettings.ClientSecret = XeroClientSecret.Text;

            var pathLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configSettings.json");
            if (File.Exists(pathLocation))
            {
                var updatedJson = JsonConvert.SerializeObject(_configSettings, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(pathLocation, updatedJson); 
            }
        }

        /// <summary>
        /// Raised for every navigation in the web view, and acts only on the OAuth redirect back to
        /// the callback URI.
        /// </summary>
        private async void webViewerForAuth_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (_xconfig == null)
            {
                return;
            }

            // A prefix match on the absolute callback URI, so the callback followed by a query
            // string such as ?code=... still matches.
            if (!e.Uri.StartsWith(_xconfig.CallbackUri.AbsoluteUri))
            {
                return;
            }

            var uri = new Uri(e.Uri);
            // ParseQueryString decodes the query. If there is no code parameter, queryCode is null
            // and goes to the exchange as it is.
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            var queryCode = query.Get("code");

            // Ensures one code exchange per Authorize. After a successful exchange, further
            // callback navigations do nothing until Authorize clears the field.
            if (_xeroAccessTokenReponse == null)
            {
                _xeroAccessTokenReponse = await PerformCodeExchange(_xconfig, queryCode);
                if (_xeroAccessTokenReponse == null)
                {
                    // A failed exchange has already shown its error, so the web view stays on the
                    // callback page.
                    return;
                }
                // Moves the view off the callback page to the TMS site, then signs in and pushes
                // the tokens.
                webViewerForAuth.CoreWebView2.Navigate(_configSettings.TmsBaseUrl);
                await AuthTMSAndUpdate();
            }           
        }

        private async void button_Authorize_Click(object sender, RoutedEventArgs e)
        {
            // Fields are checked in on-screen order. Only the first empty one is reported, and the
            // click stops there.
            if(TmsTenantName.Text.IsNullOrWhiteSpace())
            {
                MessageBox.Show("Please provide the TMS Tenant Code", "Validation Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (TmsUserName.Text.IsNullOrWhiteSpace())
            {
                MessageBox.Show("Please provide the TMS UserName", "Validation Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (TmsPassword.Text.IsNullOrWhiteSpace())
            {
                MessageBox.Show("Please provide the TMS Password", "Validation Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (XeroClientID.Text.IsNullOrWhiteSpace())
            {
                MessageBox.Show("Please provide the Xero ClientID", "Validation Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (XeroClientSecret.Text.IsNullOrWhiteSpace())
            {
                MessageBox.Show("Please provide the Xero Client Secret", "Validation Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_configSettings == null)
            {
                MessageBox.Show("Could not load/find Application Config values from JSON file!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Saves before authorizing so that Authorize builds its configuration from the values
            // just typed.
            UpdateConfigFile();
            await Authorize();

        }

        private async Task Authorize()
        {
            // Clearing the previous response lets the navigation handler run a fresh exchange for
            // this flow.
            _xeroAccessTokenReponse = null;
            _xconfig = new XeroConfiguration
            {
                ClientId = _configSettings.ClientId,
                ClientSecret = _configSettings.ClientSecret,
                CallbackUri = new Uri(_configSettings.CallbackUri),
                Scope = _configSettings.Scope,
            };

            var authUrl = CreateAuthorizeRequest(_xconfig);
            webViewerForAuth.CoreWebView2.Navigate(authUrl);
        }

        /// <summary>
        /// IdentityModel's RequestUrl appends client_id, response_type=code, redirect_uri, scope
        /// and state as query parameters to the configured authorization endpoint.
        /// </summary>
        private string CreateAuthorizeRequest(XeroConfiguration xconfig)
        {
            return new RequestUrl(_configSettings.AuthorizationEndPoint).CreateAuthorizeUrl(
              clientId: xconfig.ClientId,
              responseType: "code",
              redirectUri: xconfig.CallbackUri.AbsoluteUri,
              scope: xconfig.Scope,
              state: xconfig.State
              );
        }

        /// <summary>
        /// Uses ASCII bytes, so any non-ASCII character becomes '?' before encoding. For example,
        /// "a:b" becomes bytes 61 3A 62, which encode to "YTpi".
        /// </summary>
        public static string EncodeTo64(string toEncode)
        {
            var toEncodeAsBytes = ASCIIEncoding.ASCII.GetBytes(toEncode);
            return Convert.ToBase64String(toEncodeAsBytes);
        }

        /// <summary>
        /// Sends the code as a form POST, with the client id and secret in an HTTP Basic header. It
        /// stores and returns the parsed response on success. A WebException shows a message and
        /// returns null, while any other exception propagates to the caller.
        /// </summary>
        public async Task<XeroAccessTokenReponse> PerformCodeExchange(XeroConfiguration xconfig, string code)
        {
            var payload = $"grant_type=authorization_code&code={code}&redirect_uri={xconfig.CallbackUri.AbsoluteUri}";
            var tokenRequest = (HttpWebRequest)WebRequest.Create(_configSettings.TokenRequestEndPoint);

            var AuthString = EncodeTo64($"{ xconfig.ClientId }:{ xconfig.ClientSecret }");
            tokenRequest.Headers.Add("Authorization", "Basic " + AuthString);

            tokenRequest.Method = "POST";
            tokenRequest.ContentType = "application/x-www-form-urlencoded";
            tokenRequest.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            var bytes = Encoding.ASCII.GetBytes(payload);
            // ContentLength has to equal the number of bytes written to the request stream below.
            tokenRequest.ContentLength = bytes.Length;

            try
            {
                using (var stream = tokenRequest.GetRequestStream())
                {
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                }

                var tokenResponse = await tokenRequest.GetResponseAsync();
                using (var reader = new StreamReader(tokenResponse.GetResponseStream()))
                {
                    var responseText = await reader.ReadToEndAsync();
                    var XeroTokenResponse = JsonConvert.DeserializeObject<XeroAccessTokenReponse>(responseText);
                    // The expiry is computed locally as 25 minutes after receipt, so a response
                    // received at 10:00 UTC is stamped 10:25 UTC.
                    XeroTokenResponse.ExpiresAtUtc =  DateTime.UtcNow.AddMinutes(25);

                    _xeroAccessTokenReponse = XeroTokenResponse;
                    return XeroTokenResponse;
                }
            }
            catch (WebException wx)
            {
                MessageBox.Show(wx.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                return null;
            }
        }

        /// <summary>
        /// Clears headers and the bearer token so the login request carries no token from an
        /// earlier run. It returns the Result of a successful AjaxResponse as a string, and null
        /// otherwise.
        /// </summary>
        public virtual async Task<string> GetAuthTokenFromApi()
        {
            string authToken = null;
            _webApiClientManager.BaseUrl = _configSettings.TmsBaseUrl;
            _webApiClientManager.RequestHeaders.Clear();
            _webApiClientManager.BearerAuthToken = null;
            var AuthLogInResult = await _webApiClientManager.SendPostAsync<AjaxResponse>("api/Account/Authenticate", new
            {
                password = _configSettings.Password,
                tenantCode = _configSettings.TenancyName,
                usernameOrEmailAddress = _configSettings.UsernameOrEmailAddress
            });
            if (AuthLogInResult.Success)
            {
                authToken = AuthLogInResult.Result.ToString();
            }
            return authToken;
        }

        /// <summary>
        /// Signs in to TMS, then posts the stored Xero tokens. Any exception, including a null
        /// token response, is shown in a message box, and the update response is not inspected.
        /// </summary>
        private async Task AuthTMSAndUpdate()
        {
            try { 
                var authToken = await GetAuthTokenFromApi();
                if (authToken == null)
                {
                    MessageBox.Show("Could not sign in to TMS", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                _webApiClientManager.RequestHeaders.Clear();
                // The TMS token from the sign-in becomes the bearer credential for the settings
                // update.
                _webApiClientManager.BearerAuthToken = new Abp.NameValue("Bearer", authToken);
                _webApiClientManager.BaseUrl = _configSettings.TmsBaseUrl;
                string url = "api/services/app/Tenant/UpdateTenantXeroSettings";

                // The property names of this anonymous object become the JSON field names sent to
                // the TMS endpoint.
                var XeroSettingsRequestModel = new
                {
                    XeroOAuthToken = _xeroAccessTokenReponse.Access_token,
                    XeroOAuthRefershToken = _xeroAccessTokenReponse.Refresh_token,
                    TimeXeroOAuthTokenWillExpire = _xeroAccessTokenReponse.ExpiresAtUtc,               
                };
                await _webApiClientManager.SendPostAsync<AjaxResponse>(url, XeroSettingsRequestModel);
            }
            catch (Exception wx)
            {
                MessageBox.Show(wx.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

            }
            
        }
    }
}
