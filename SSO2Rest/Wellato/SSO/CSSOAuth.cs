using System;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;


namespace Wellato.SSO
{
    /// <summary>
    /// Static helpers to build, parse and verify "CSSO" Authorization headers.
    /// </summary>
    public class CSSOAuth      
    {
		/// <summary>
        /// Default SSO URL
        /// </summary>
        private static string ssoUrl = "https://web2.sso-hub.example/SSO2/";


        /// <summary>
        /// Gets or sets the SSO URL
        /// </summary>
		public static string SSOUrl
        {
            get { return ssoUrl; }
            // This is static, so a change applies to every caller in the process.
            set { ssoUrl = value; }
        }



        /// <summary>
        /// Verifies signature contained in the specified authentication header against the SSO service
        /// </summary>
        /// <param name="request">Web request with signature contained in the authentication header</param>
        /// <param name="status">Out parameter containing the authentication failure message, if any error occurs</param>
        /// <returns>Signature if successful; null if any error</returns>
        private static Authentication VerifyCSSOAuthHeader(HttpWebRequest request, out string status)
        {
            // The failure result is an Authentication with a null Sig and Guid.Empty, never null.
            Authentication authorization = new Authentication() { Sig = null, SessionId = Guid.Empty };
            string authHeader = request.Headers["Authorization"];
            
            if (authHeader != null)
            {
                authorization = GetAuthorization(authHeader);

                // A failed check resets the whole result, including any session id that was
                // parsed.
                if (!Authenticate(authorization.Sig, out status))
                    authorization = new Authentication() { Sig = null, SessionId = Guid.Empty };
            }
            else
            {
                status = "The request is missing its 'Authorization' header";
            }
            return authorization;
        }



        /// <summary>
        /// Authenticates the specified provider signature against the SSO service
        /// </summary>
        /// <param name="sig">Provider signature</param>
        /// <param name="message">Out parameter containing the authentication failure message, if any error occurs</param>
        /// <returns>True if provider is successfully authenticated; otherwise false</returns>
        private static bool Authenticate(Signature sig, out string message)
        {
            bool ret = false;
            // The URL is read from the static field at call time.
            string requestUrl = string.Format("{0}/application/verify", ssoUrl.TrimEnd('/'));

            try
            {
                HttpWebRequest verifyAppRequest = (HttpWebRequest)WebRequest.Create(requestUrl);
                verifyAppRequest.Method = "POST";
                verifyAppRequest.ContentType = "text/json";

                // The serializer is built from the runtime type of sig, so a subclass is written
                // with its own contract.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(sig.GetType());
                using (var stream = verifyAppRequest.GetRequestStream())
                {
                    serializer.WriteObject(stream, sig);
                }

                // GetResponse throws WebException on error status codes. Those end up in the
                // catch, not in the else branch.
                HttpWebResponse webResponse = (HttpWebResponse)verifyAppRequest.GetResponse();

                if (webResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    serializer = new DataContractJsonSerializer(typeof(bool));
                    using (var stream = webResponse.GetResponseStream())
                    {
                        // The response body has to be a bare JSON boolean.
                        ret = (bool)serializer.ReadObject(stream);
                    }

                    message = ret ? "Authentication succeeded" : "Authentication  failed";
                }
                else
                {
                    message = "Request failed to SSO";
                }
            }
            catch (Exception e)
            {
                // Any failure returns false, with the exception's message as the status.
                message = e.Message;
            }

            return ret;
        }




        /// <summary>
        /// Retrieves a signature from the specified authorization header
        /// </summary>
        /// <param name="authHeader">Authorization header string sent by a provider</param>
        /// <returns>Signature if retrieval successful; otherwise null</returns>
        public static Signature GetSignatureFromAuthHeader(string authHeader)
        {
            Signature signature = null;

            if (authHeader != null)
            {
                // Match is not anchored and ignores case. Base64 parts may end in up to two '='
                // signs. For example, "CSSO id=app.1, nonce=AbC+/w==,sig=Zz9=" matches.
                Match m = reCSSO.Match(authHeader);

                if (m.Success)
                {
                    // The optional session group is ignored here. Use GetAuthorization to read it.
                    string id = m.Groups["id"].Value;
                    string nonce = m.Groups["nonce"].Value;
                    string sig = m.Groups["sig"].Value;

                    signature = new Signature() { SigningId = id, Base64EncodedNonce = nonce, Base64EncodedSignature = sig };
                }
            }
            return signature;
        }



        /// <summary>
        /// Regular Expression for reading authorization header
        /// </summary>
        public static readonly Regex reCSSO = new Regex(@"CSSO +id=(?<id>[\.\w]+), ?nonce=(?<nonce>[a-z0-9\/\+]+={0,2}), ?sig=(?<sig>[a-z0-9\/\+]+={0,2})(, ?(session=(?<session>[a-z0-9\/\+-]+={0,2})))? *?", RegexOptions.Compiled | RegexOptions.IgnoreCase);





        /// <summary>
        /// A parsed signature paired with the session id from the same header.
        /// </summary>
        public class Authentication
        {
            public Signature Sig { get; set; }
            public Guid SessionId { get; set; }
        }




        /// <summary>
        /// Retrieves the signature and session ID from the specified authorization header
        /// </summary>
        /// <param name="authHeader">Authorization header string sent by a provider</param>
        /// <returns>Authentication with signature and session ID if retrieval successful</returns>
        public static Authentication GetAuthorization(string authHeader)
        {
            Authentication Authorization = new Authentication() { Sig = null, SessionId = Guid.Empty };

            if (authHeader != null)
            {
                Match m = reCSSO.Match(authHeader);

                if (m.Success)
                {
                    // An absent session group still returns a Group with an empty Value. TryParse
                    // then fails and sessionId stays Guid.Empty.
                    Group session = m.Groups["session"];
                    Guid sessionId = Guid.Empty;

                    // The session pattern allows '-', so a GUID in "D" form matches. Any other
                    // text fails to parse and gives Guid.Empty.
                    Guid.TryParse(session != null ? session.Value : Guid.Empty.ToString(), out sessionId);

                    Authorization = new Authentication()
                    { 
                        Sig = new Signature() 
                        {
                            SigningId = m.Groups["id"].Value,
                            Base64EncodedNonce = m.Groups["nonce"].Value,
                            Base64EncodedSignature = m.Groups["sig"].Value 
                        },
                        SessionId = sessionId 
                    };
                }
            }
            return Authorization;
        }



        /// <summary>
        /// Creates a CSSO authorization header string from the specified signature
        /// </summary>
        /// <param name="sig">Provider signature to use to construct the authorization header</param>
        /// <returns>Authorization header string</returns>
        public static string CreateAuthHeader(Signature sig)
        {
            // Guid.Empty leaves the session part out of the header.
            return CreateAuthHeader(sig.SigningId, sig.Base64EncodedNonce, sig.Base64EncodedSignature, Guid.Empty);
        }



        /// <summary>
        /// Creates a CSSO authorization header string from the specified signature coupled with a session ID
        /// </summary>
        /// <param name="sig">Provider signature</param>
        /// <param name="sessionId">Session ID</param>
        /// <returns>Authorization header string</returns>
        public static string CreateAuthHeader(Signature sig, Guid sessionId)
        {
            return CreateAuthHeader(sig.SigningId, sig.Base64EncodedNonce, sig.Base64EncodedSignature, sessionId);
        }



        /// <summary>
        /// Creates a CSSO authorization header string constructed from the specified application’s authentication keys 
        /// </summary>
        /// <param name="application">Application to construct header for</param>
        /// <returns>Authorization header string</returns>
        public static string CreateAuthHeader(BaseApp application)
        {
            string Base64EncodedNonce = null;
            // Each call creates a new nonce. With no key, nonce and sig are null, Format renders
            // them empty, and the header no longer matches reCSSO.
            string Base64EncodedSignature = application.GenerateSignature(out Base64EncodedNonce);

            return CreateAuthHeader(application.Id, Base64EncodedNonce, Base64EncodedSignature, Guid.Empty);
        }




        /// <summary>
        /// Creates a CSSO authorization header string constructed from the specified application’s authentication keys and
        /// session ID
        /// </summary>
        /// <param name="application">Application to construct header for</param>
        /// <param name="sessionId">Session ID</param>
        /// <returns>Authorization header string</returns>
        public static string CreateAuthHeader(BaseApp application, Guid sessionId)
        {
            string Base64EncodedNonce = null;
            string Base64EncodedSignature = application.GenerateSignature(out Base64EncodedNonce);

            return CreateAuthHeader(application.Id, Base64EncodedNonce, Base64EncodedSignature, sessionId);
        }



        /// <summary>
        /// Creates a CSSO authorization header from the specified parts
        /// </summary>
        /// <param name="appId">Application ID</param>
        /// <param name="nonce">The nonce value that was used to generate the signature</param>
        /// <param name="sig">The signature on SHA256 hashed data</param>
        /// <param name="sessionId">Session ID</param>
        /// <returns>Authorization header string</returns>
        public static string CreateAuthHeader(string appId, string nonce, string sig, Guid sessionId)
        {
            // The output has no spaces after commas, which reCSSO accepts. The session is written
            // in GUID "D" form.
            if (sessionId != Guid.Empty)
                return string.Format("CSSO id={0},nonce={1},sig={2},session={3}", appId, nonce, sig, sessionId);
            else
                return string.Format("CSSO id={0},nonce={1},sig={2}", appId, nonce, sig);

        }



    }  // class CSSOAuth




}  // namespace Wellato.SSO
