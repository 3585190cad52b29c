/*
 * Code-behind for a page with a single form and no work at load time.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace PromptAdmin.UI
{
  public partial class Identity : System.Web.UI.Page
  {
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected void Page_Load(object sender, EventArgs e)
    {
    }
  }
}
