// Stand-in for the Xero.NetStandard.OAuth2 package (Xero's OAuth2 client library), which the
// package registry does not serve. It holds only the settings that MainWindow sets and reads.
namespace Xero.NetStandard.OAuth2.Config
{
    using System;

    /// <summary>
    /// The Xero app's OAuth2 settings: client credentials, callback, scope and state.
    /// </summary>
    public class XeroConfiguration
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public Uri CallbackUri { get; set; }
        public string Scope { get; set; }
        public string State { get; set; }
    }
}
