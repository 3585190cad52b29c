/*
 * Master page that reads endpoint and company settings from configuration and guards postbacks of
 * each page using it against cross-site request forgery. Page_Init takes a GUID token from a
 * cookie, or makes one and sets the cookie, and ties it to view state through ViewStateUserKey. It
 * then hooks the content page's PreLoad, where a first request stores the token and user name in
 * view state and a postback must match both.
 */
using System;
using System.Configuration;
using ServiceStack;
using Wellato.ProfileLib;
using System.Web;
using System.Web.Security;

namespace Engage
{
    public partial class SiteMaster : System.Web.UI.MasterPage
    {
        private const string AntiXsrfTokenKey = "__AntiXsrfToken";
        private const string AntiXsrfUserNameKey = "__AntiXsrfUserName";
        /// <summary>
        /// Token for this request, chosen in Page_Init and compared in master_Page_PreLoad.
        /// </summary>
        private string _antiXsrfTokenValue;

        /// <summary>
        /// Settings are read from AppSettings on each access and are null when the key is absent.
        /// </summary>
        protected string ProfileEndpoint
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["ProfileEndpoint"]; }
        }

        public string PromptEndpoint
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["PromptEndpoint"]; }
        }
        
        public string CompanyID
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["CompanyID"]; }
        }

        public string CompanyName
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["CompanyName"]; }
        }
        
        public string AuthHeader
        {
            get { return ""; }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
        }
        
        /// <summary>
        /// Runs in the init phase, before view state is loaded, which is when ViewStateUserKey has
        /// to be set to take part in view state validation.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            // The code below helps to protect against XSRF attacks
            var requestCookie = Request.Cookies[AntiXsrfTokenKey];
            Guid requestCookieGuidValue;
            // A token issued below in "N" form parses as a GUID, so it is reused on later
            // requests, and any other value is replaced.
            if (requestCookie != null && Guid.TryParse(requestCookie.Value, out requestCookieGuidValue))
            {
                // Use the Anti-XSRF token from the cookie
                _antiXsrfTokenValue = requestCookie.Value;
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
                if (FormsAuthentication.RequireSSL && Request.IsSecureConnection)
                {
                    responseCookie.Secure = true;
                }
                Response.Cookies.Set(responseCookie);
            }

            // Page is the content page, so the check runs on its PreLoad, after view state has
            // loaded and before its Page_Load.
            Page.PreLoad += master_Page_PreLoad;
        }

        /// <summary>
        /// Example: a form first rendered for an anonymous visitor stores an empty name, so posting
        /// it back after sign-in compares it with the new name and throws.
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
                    throw new InvalidOperationException("Validation of Anti-XSRF token failed.");
                }
            }
        }
    }
}
