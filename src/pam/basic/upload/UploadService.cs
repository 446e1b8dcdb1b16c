/*
 * Exposes inventory operations as SOAP web methods that authenticate the caller from the DCI SOAP
 * header and hand the resulting session to an IInventory looked up from a shared context. A
 * session timeout sets HTTP 401. Every other failure yields an empty string or zero instead of a
 * SOAP fault.
 */
using vs.com.dalbero.easbg.easbu.dci.wse;
using vs.com.dalbero.easbg.easbu.dci.wse.SessionManage;
using vs.com.galretro.pam.basic.upload.itf;
using System;
using System.Web;
using System.Web.Services;
using System.Data;
using vs.com.dalbero.gdsbg.easbu.dci.ped.helper;

namespace vs.com.galretro.pam.basic.upload
{
    [WebService(Namespace = "http://dds3.galretro.net/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class WebService_IInventory : WebService
    {
        #region Properties
        /// <summary>
        /// Looked up again on every access. The as cast gives null when the entry is not an
        /// IInventory, and the call that then fails is absorbed by each method's general catch.
        /// </summary>
        public IInventory IInventory =>
            HttpListenerWrapper.SpringContext["UploadApp"] as IInventory;

        /// <summary>
        /// The SOAP runtime fills this from the incoming header named in each SoapHeader attribute
        /// before the method body runs.
        /// </summary>
        public vs.com.dalbero.easbg.easbu.dci.wse.SessionManage.DCISoapHeader DCISoapHeaderNode { get; set; }

        #endregion

        #region DCI WebMethod
        [WebMethod]
        [System.Web.Services.Protocols.SoapHeader("DCISoapHeaderNode", Direction = System.Web.Services.Protocols.SoapHeaderDirection.In)]
        public string startPackage(string sStartCommand, int InvRecID)
        {
            try
            {
                SessionEntity se = SessionAuthentication.getInstance().checkAuthentication(this.DCISoapHeaderNode, null);

                // A null session means the header did not authenticate, so control falls through
                // to the default return.
                if (se != null)
                {
                    return IInventory.startPackage(se, sStartCommand, InvRecID);
                }
            }
            catch (SessionTimeoutException) { HttpContext.Current.Response.StatusCode = 401; }
            catch (Exception)
            {
            }

            // Also reached after a timeout, so the 401 response still carries an empty string.
            return "";
        }

        [WebMethod]
        [System.Web.Services.Protocols.SoapHeader("DCISoapHeaderNode", Direction = System.Web.Services.Protocols.SoapHeaderDirection.In)]
        public int deleteInventory(int RecID)
        {
            try
            {
                SessionEntity se = SessionAuthentication.getInstance().checkAuthentication(this.DCISoapHeaderNode, null);

                if (se != null)
                {
                    return IInventory.deleteInventory(se, RecID);
                }
            }
            catch (SessionTimeoutException) { HttpContext.Current.Response.StatusCode = 401; }
            catch (Exception)
            {
            }

            // Zero is the failure result, so callers cannot tell it apart from a zero returned by
            // the implementation.
            return 0;
        }

        [WebMethod]
        [System.Web.Services.Protocols.SoapHeader("DCISoapHeaderNode", Direction = System.Web.Services.Protocols.SoapHeaderDirection.In)]
        public string getInventoryList(int RecID, int CreatorID, int ItemID, int OrderID)
        {
            try
            {
                SessionEntity se = SessionAuthentication.getInstance().checkAuthentication(this.DCISoapHeaderNode, null);

                if (se != null)
                {
                    DataSet ds = new DataSet("getInventoryList");

                    // Add throws if the table already belongs to another DataSet, and that ends in
                    // an empty string result.
                    ds.Tables.Add(IInventory.getInventoryList(se, RecID, CreatorID, ItemID, OrderID));

                    return JsonHelper.getInstance().Serialize(ds);
                }
            }
            catch (SessionTimeoutException) { HttpContext.Current.Response.StatusCode = 401; }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Carries no SoapHeader and skips authentication, returning the server's local time
        /// formatted as yyyyMMdd_HHmmss.
        /// </summary>
        [WebMethod]
        public string HelloWorld()
        {
            return DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }
        #endregion
    }
}
