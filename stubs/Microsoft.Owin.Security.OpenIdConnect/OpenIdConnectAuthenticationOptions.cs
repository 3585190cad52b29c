// Stand-in for the unserved package Microsoft.Owin.Security.OpenIdConnect: the middleware's settings.
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationOptions : AuthenticationOptions
    {
        public OpenIdConnectAuthenticationOptions()
            : base(OpenIdConnectAuthenticationDefaults.AuthenticationType)
        {
            AuthenticationMode = AuthenticationMode.Active;
            Scope = "openid profile";
            RequireHttpsMetadata = true;
            TokenValidationParameters = new TokenValidationParameters();
            Notifications = new OpenIdConnectAuthenticationNotifications();
        }

        /// <summary>The authorization server; its discovery document is at {Authority}/.well-known/openid-configuration.</summary>
        public string Authority { get; set; }

        /// <summary>The discovery document's address, when it is not under Authority.</summary>
        public string MetadataAddress { get; set; }

        public bool RequireHttpsMetadata { get; set; }

        public IConfigurationManager<OpenIdConnectConfiguration> ConfigurationManager { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        /// <summary>Where the authorization server sends the browser back with the code; its path is the callback path.</summary>
        public string RedirectUri { get; set; }

        public string PostLogoutRedirectUri { get; set; }

        /// <summary>Space-separated scopes to ask for.</summary>
        public string Scope { get; set; }

        /// <summary>Adds the userinfo endpoint's claims to the identity.</summary>
        public bool GetClaimsFromUserInfoEndpoint { get; set; }

        /// <summary>Keeps the id_token and access_token as claims of the same names.</summary>
        public bool SaveTokens { get; set; }

        /// <summary>The middleware that the signed-in identity is handed to (the cookie middleware).</summary>
        public string SignInAsAuthenticationType { get; set; }

        public TokenValidationParameters TokenValidationParameters { get; set; }

        public ISecureDataFormat<AuthenticationProperties> StateDataFormat { get; set; }

        public OpenIdConnectAuthenticationNotifications Notifications { get; set; }
    }
}
