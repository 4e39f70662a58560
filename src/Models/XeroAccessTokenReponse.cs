/*
 * Carries the tokens from a token response, with their type and scope, a numeric lifetime and an
 * optional absolute UTC expiry time.
 */
namespace XeroOAuth.Models
{
    using System;

    public class XeroAccessTokenReponse
    {
        public virtual string Access_token { get; set; }
        public virtual long Expires_in { get; set; }
        public virtual DateTime? ExpiresAtUtc { get; set; }
        public virtual string Token_type { get; set; }
        public virtual string Refresh_token { get; set; }
        public virtual string Scope { get; set; }
    }

}
