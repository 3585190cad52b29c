/*
 * Sets up log4net logging and reads the SSO endpoint from app settings when the application
 * starts, then exposes both to the rest of the process through static read-only properties.
 */
using System;
using System.Web;
using System.Web.Security;
using ServiceStack;
using log4net;
using System.Reflection;
using System.IO;
using System.Web.Hosting;

namespace Engage
{
    public class Global : System.Web.HttpApplication
    {
        static ILog log;
        static string ssoEndpoint;

        public static string SSOEndpoint
        {
            get { return ssoEndpoint; }
        }
        internal static ILog Log
        {
            get { return log; }
        }

        /// <summary>
        /// Log stays null until this runs. log4net settings are read from web.config in the
        /// application root.
        /// </summary>
        void Application_Start( object sender, EventArgs e )
        {
            // The logger is named after Global, the type that declares Application_Start.
            log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "web.config")));
            // A missing SSOEndpoint key leaves SSOEndpoint null.
            ssoEndpoint = System.Configuration.ConfigurationManager.AppSettings["SSOEndpoint"];
        }
    }
}
