/*
 * Code-behind for a page with an empty Page_Load, so it adds no server-side behavior.
 */
using Wellato.ProfileLib;
using ServiceStack;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Engage
{
    public partial class Profile : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }
    }
}
