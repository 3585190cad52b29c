// Stand-in for the unserved package Microsoft.Owin.Security.OpenIdConnect: registers the middleware.
using System;
using Microsoft.Owin.Extensions;
using Microsoft.Owin.Security.OpenIdConnect;

namespace Owin
{
    public static class OpenIdConnectAuthenticationExtensions
    {
        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            app.Use(typeof(OpenIdConnectAuthenticationMiddleware), app, options);
            app.UseStageMarker(PipelineStage.Authenticate);
            return app;
        }
    }
}
