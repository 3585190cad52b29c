namespace Engage
{
    public partial class SiteMaster
    {
        protected global::System.Web.UI.WebControls.ContentPlaceHolder headHolder;

        protected global::System.Web.UI.HtmlControls.HtmlForm mainForm;

        protected global::System.Web.UI.HtmlControls.HtmlInputHidden profileFormKey;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder bodyHolder;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder scriptHolder;
    }
}
