/*
 * Sets up the OWIN pipeline: cookie authentication keeps the session, and the Okta middleware
 * performs OpenID Connect sign-in with settings from AppSettings. The middleware supplies the
 * claims, such as sub and exp, that the main page reads.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using System.Web.Helpers;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Extensions;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;
using Okta.AspNet;
using Owin;
using Microsoft.Owin.Security.Cookies;
using System.Security.Claims;

namespace Engage
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            // MVC antiforgery tokens identify the user by the sub claim.
            AntiForgeryConfig.UniqueClaimTypeIdentifier = "sub";
            // Identities produced by the OpenID Connect middleware are signed in with the cookie
            // type, so later requests are authenticated from the cookie.
            app.SetDefaultSignInAsAuthenticationType(CookieAuthenticationDefaults.AuthenticationType);

            app.UseCookieAuthentication(new CookieAuthenticationOptions());

            app.UseOktaMvc(new OktaMvcOptions()
            {
                OktaDomain = ConfigurationManager.AppSettings["okta:OktaDomain"],
                ClientId = ConfigurationManager.AppSettings["okta:ClientId"],
                ClientSecret = ConfigurationManager.AppSettings["okta:ClientSecret"],
                AuthorizationServerId = ConfigurationManager.AppSettings["okta:AuthorizationServerId"],
                RedirectUri = ConfigurationManager.AppSettings["okta:RedirectUri"],
                PostLogoutRedirectUri = ConfigurationManager.AppSettings["okta:PostLogoutRedirectUri"],
                GetClaimsFromUserInfoEndpoint = true,
                Scope = new List<string> { "openid", "profile", "email" },
                OpenIdConnectEvents = new OpenIdConnectAuthenticationNotifications
                {
                    AuthenticationFailed = OnAuthenticationFailed
                }
            });

        }
        
        /// <summary>
        /// Redirects to the 401 page and calls HandleResponse so the middleware stops processing
        /// and the failure is not rethrown. The path is relative, so it resolves against the URL of
        /// the failing request.
        /// </summary>
        public async Task OnAuthenticationFailed(AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions> notification)
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                notification.Response.Redirect("ErrorPages/401.html");
                notification.HandleResponse();
                return;
            });
        }
    }

}
