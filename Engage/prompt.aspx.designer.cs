namespace Engage
{
    public partial class Prompt
    {
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden promptFormKey;
    }
}
