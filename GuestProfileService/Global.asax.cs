/*
 * Starts the ServiceStack host once when the ASP.NET application starts, and flushes cross-origin
 * preflight requests early.
 */
using System;
using System.Linq;
using System.Web;
using ServiceStack;

namespace GuestProfileService
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            new AppHost().Init();
        }

        /// <summary>
        /// Ends the browser's "pre-flight" OPTIONS call for cross origin requests.
        /// </summary>
        protected void Application_BeginRequest()
        {
            // Only OPTIONS requests that carry an Origin header are flushed; all other requests
            // pass through unchanged.
            if (Request.Headers.AllKeys.Contains("Origin") && Request.HttpMethod == "OPTIONS")
            {
                Response.Flush();
            }
        }
    }
}
