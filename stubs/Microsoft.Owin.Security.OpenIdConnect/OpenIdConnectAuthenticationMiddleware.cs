// Stand-in for the unserved package Microsoft.Owin.Security.OpenIdConnect: fills in the settings left empty and
// makes a handler for each request.
using System;
using System.Net.Http;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Logging;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.Infrastructure;
using Owin;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationMiddleware : AuthenticationMiddleware<OpenIdConnectAuthenticationOptions>
    {
        /// <summary>
        /// A plain HttpClient serves the metadata, token and userinfo requests. The library builds
        /// its client from the BackchannelHttpHandler, BackchannelTimeout and certificate validator
        /// options, none of which is read here.
        /// </summary>
        private readonly HttpClient backchannel = new HttpClient();
        private readonly ILogger logger;

        public OpenIdConnectAuthenticationMiddleware(OwinMiddleware next, IAppBuilder app, OpenIdConnectAuthenticationOptions options)
            : base(next, options)
        {
            if (string.IsNullOrEmpty(Options.ClientId))
                throw new ArgumentException("ClientId is required.", nameof(options));
            if (string.IsNullOrEmpty(Options.RedirectUri))
                throw new ArgumentException("RedirectUri is required.", nameof(options));

            logger = app.CreateLogger<OpenIdConnectAuthenticationMiddleware>();
            if (string.IsNullOrEmpty(Options.SignInAsAuthenticationType))
                Options.SignInAsAuthenticationType = app.GetDefaultSignInAsAuthenticationType();
            if (Options.StateDataFormat == null)
            {
                IDataProtector protector = app.CreateDataProtector(typeof(OpenIdConnectAuthenticationMiddleware).FullName, Options.AuthenticationType, "v1");
                Options.StateDataFormat = new PropertiesDataFormat(protector);
            }
            if (Options.ConfigurationManager == null)
            {
                if (string.IsNullOrEmpty(Options.MetadataAddress))
                {
                    if (string.IsNullOrEmpty(Options.Authority))
                        throw new ArgumentException("Authority or MetadataAddress is required.", nameof(options));
                    Options.MetadataAddress = Options.Authority.TrimEnd('/') + "/.well-known/openid-configuration";
                }
                Options.ConfigurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(Options.MetadataAddress,
                    new OpenIdConnectConfigurationRetriever(), new HttpDocumentRetriever(backchannel) { RequireHttps = Options.RequireHttpsMetadata });
            }
        }

        protected override AuthenticationHandler<OpenIdConnectAuthenticationOptions> CreateHandler()
        {
            return new OpenIdConnectAuthenticationHandler(backchannel, logger);
        }
    }
}
