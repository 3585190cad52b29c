/*
 * Starts the web application once: it sets up log4net from web.config, reads the SSO endpoint,
 * and, when a key container name is configured, builds the application identity that signs calls
 * to that service. The results sit in static fields that the pages read through the static
 * properties. If the KeyContainer setting is empty or construction throws, SSOApp stays null, so
 * every caller must check for null.
 */
using System;
using System.Configuration;
using System.Web;
using Wellato.SSO;
using SSO2Rest.ServiceModel;
using ServiceStack;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;
using System.Configuration.Provider;

namespace PromptAdmin.UI
{
  /// <summary>
  /// Supplies the fixed application id that the pages send as ApplicationId and ExtProfileSource in
  /// SSO requests.
  /// </summary>
  sealed class EngageAdminUIApp : BaseApp
  {
    public override string Id
    {
      get
      {
        return "EngageAdminUI";
      }
    }

    public EngageAdminUIApp(string keyContainerName) : base(keyContainerName) { }
  }

  public class Global : HttpApplication
  {
    private static BaseApp ssoApp = null;
    private static ILog log = null;
    private static string ssoEndpoint;

    public static string SSOEndpoint { get { return ssoEndpoint; } }
    internal static BaseApp SSOApp { get { return ssoApp; } }
    internal static ILog Log { get { return log; } }

    void Application_Start(object sender, EventArgs e)
    {
      log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
      XmlConfigurator.Configure(new FileInfo(Path.Combine(HttpRuntime.AppDomainAppPath, "web.config")));

      ssoEndpoint = System.Configuration.ConfigurationManager.AppSettings["SSOEndpoint"];

      string keyContainerName = System.Configuration.ConfigurationManager.AppSettings["KeyContainer"];
      if (!string.IsNullOrEmpty(keyContainerName))
      {
        try
        {
          ssoApp = new EngageAdminUIApp(keyContainerName);
        }
        catch (Exception ex)
        {
          Log.Error("Could not intialize SSO base", ex);
        }
      }
    }
  }
}
