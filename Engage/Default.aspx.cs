/*
 * Runs the application's main page: it turns configuration keys into typed settings, guards
 * postbacks against request forgery, and on a first request either starts an OpenID Connect
 * sign-in or records the signed-in user's login and checks their company access. Page_Init picks a
 * GUID token and hooks PreLoad, which stores that token in view state or checks it before
 * Page_Load runs. Page_Load adds an app cookie on every request. On a first authenticated load it
 * copies claims into OktaCookie, saves a login attempt through the database layer, and redirects
 * to the 401 page on denial or error.
 */
using System;
using System.Configuration;
using ServiceStack;
using log4net;
using System.IO;
using System.Web.Hosting;
using System.Web;
using Owin;
using System.Web.Security;
using Microsoft.Owin.Security;
using System.Security.Claims;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using EngageCommon;

namespace Engage
{
    public partial class Default : System.Web.UI.Page
    {
        //AntiXsrfToken start
        private const string AntiXsrfTokenKey = "__AntiXsrfToken";
        /// <summary>
        /// View-state key under which the first request stores the user name, so a postback made
        /// under a different signed-in user fails the check in master_Page_PreLoad.
        /// </summary>
        private const string AntiXsrfUserNameKey = "__AntiXsrfUserName";
        /// <summary>
        /// Token for the current request, set in Page_Init from the cookie or newly made; PreLoad
        /// compares the view-state copy against it.
        /// </summary>
        private string _antiXsrfTokenValue;
        private string profileFormKeys = string.Empty;
        private string promptFormKeys = string.Empty;
        private string userFormKeys = string.Empty;
        private string sessionCookie = string.Empty;

        /// <summary>
        /// Each setting property reads AppSettings on every access, and a key that is absent gives
        /// null.
        /// </summary>
        protected string ProfileEndpoint 
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["ProfileEndpoint"]; }
        }

        public string PromptEndpoint 
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["PromptEndpoint"]; }
        }

        /// <summary>
        /// Returned as text; CheckEngageAccess parses it as an int, so a missing or non-numeric
        /// value sends every signed-in user to the 401 page.
        /// </summary>
        public string CompanyID
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["CompanyID"]; }
        }
        public string CompanyName
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["CompanyName"]; }
        }

        /// <summary>
        /// Sent as the AppId value of the cookie built in CreateAuthCookie.
        /// </summary>
        public string PermissionName
        {
            get { return (System.Configuration.ConfigurationManager.AppSettings["PermissionName"]); }
        }
        public string AuthHeader
        {
            get { return ""; }
        }

        public string SSOEndpoint
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["SSOEndpoint"]; }
        }
        
        /// <summary>
        /// Boolean flags use Boolean.Parse, which ignores case and surrounding spaces; an absent
        /// key falls back to the literal after ??, while other text such as "yes" or "1" throws
        /// FormatException.
        /// </summary>
        public bool DisplayIconBanner
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["DisplayIconBanner"] ?? "false"); }
        }

        public bool DisableDropdown
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["DisableDropdown"] ?? "false"); }
        }

        public bool DisplayNorrerioTab
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["DisplayNorrerioTab"] ?? "false"); }
        }

        public bool DisplayPreferenceTab
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["DisplayPreferenceTab"] ?? "false"); }
        }

        public bool PreferenceTabReadOnly
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["PreferenceTabReadOnly"] ?? "false"); }
        }
        public bool HotelOnlyMode
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["HotelOnlyMode"] ?? "false"); }
        }

        /// <summary>
        /// Unlike most flags here, this one is true when the key is absent, as are
        /// clientTimmingEnabled and ShowNetworkFilterOption.
        /// </summary>
        public bool ShowPromptReactions
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["ShowPromptReactions"] ?? "true"); }
        }

        public bool ShowOnlyNegativePromptReactions
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["ShowOnlyNegativePromptReactions"] ?? "false"); }
        }

        public bool ShowTextPromptReactions
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["ShowTextPromptReactions"] ?? "false"); }
        }

        public string HappyReactionText
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["HappyReactionText"]; }
        }

        public string NeutralReactionText
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["NeutralReactionText"]; }
        }

        public string AngryReactionText
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["AngryReactionText"]; }
        }

        public bool clientTimmingEnabled
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["clientTimmingEnabled"] ?? "true"); }
        }
        public bool HideNegativePrompts
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["HideNegativePrompts"] ?? "false"); }
        }


        public string DefaultPage
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["DefaultPage"]; }
        }

        /// <summary>
        /// Falls back to "Network" only when the key is absent; a key present with an empty value
        /// is returned as it is.
        /// </summary>
        public string DefaultFilter
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["DefaultFilter"] ?? "Network"; }
        }

        public bool ShowNetworkFilterOption
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["ShowNetworkFilterOption"] ?? "true"); }
        }
        public bool PhonePopEnabled
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["PhonePopEnabled"] ?? "false"); }
        }
        public bool DisableHomeCalendar
        {
            get { return Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["DisableHomeCalendar"] ?? "false"); }
        }
        public string FirestoreDbName
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["FirestoreDbName"];  }
        }
        public string FirestoreClientId
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["FirestoreClientId"];  }
        }

        protected string AppTitle
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["AppTitle"]; }
        }

        protected string FaviconUrl
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["FaviconUrl"]; }
        }

        /// <summary>
        /// Runs after Page_Init and PreLoad, so by this point a postback has already passed the
        /// token check.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Called only for its side effect, which makes the page emit the __doPostBack script
            // even when no control needs it, so client code can post back; the returned string is
            // not used.
            Page.ClientScript.GetPostBackEventReference(this, string.Empty);
            // Added on every request, postbacks included, so each hit pushes the 30-day expiry
            // forward.
            Response.Cookies.Add(CreateAuthCookie());

            // Sign-in, claim copying and the access check happen only on a first request;
            // postbacks skip them.
            if (!IsPostBack)
            {
                string profileEndpoint = System.Configuration.ConfigurationManager.AppSettings["ProfileEndpoint"];
                string promptEndpoint = System.Configuration.ConfigurationManager.AppSettings["PromptEndpoint"];
                JsonServiceClient profileClient = new JsonServiceClient(profileEndpoint);
                JsonServiceClient promptClient = new JsonServiceClient(promptEndpoint);
                try
                {
                    // True once the cookie middleware set up in Startup has restored an identity
                    // from an earlier OpenID Connect sign-in.
                    if (Request.IsAuthenticated)
                    {

                        try
                        {
                            // OktaCookie is added by OktaLogin just before the challenge. A request
                            // without it (a browser that dropped it) gets a new one.
                            var cookie = Request.Cookies["OktaCookie"] ?? new HttpCookie("OktaCookie");

                            // If the identity is not a ClaimsIdentity, the ?. chains give null for
                            // every claim.
                            var claimsIdentity = HttpContext.Current.GetOwinContext().Authentication.User.Identity as ClaimsIdentity;
                            string userAccessToken = claimsIdentity?.FindFirst("access_token")?.Value;
                            string userOktaId = claimsIdentity?.FindFirst("sub")?.Value;
                            string userEmail = claimsIdentity?.FindFirst("preferred_username")?.Value;
                            // exp is seconds since the Unix epoch; it is converted so the cookie
                            // below carries the token's expiry as a UTC time.
                            DateTimeOffset expiryDateTime = DateTimeOffset.FromUnixTimeSeconds(long.Parse(claimsIdentity?.FindFirst("exp")?.Value));

                            // Values.Set replaces the values that the incoming cookie holds from an
                            // earlier load of the page.
                            cookie.Values.Set("userId", userOktaId);
                            cookie.Values.Set("accessToken", userAccessToken);
                            cookie.Values.Set("userName", userEmail);
                            // ToString() uses the server's current culture, so the format of the
                            // stored text depends on that setting.
                            cookie.Values.Set("exp", expiryDateTime.UtcDateTime.ToString());
                            // Marked Secure only over HTTPS; over plain HTTP the flag stays off so
                            // the browser still returns the cookie.
                            if (Request.IsSecureConnection)
                            {
                                cookie.Secure = true;
                            }

                            // Set replaces any OktaCookie already queued in this response rather
                            // than adding a second Set-Cookie header.
                            Response.Cookies.Set(cookie);

                            // Prefers the address in the X-Client-IP request header and falls back
                            // to the connection's remote address when that header is absent.
                            string userIP = Request.ServerVariables["HTTP_X_CLIENT_IP"] ?? Request.UserHostAddress;
                            // ResultCode stays null until one of the two branches below picks a
                            // code; the timestamp is server local time, unlike the UTC exp stored
                            // above.
                            UserLoginAttempt userLoginAttempt = new UserLoginAttempt()
                            {
                                AttemptIPAddress = userIP,
                                AttemptTimeStamp = DateTime.Now,
                                Email = userEmail,
                                ResultCode = null
                            };

                            var _dbLayer = new NorreRioAppDbDAL();
                            // The user id is looked up before the access check, so both denied and
                            // successful attempts are saved with it.
                            userLoginAttempt.UserId = _dbLayer.GetUserIdByEmail(userEmail);

                            // Access is checked on every first load, not once per sign-in, so a
                            // user removed from the company is denied on their next visit even
                            // while their session is still valid.
                            if (!CheckEngageAccess(userEmail))
                            {
                                userLoginAttempt.ResultCode = _dbLayer.GetUserDeactivatedResultCode();
                                _dbLayer.SaveLoginAttempt(userLoginAttempt);
                                // Passing false avoids the ThreadAbortException of a plain
                                // Redirect; CompleteRequest then skips the later pipeline events,
                                // though the rest of this page's lifecycle still runs.
                                Response.Redirect("~/ErrorPages/401.html", false);
                                HttpContext.Current.ApplicationInstance.CompleteRequest();

                            }
                            else
                            {
                                // A database failure while saving this attempt also ends in the
                                // 401 redirect below.
                                userLoginAttempt.ResultCode = _dbLayer.GetSuccessResultCode();
                                _dbLayer.SaveLoginAttempt(userLoginAttempt);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure above (missing claim, bad CompanyID, database error) ends
                            // up here. Access was not shown, so it is denied.
                            Global.Log.Error(string.Format("Could not register form key with {0}", profileEndpoint), ex);
                            Response.Redirect("~/ErrorPages/401.html", false);
                            HttpContext.Current.ApplicationInstance.CompleteRequest();
                        }
                    } else {
                        // With no identity yet, the sign-in round trip starts; afterwards the
                        // browser comes back to this URL and takes the authenticated branch.
                        OktaLogin();
                    }
                }
                catch (Exception ex)
                {
                    // Logs anything that escapes the inner handlers, and the page then goes on to
                    // render.
                    Global.Log.Error("Could not retrieve SSO session", ex);
                }

            }
        }

        private void ReDeirectToLogin()
        {
        }

        /// <summary>
        /// Builds a persistent cookie that carries PermissionName as AppId. Its Domain starts with
        /// a dot, so hosts under that parent domain also receive it, and Expires is 30 days from
        /// server local time.
        /// </summary>
        private HttpCookie CreateAuthCookie()
        {
            var authCookie = new HttpCookie("WellatoAuthCookie")
            {
                Values   = { { "AppId", PermissionName } },
                Domain   = ".wellato.example",
                Path     = "/",
                Expires  = DateTime.Now.AddDays( 30 )
            };

            return authCookie;
        }

        /// <summary>
        /// Runs before view state is loaded; ViewStateUserKey must be set this early to take part
        /// in validating the posted view state.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            // The code below helps to protect against XSRF attacks
            var requestCookie = Request.Cookies[AntiXsrfTokenKey];
            Guid requestCookieGuidValue;
            // Guid.TryParse accepts the 32-digit "N" form written below, so a token issued here is
            // reused on the next request, and any other value is replaced.
            if (requestCookie != null && Guid.TryParse(requestCookie.Value, out requestCookieGuidValue))
            {
                // Use the Anti-XSRF token from the cookie
                _antiXsrfTokenValue = requestCookie.Value;
                // ViewStateUserKey is mixed into the view state MAC, so view state posted under a
                // different token fails validation before PreLoad.
                Page.ViewStateUserKey = _antiXsrfTokenValue;
            }
            else
            {
                // Generate a new Anti-XSRF token and save to the cookie
                _antiXsrfTokenValue = Guid.NewGuid().ToString("N");
                Page.ViewStateUserKey = _antiXsrfTokenValue;

                var responseCookie = new HttpCookie(AntiXsrfTokenKey)
                {
                    HttpOnly = true,
                    Value = _antiXsrfTokenValue
                };
                // Both conditions must hold; over HTTP the cookie stays non-secure so the browser
                // still returns it.
                if (FormsAuthentication.RequireSSL && Request.IsSecureConnection)
                {
                    responseCookie.Secure = true;
                }
                Response.Cookies.Set(responseCookie);
            }

            // Subscribed here so the check runs after view state has loaded but before Page_Load.
            Page.PreLoad += master_Page_PreLoad;
        }

        /// <summary>
        /// On a first request it records the token and user name in view state, and on a postback
        /// both must equal the current cookie token and user name. Example: a form rendered for an
        /// anonymous visitor stores an empty name, so posting it back after signing in throws.
        /// </summary>
        protected void master_Page_PreLoad(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Set Anti-XSRF token
                ViewState[AntiXsrfTokenKey] = Page.ViewStateUserKey;
                ViewState[AntiXsrfUserNameKey] = Context.User.Identity.Name ?? String.Empty;
            }
            else
            {
                // Validate the Anti-XSRF token
                if ((string)ViewState[AntiXsrfTokenKey] != _antiXsrfTokenValue
                  || (string)ViewState[AntiXsrfUserNameKey] != (Context.User.Identity.Name ?? String.Empty))
                {
                    // The exception stops the postback before Page_Load or any control event
                    // handler runs.
                    throw new InvalidOperationException("Validation of Anti-XSRF token failed.");
                }
            }
        }

        //AntiXsrfToken end
        protected void btnLogout_Click(object sender, EventArgs e)
        {
            OktaLogOut();
        }

        /// <summary>
        /// RedirectUri is the current URL, so after sign-in the browser is sent back to this page.
        /// </summary>
        private void OktaLogin()
        {
            try {
                string redirectUri = System.Web.HttpContext.Current.Request.Url.ToString();
                AuthenticationProperties authenticationProperties = new AuthenticationProperties { RedirectUri = redirectUri };

                // Challenge marks the response 401 for the OpenID Connect middleware, which turns
                // it into a redirect to the provider as the response leaves.
                HttpContext.Current.GetOwinContext().Authentication.Challenge(authenticationProperties, OpenIdConnectAuthenticationDefaults.AuthenticationType);

                // An empty marker cookie that the authenticated branch of Page_Load fills with
                // claim values on return; with no Expires it lasts only for the browser session.
                var cookie = new HttpCookie("OktaCookie");
                if (Request.IsSecureConnection)
                {
                    cookie.Secure = true;
                }
                Response.Cookies.Add(cookie);
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the page then renders without a redirect.
                Global.Log.Error("Error at Login", ex);
            }
        }
        
        /// <summary>
        /// Signing out of the cookie type clears the local session. Signing out of OpenID Connect
        /// lets its middleware send the browser to the provider's sign-out, which returns to the
        /// post-logout address set in Startup.
        /// </summary>
        private void OktaLogOut()
        {
            try
            {
                var authenticationManager = Context.GetOwinContext().Authentication;
                authenticationManager.SignOut(new string[]{CookieAuthenticationDefaults.AuthenticationType,
                    OpenIdConnectAuthenticationDefaults.AuthenticationType });
            }
            catch(Exception ex)
            {
                Global.Log.Error("Error at LogOut", ex);
            }
        }
        
        /// <summary>
        /// Page_Load passes the email claim as userName. int.Parse throws on a missing or
        /// non-numeric CompanyID, and the exception is not caught here, so it reaches Page_Load's
        /// handler.
        /// </summary>
        private Boolean CheckEngageAccess(string userName)
        {
            var _dbLayer = new NorreRioAppDbDAL();
            int tempCompanyId = int.Parse(CompanyID);
            var userHasAccess = _dbLayer.CheckUserAccessByCompanyId(userName, tempCompanyId);
         
            return userHasAccess;
        }


    }
}
