using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace Wellato.SSO
{
    /// <summary>
    /// Authentication helper for CSSO authorization headers
    /// </summary>
    public class CSSOAuth
    {
        /// <summary>
        /// This is static, so setting SSOUrl changes the verification endpoint for every caller in
        /// the process.
        /// </summary>
        private static string ssoUrl = "https://sso.hub.example/SSO2/";

        /// <summary>
        /// The SSO service URL
        /// </summary>
        public static string SSOUrl { get { return ssoUrl; } set { ssoUrl = value; } }

        /// <summary>
        /// Regular expression for decoding an authorization header
        /// </summary>
        public static readonly Regex reCSSO = new Regex(
            "SSO +(id=(?<id>[\\.\\w]+), ?nonce=(?<nonce>[a-z0-9\\/\\+]+={0,2}), ?sig=(?<sig>[a-z0-9\\/\\+]+={0,2}))?(,? ?(session=(?<session>[a-z0-9\\/\\+-]+={0,2})))? *?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Authentication class used to pass back user session information
        /// </summary>
        public class Authentication
        {
            /// <summary>
            /// Consumer application signature
            /// </summary>
            public Signature Sig { get; set; }

            /// <summary>
            /// Optional user session identifier
            /// </summary>
            public Guid SessionId { get; set; }
        }

        /// <summary>
        /// Verifies a Web request's CSSO authorization header and either returns
        /// the parsed authentication or an empty authentication if the verification fails.
        /// </summary>
        /// <param name="request">Web request to verify</param>
        /// <param name="status">Status message</param>
        /// <returns>The verified authentication, or one without signature and session</returns>
        private static Authentication VerifyCSSOAuthHeader(HttpWebRequest request, out string status)
        {
            //The resulting user session tuple
            Authentication ret = new Authentication { Sig = null, SessionId = Guid.Empty};

            //Get the authorization header
            string authHeader = request.Headers["Authorization"];
            // Without a header the result stays empty and only the status says why.
            if(authHeader != null)
            {
                //Get the resulting authorization parameters
                ret = GetAuthorization(authHeader);

                //Authenticate the signatures
                if(!Authenticate(ret.Sig, out status))
                {
                    // A failed check drops the session id as well, so callers get the same empty
                    // result as for a missing header.
                    ret = new Authentication { Sig = null, SessionId = Guid.Empty };
                }
            }
            else
            {
                status = "The request is missing its 'Authorization' header";
            }
            return ret;
        }

        /// <summary>
        /// Authenticates the unique identifier and signature vs. 
        /// the one from the consumer application
        /// </summary>
        /// <param name="sig">Consumer application signature</param>
        /// <param name="message">Status message</param>
        /// <returns>True if authenticated, false otherwise</returns>
        private static bool Authenticate(Signature sig, out string message)
        {
            bool auth = false;
            string authUrl = string.Format("{0}/application/verify", ssoUrl.TrimEnd('/'));
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(authUrl);
                request.Method = "POST";
                request.ContentType = "text/json";
                // A null sig, as from an unparsable header, throws here, and the catch turns that
                // into false with the exception's message.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(sig.GetType());
                using (Stream stream = request.GetRequestStream())
                {
                    //Write to the request stream as JSON
                    ser.WriteObject(stream, sig);
                }

                // GetResponse throws WebException for error statuses, which lands in the catch, so
                // the else branch only sees other non-200 codes.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    ser = new DataContractJsonSerializer(typeof(bool));
                    //Read the response as JSON
                    using (Stream stream = response.GetResponseStream())
                    {
                        // The service must answer with a bare JSON true or false. Any other body
                        // throws and counts as not authenticated.
                        auth = (bool)ser.ReadObject(stream);
                    }
                    message = auth ? "Authentication succeeded" : "Authentication  failed";
                }
                else
                {
                    message = "Request failed to SSO";
                }
            }
            catch(Exception ex)
            {
                // Network, serialization and parsing failures all end here, so the method returns
                // false rather than throwing.
                message = ex.Message;
            }
            return auth;
        }

        /// <summary>
        /// Parses an authorization header and returns the signature components if it succeeds.
        /// </summary>
        /// <param name="authHeader">Authorization header string to parse</param>
        /// <returns>The resulting signature if parsing succeeds, null otherwise</returns>
        public static Signature GetSignatureFromAuthHeader(string authHeader)
        {
            Signature ret = null;
            if (authHeader != null)
            {
                // The pattern is unanchored, so "SSO " also matches inside the "CSSO " prefix that
                // CreateAuthHeader writes. The id/nonce/sig part is optional, so a bare prefix
                // still matches and every field comes back as an empty string.
                Match m = reCSSO.Match(authHeader);
                if (m.Success)
                {
                    string appId = m.Groups["id"].Value;
                    string nonce = m.Groups["nonce"].Value;
                    string sig = m.Groups["sig"].Value;
                    ret = new Signature { SigningId = appId, Base64EncodedNonce = nonce, Base64EncodedSignature = sig };
                }
            }
            return ret;
        }

        /// <summary>
        /// Parses an authorization header and returns the signature and session components if it succeeds.
        /// </summary>
        /// <param name="authHeader">Authorization header string to parse</param>
        /// <returns>The resulting authentication if parsing succeeds, an empty authentication otherwise</returns>
        public static Authentication GetAuthorization(string authHeader)
        {
            // This is returned unchanged for a null header or one the pattern does not match.
            Authentication ret = new Authentication { Sig = null, SessionId = Guid.Empty };
            if (authHeader != null)
            {
                Match m = reCSSO.Match(authHeader);
                if (m.Success)
                {
                    Guid sessionId = Guid.Empty;
                    // A header without a session leaves the group value empty, so TryParse fails
                    // and sessionId stays Guid.Empty. The session group allows '-', so the
                    // hyphenated Guid written by CreateAuthHeader parses.
                    Guid.TryParse(m.Groups["session"] != null ? m.Groups["session"].Value : Guid.Empty.ToString(), out sessionId);
                    ret = new Authentication
                    {
                        Sig = new Signature 
                        {
                            SigningId = m.Groups["id"].Value,
                            Base64EncodedNonce = m.Groups["nonce"].Value,
                            Base64EncodedSignature = m.Groups["sig"].Value
                        },
                        SessionId = sessionId
                    };
                }
            }
            return ret;
        }

        /// <summary>
        /// Constructs an authorization header for a particular CSSO signature.
        /// </summary>
        /// <param name="sig">The (CSSO) signature to format</param>
        /// <returns>The Authorization header string</returns>
        public static string CreateAuthHeader(Signature sig)
        {
            return CreateAuthHeader(sig.SigningId, sig.Base64EncodedNonce, sig.Base64EncodedSignature, Guid.Empty);
        }

        /// <summary>
        /// Constructs an authorization header for CSSO endpoint signing.
        /// </summary>
        /// <param name="sig">Application signature to append the session Id to.</param>
        /// <param name="sessionId">Optional, if included this user session Id is appended to the header</param>
        /// <returns>The Authorization header string</returns>
        public static string CreateAuthHeader(Signature sig, Guid sessionId)
        {
            return CreateAuthHeader(sig.SigningId, sig.Base64EncodedNonce, sig.Base64EncodedSignature, sessionId);
        }

        /// <summary>
        /// Given a consumer application signature, creates the authorization header string for 
        /// CSSO endpoint signing.
        /// </summary>
        /// <param name="application">The consumer application</param>
        /// <returns>The Authorization header string</returns>
        public static string CreateAuthHeader(BaseApp application)
        {
            string nonce = null;
            // Each call signs a fresh random nonce, so two headers for the same app differ.
            string signature = application.GenerateSignature(out nonce);
            return CreateAuthHeader(application.Id, nonce, signature, Guid.Empty);
        }

        /// <summary>
        /// Given a consumer application signature, creates the authorization header string for 
        /// CSSO endpoint signing.
        /// </summary>
        /// <param name="application">The consumer application</param>
        /// <param name="sessionId">Optional, if included this user session Id is appended to the header</param>
        /// <returns>The Authorization header string</returns>
        public static string CreateAuthHeader(BaseApp application, Guid sessionId)
        {
            string nonce = null;
            string signature = application.GenerateSignature(out nonce);
            return CreateAuthHeader(application.Id, nonce, signature, sessionId);
        }

        /// <summary>
        /// Creates the authorization header for CSSO endpoint signing.
        /// </summary>
        /// <param name="appId">The consuming application's identifier</param>
        /// <param name="nonce">The signature nonce</param>
        /// <param name="sig">The signature</param>
        /// <param name="sessionId">Optional, if not empty this user session Id is appended to the header</param>
        /// <returns>Authorization header string</returns>
        public static string CreateAuthHeader(string appId, string nonce, string sig, Guid sessionId)
        {
            // Guid.Empty leaves the session part out. Otherwise the Guid is written with hyphens,
            // e.g. "CSSO
            // id=app.one,nonce=...,sig=...,session=xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx".
            return sessionId == Guid.Empty 
                ? string.Format("CSSO id={0},nonce={1},sig={2}", appId, nonce, sig)
                : string.Format("CSSO id={0},nonce={1},sig={2},session={3}", appId, nonce, sig, sessionId);
        }
    }
}
