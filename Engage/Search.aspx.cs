/*
 * Code-behind for a page with an empty Page_Load that retypes Master as SiteMaster, so its members
 * can be reached without a cast.
 */
using ServiceStack;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Engage
{
    public partial class Search : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
         
        }

        public new SiteMaster Master
        {
            get { return (SiteMaster)base.Master; }
        }
    }
}
