namespace Engage
{
    public partial class Search
    {
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden promptFormKey;
    }
}
