// Stand-in for the unserved package Microsoft.Owin.Security.OpenIdConnect: the authorization code flow.
// A 401 challenge sends the browser to the authorize endpoint; the callback at RedirectUri redeems the code, validates
// the id_token and signs the identity in to SignInAsAuthenticationType; a sign-out goes to the end-session endpoint.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Logging;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.Notifications;
using Newtonsoft.Json.Linq;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    /// <summary>
    /// Of the library's notifications only AuthenticationFailed is raised here.
    /// RedirectToIdentityProvider, MessageReceived, SecurityTokenValidated,
    /// AuthorizationCodeReceived and the rest are never called.
    /// </summary>
    internal class OpenIdConnectAuthenticationHandler : AuthenticationHandler<OpenIdConnectAuthenticationOptions>
    {
        private const string NonceProperty = "OpenIdConnect.Nonce";

        private readonly HttpClient backchannel;
        private readonly ILogger logger;
        private bool failureHandled;

        public OpenIdConnectAuthenticationHandler(HttpClient backchannel, ILogger logger)
        {
            this.backchannel = backchannel;
            this.logger = logger;
        }

        // The configuration is read at the start of each request and waited for on the request's thread: Mono's ASP.NET
        // neither waits for the work left to the end of the request (where challenges and sign-outs need it) nor keeps
        // the request's context when a stage of the pipeline finishes on another thread.
        protected override Task InitializeCoreAsync()
        {
            try
            {
                Task.Run(() => Options.ConfigurationManager.GetConfigurationAsync(CancellationToken.None)).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                logger.WriteError("The OpenID Connect configuration could not be read", exception);
            }
            return Task.FromResult(0);
        }

        protected override async Task ApplyResponseChallengeAsync()
        {
            if (Response.StatusCode != 401)
                return;
            AuthenticationResponseChallenge challenge = Helper.LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode);
            if (challenge == null)
                return;

            AuthenticationProperties properties = challenge.Properties ?? new AuthenticationProperties();
            if (string.IsNullOrEmpty(properties.RedirectUri))
                properties.RedirectUri = Request.Uri.AbsoluteUri;
            string nonce = Guid.NewGuid().ToString("N");
            // The nonce travels inside the protected state, where the library keeps it in a
            // separate nonce cookie.
            properties.Dictionary[NonceProperty] = nonce;
            // The correlation cookie ties the returning state to this browser.
            GenerateCorrelationId(properties);

            OpenIdConnectConfiguration configuration = await Options.ConfigurationManager.GetConfigurationAsync(Request.CallCancelled);
            // The response type is always code, where the library sends its configured response
            // type, code id_token by default.
            var message = new OpenIdConnectMessage
            {
                IssuerAddress = configuration.AuthorizationEndpoint,
                ClientId = Options.ClientId,
                RedirectUri = Options.RedirectUri,
                ResponseType = OpenIdConnectResponseType.Code,
                Scope = Options.Scope,
                State = Options.StateDataFormat.Protect(properties),
                Nonce = nonce,
                EnableTelemetryParameters = false
            };
            Response.Redirect(message.CreateAuthenticationRequestUrl());
        }

        public override async Task<bool> InvokeAsync()
        {
            if (!IsCallback())
                return false;

            AuthenticationTicket ticket = await AuthenticateAsync();
            if (failureHandled)
                return true;
            if (ticket == null)
                return false;

            Context.Authentication.SignIn(ticket.Properties, ticket.Identity);
            Response.Redirect(string.IsNullOrEmpty(ticket.Properties.RedirectUri) ? RequestPathBase.Value + "/" : ticket.Properties.RedirectUri);
            return true;
        }

        protected override async Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            if (!IsCallback())
                return null;

            var message = new OpenIdConnectMessage(Request.Query);
            try
            {
                AuthenticationProperties properties = Options.StateDataFormat.Unprotect(message.State);
                if (properties == null)
                    throw new OpenIdConnectProtocolException("The state is missing or cannot be read.");
                if (!ValidateCorrelationId(properties, logger))
                    throw new OpenIdConnectProtocolException("The correlation cookie is missing or does not match.");
                if (!string.IsNullOrEmpty(message.Error))
                    throw new OpenIdConnectProtocolException(message.Error + ": " + message.ErrorDescription);
                if (string.IsNullOrEmpty(message.Code))
                    throw new OpenIdConnectProtocolException("The authorization response carries no code.");

                OpenIdConnectConfiguration configuration = await Options.ConfigurationManager.GetConfigurationAsync(Request.CallCancelled);
                OpenIdConnectMessage tokens = await RedeemCode(configuration, message.Code);

                JwtSecurityToken idToken;
                ClaimsIdentity identity = ValidateIdToken(configuration, tokens.IdToken, out idToken);
                string nonce;
                properties.Dictionary.TryGetValue(NonceProperty, out nonce);
                if (idToken.Payload.Nonce != nonce)
                    throw new OpenIdConnectProtocolException("The id_token's nonce does not match the one sent.");
                properties.Dictionary.Remove(NonceProperty);

                if (Options.GetClaimsFromUserInfoEndpoint && !string.IsNullOrEmpty(tokens.AccessToken))
                    await AddUserInfoClaims(configuration, tokens.AccessToken, idToken, identity);
                if (Options.SaveTokens)
                {
                    identity.AddClaim(new Claim(OpenIdConnectParameterNames.IdToken, tokens.IdToken));
                    if (!string.IsNullOrEmpty(tokens.AccessToken))
                        identity.AddClaim(new Claim(OpenIdConnectParameterNames.AccessToken, tokens.AccessToken));
                    if (!string.IsNullOrEmpty(tokens.RefreshToken))
                        identity.AddClaim(new Claim(OpenIdConnectParameterNames.RefreshToken, tokens.RefreshToken));
                }
                // The sign-in lasts as long as the id_token.
                properties.ExpiresUtc = idToken.ValidTo;
                return new AuthenticationTicket(identity, properties);
            }
            catch (Exception exception)
            {
                logger.WriteError("OpenID Connect sign-in failed", exception);
                var notification = new AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(Context, Options)
                {
                    ProtocolMessage = message,
                    Exception = exception
                };
                await Options.Notifications.AuthenticationFailed(notification);
                if (notification.HandledResponse)
                {
                    failureHandled = true;
                    return null;
                }
                if (notification.Skipped)
                    return null;
                throw;
            }
        }

        protected override async Task ApplyResponseGrantAsync()
        {
            AuthenticationResponseRevoke signout = Helper.LookupSignOut(Options.AuthenticationType, Options.AuthenticationMode);
            if (signout == null)
                return;

            OpenIdConnectConfiguration configuration = await Options.ConfigurationManager.GetConfigurationAsync(Request.CallCancelled);
            var message = new OpenIdConnectMessage
            {
                IssuerAddress = configuration.EndSessionEndpoint,
                PostLogoutRedirectUri = signout.Properties != null && !string.IsNullOrEmpty(signout.Properties.RedirectUri)
                    ? signout.Properties.RedirectUri
                    : Options.PostLogoutRedirectUri,
                IdTokenHint = Context.Authentication.User?.FindFirst(OpenIdConnectParameterNames.IdToken)?.Value,
                EnableTelemetryParameters = false
            };
            Response.Redirect(message.CreateLogoutRequestUrl());
        }

        /// <summary>
        /// Only the query string is looked at. A response posted back as form_post, the library's
        /// default response mode, is therefore never taken for a callback.
        /// </summary>
        private bool IsCallback()
        {
            string callbackPath = new Uri(Options.RedirectUri).AbsolutePath;
            return string.Equals(RequestPathBase.Add(Request.Path).Value, callbackPath, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(Request.Query[OpenIdConnectParameterNames.State])
                && (Request.Query[OpenIdConnectParameterNames.Code] != null || Request.Query[OpenIdConnectParameterNames.Error] != null);
        }

        private async Task<OpenIdConnectMessage> RedeemCode(OpenIdConnectConfiguration configuration, string code)
        {
            var form = new Dictionary<string, string>
            {
                { OpenIdConnectParameterNames.GrantType, OpenIdConnectGrantTypes.AuthorizationCode },
                { OpenIdConnectParameterNames.Code, code },
                { OpenIdConnectParameterNames.RedirectUri, Options.RedirectUri },
                { OpenIdConnectParameterNames.ClientId, Options.ClientId },
                { OpenIdConnectParameterNames.ClientSecret, Options.ClientSecret }
            };
            HttpResponseMessage response = await backchannel.PostAsync(configuration.TokenEndpoint, new FormUrlEncodedContent(form), Request.CallCancelled);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new OpenIdConnectProtocolException("The token endpoint refused the code: " + body);
            var tokens = new OpenIdConnectMessage(body);
            if (string.IsNullOrEmpty(tokens.IdToken))
                throw new OpenIdConnectProtocolException("The token endpoint returned no id_token.");
            return tokens;
        }

        /// <summary>Checks the id_token's signature, issuer, audience and lifetime; its claims keep their JWT names.</summary>
        private ClaimsIdentity ValidateIdToken(OpenIdConnectConfiguration configuration, string token, out JwtSecurityToken idToken)
        {
            TokenValidationParameters parameters = Options.TokenValidationParameters.Clone();
            if (string.IsNullOrEmpty(parameters.ValidIssuer))
                parameters.ValidIssuer = configuration.Issuer;
            if (string.IsNullOrEmpty(parameters.ValidAudience))
                parameters.ValidAudience = Options.ClientId;
            if (parameters.IssuerSigningKeys == null)
                parameters.IssuerSigningKeys = configuration.SigningKeys;
            parameters.AuthenticationType = Options.SignInAsAuthenticationType;

            var handler = new JwtSecurityTokenHandler();
            // This differs from the library, whose handler keeps the default map and so turns sub,
            // email and the like into the long ClaimTypes URIs.
            handler.InboundClaimTypeMap.Clear();
            SecurityToken validated;
            ClaimsPrincipal principal = handler.ValidateToken(token, parameters, out validated);
            idToken = (JwtSecurityToken)validated;
            return (ClaimsIdentity)principal.Identity;
        }

        /// <summary>Adds the userinfo claims that the id_token lacks, after checking both speak of the same subject.</summary>
        private async Task AddUserInfoClaims(OpenIdConnectConfiguration configuration, string accessToken, JwtSecurityToken idToken, ClaimsIdentity identity)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, configuration.UserInfoEndpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            HttpResponseMessage response = await backchannel.SendAsync(request, Request.CallCancelled);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new OpenIdConnectProtocolException("The userinfo endpoint refused the access token: " + body);

            JObject userInfo = JObject.Parse(body);
            if ((string)userInfo["sub"] != idToken.Subject)
                throw new OpenIdConnectProtocolException("The userinfo subject does not match the id_token's.");
            foreach (JProperty property in userInfo.Properties())
            {
                if (identity.HasClaim(c => c.Type == property.Name))
                    continue;
                string value = property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString(Newtonsoft.Json.Formatting.None);
                identity.AddClaim(new Claim(property.Name, value, ClaimValueTypes.String, idToken.Issuer));
            }
        }
    }
}
