/*
 * Code-behind for the rules administration page. Each load computes the cookie domain the same way
 * the login page does and builds an SSO JSON client whose requests are always signed with Global's
 * application. PromptEndpoint and SSOEndpoint are read straight from app settings on every access.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Configuration;
using System.Linq;
using ServiceStack;
using Wellato.SSO;
using System.Net;
using SSO2Rest.ServiceModel;

namespace PromptAdmin.UI
{
  public partial class RulesAdmin : System.Web.UI.Page
  {
    private string domain;
    private JsonServiceClient sso;

    protected global::System.Web.UI.HtmlControls.HtmlAnchor idnLogOff;

    protected void Page_Load(object sender, EventArgs e)
    {
      // Calling GetPostBackEventReference makes ASP.NET emit its postback script, so client code
      // can post back to this page. The returned string itself is not needed.
      ClientScript.GetPostBackEventReference(this, String.Empty);

      domain = "." + String.Join(".", Request.Url.Host.Split('.').Reverse().Take(2).Reverse());
      sso = new JsonServiceClient(Global.SSOEndpoint);
      sso.RequestFilter = delegate(HttpWebRequest httpReq)
      {
        httpReq.Headers.Add(HttpRequestHeader.Authorization, CSSOAuth.CreateAuthHeader(Global.SSOApp));
      };
    }

    protected string PromptEndpoint
    {
      get { return ConfigurationManager.AppSettings["PromptEndpoint"]; }
    }

    public string SSOEndpoint
    {
      get { return ConfigurationManager.AppSettings["SSOEndpoint"]; }
    }

    public void OnSubmit(object sender, EventArgs e)
    {

    }

    private void DoLogin()
    {
    }

    private void DoUpdatePassword()
    {
    }
  }
}
