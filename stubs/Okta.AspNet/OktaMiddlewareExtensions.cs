// Stand-in for the unserved package Okta.AspNet: turns the Okta settings into an OpenID Connect sign-in whose
// identity keeps the claims' JWT names (sub, preferred_username, exp, ...) plus the id_token and access_token.
using System;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Security.OpenIdConnect;
using Okta.AspNet;

namespace Owin
{
    public static class OktaMiddlewareExtensions
    {
        public static IAppBuilder UseOktaMvc(this IAppBuilder app, OktaMvcOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));
            // Only OktaDomain is checked in this stub, whereas Okta.AspNet's own options validator
            // also throws when ClientId, ClientSecret or RedirectUri is missing.
            if (string.IsNullOrEmpty(options.OktaDomain))
                throw new ArgumentException("OktaDomain is required.", nameof(options));

            string authority = options.OktaDomain.TrimEnd('/');
            if (!string.IsNullOrEmpty(options.AuthorizationServerId))
                authority += "/oauth2/" + options.AuthorizationServerId;

            return app.UseOpenIdConnectAuthentication(new OpenIdConnectAuthenticationOptions
            {
                Authority = authority,
                ClientId = options.ClientId,
                ClientSecret = options.ClientSecret,
                RedirectUri = options.RedirectUri,
                PostLogoutRedirectUri = options.PostLogoutRedirectUri,
                Scope = string.Join(" ", options.Scope),
                GetClaimsFromUserInfoEndpoint = options.GetClaimsFromUserInfoEndpoint,
                SaveTokens = true,
                TokenValidationParameters = new TokenValidationParameters { NameClaimType = "name" },
                Notifications = options.OpenIdConnectEvents ?? new OpenIdConnectAuthenticationNotifications()
            });
        }
    }
}
