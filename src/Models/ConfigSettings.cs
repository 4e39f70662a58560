/*
 * Holds the settings for an OAuth sign-in as plain strings: authorization and token endpoints,
 * client ID and secret, callback URI and scope, plus a base URL, tenancy name and
 * username-or-email with password.
 */
namespace XeroOAuth.Models
{
    public class ConfigSettings
    {
        public virtual string AuthorizationEndPoint { get; set; }
        public virtual string TokenRequestEndPoint { get; set; }
        public virtual string ClientId { get; set; }
        public virtual string ClientSecret { get; set; }
        public virtual string CallbackUri { get; set; }
        public virtual string Scope { get; set; }
        public virtual string TmsBaseUrl { get; set; }
        public virtual string TenancyName { get; set; }
        public virtual string UsernameOrEmailAddress { get; set; }
        public virtual string Password { get; set; }

    }

}
