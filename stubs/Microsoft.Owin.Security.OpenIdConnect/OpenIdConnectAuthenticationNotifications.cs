// Stand-in for the unserved package Microsoft.Owin.Security.OpenIdConnect: the application's hooks into the sign-in.
using System;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Security.Notifications;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationNotifications
    {
        public OpenIdConnectAuthenticationNotifications()
        {
            AuthenticationFailed = notification => Task.FromResult(0);
        }

        /// <summary>
        /// Called when the callback cannot be turned into a signed-in identity. Unless the notification calls
        /// HandleResponse or SkipToNextMiddleware, the exception is rethrown.
        /// </summary>
        public Func<AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> AuthenticationFailed { get; set; }
    }
}
