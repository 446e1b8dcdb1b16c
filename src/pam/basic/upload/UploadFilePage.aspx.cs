/*
 * On the first load, passes the request's Domain and Token to the session check and copies both
 * into hidden fields so they go back with later postbacks.
 */
using System;
using System.Web;
using vs.com.dalbero.easbg.easbu.dci.wse.SessionManage;

namespace vs.com.galretro.pam.basic.upload
{
    public partial class UploadFilePage : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Postbacks skip this, since the hidden fields already hold the values.
            if (!IsPostBack)
            {
                string sDomain = Request.Params["Domain"];
                string sToken = Request.Params["Token"];
                #region 試著做登入動作
                ///--------------------------------------------
                /// 自動登入, 任意設備登入.
                SessionAuthentication.getInstance().checkAuthentication(sDomain, sToken);

                ///--------------------------------------------
                Console.Out.WriteLine("UploadFile.aspx\\UploadFilePage.Page_Load(): session is existed: domain={0}", sDomain);
                    
                hfDomain.Value = sDomain;
                hfToken.Value = sToken;
                #endregion
            }
        }
    }
}
