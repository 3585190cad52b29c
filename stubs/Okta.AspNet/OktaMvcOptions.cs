// Stand-in for the unserved package Okta.AspNet: the sign-in settings of a site.
using System.Collections.Generic;
using Microsoft.Owin.Security.OpenIdConnect;

namespace Okta.AspNet
{
    public class OktaMvcOptions
    {
        public OktaMvcOptions()
        {
            AuthorizationServerId = "default";
            Scope = new List<string> { "openid", "profile" };
        }

        /// <summary>The Okta organization's address, e.g. https://127.0.0.1:8443.</summary>
        public string OktaDomain { get; set; }

        /// <summary>The authorization server under {OktaDomain}/oauth2/; empty means the organization's own server.</summary>
        public string AuthorizationServerId { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string RedirectUri { get; set; }

        public string PostLogoutRedirectUri { get; set; }

        public bool GetClaimsFromUserInfoEndpoint { get; set; }

        public IList<string> Scope { get; set; }

        public OpenIdConnectAuthenticationNotifications OpenIdConnectEvents { get; set; }
    }
}
