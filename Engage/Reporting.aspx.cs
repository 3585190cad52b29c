/*
 * Code-behind for a page that does nothing on load and exposes the ProfileEndpoint setting, which
 * it reads from configuration on each access.
 */
using Wellato.ProfileLib;
using ServiceStack;
using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Engage
{
    public partial class Reporting : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected string ProfileEndpoint
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["ProfileEndpoint"]; }
        }
    }
}
