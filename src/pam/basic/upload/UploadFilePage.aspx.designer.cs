namespace vs.com.galretro.pam.basic.upload
{
    public partial class UploadFilePage
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.HiddenField hfDomain;
        protected global::System.Web.UI.WebControls.HiddenField hfToken;
    }
}
