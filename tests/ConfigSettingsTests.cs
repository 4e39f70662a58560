/*
 * Checks that the configSettings.json copied into the test output folder deserializes into
 * ConfigSettings with non-blank endpoints, an absolute callback URI and the offline_access scope.
 */
namespace XeroOAuth.Tests
{
    using System;
    using System.IO;
    using Newtonsoft.Json;
    using XeroOAuth.Models;
    using Xunit;

    public class ConfigSettingsTests
    {
        /// <summary>
        /// The shipped configSettings.json, read as MainWindow.AppInitializer reads it, holds what Authorize and the TMS calls need.
        /// </summary>
        [Fact]
        public void ShippedConfigSettings_HoldTheEndpointsAndAnAbsoluteCallback()
        {
            // Fails with FileNotFoundException if the file isn't copied to the build output.
            var configJson = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configSettings.json"));
            var configSettings = JsonConvert.DeserializeObject<ConfigSettings>(configJson);

            Assert.False(string.IsNullOrWhiteSpace(configSettings.AuthorizationEndPoint));
            Assert.False(string.IsNullOrWhiteSpace(configSettings.TokenRequestEndPoint));
            Assert.False(string.IsNullOrWhiteSpace(configSettings.TmsBaseUrl));
            // new Uri throws on a relative or malformed value, so such a value fails here before
            // the assertion runs.
            Assert.True(new Uri(configSettings.CallbackUri).IsAbsoluteUri);
            // offline_access is the OAuth scope that requests a refresh token.
            Assert.Contains("offline_access", configSettings.Scope);
        }
    }
}
