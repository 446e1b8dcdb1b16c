/*
 * Handles a two-step file upload over HTTP. A first post without hfIsConfirmed records each file's
 * form details through the upload object, sends a mailbox notice, streams the file's bytes to the
 * upload object, and answers with an HTML form. That form posts back to this handler with the
 * domain, token and comma-joined record ids. The second post then commits or cancels each of those
 * records. Every request is checked against the domain and token first, and the upload and mailbox
 * objects are looked up by name from the shared application container.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlClient;
using vs.com.galretro.pam.basic.mbox.itf;
using vs.com.galretro.pam.basic.upload.itf;


namespace vs.com.galretro.dds3.basic.upload
{
    [WebService(Namespace = "http://dds3.example/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class UploadFile : System.Web.IHttpHandler
    {
        /// <summary>
        /// Authentication runs before the branch, so both the first post and the confirmation post
        /// must carry a domain and token that the session check accepts.
        /// </summary>
        public void ProcessRequest(System.Web.HttpContext hc)
        {
            // On the confirmation post these values come from the hidden fields written into the
            // response form below, not from the user's original form.
            string domain = hc.Request.Params["hfDomain"];
            string token = hc.Request.Params["hfToken"];
            string isConfirmed = hc.Request.Params["hfIsConfirmed"];

            //檢查用戶授權身份(Token)，是否為WEB-SERVICE的合法使用者?
            vs.com.dalbero.easbg.easbu.dci.wse.SessionManage.SessionEntity session =
            vs.com.dalbero.easbg.easbu.dci.wse.SessionManage.SessionAuthentication.getInstance().checkAuthentication(domain, token, null);

            // session.Account is passed as the owner to uploadEAR, cancelEAR and commitEAR, so
            // both steps act for the same account.
            Console.WriteLine("UploadFile.ashx\\ProcessRequest(): account={0}", session.Account);

            //取得SPRING-IOC容器
            Spring.Context.IApplicationContext ctx = vs.com.dalbero.easbg.easbu.dci.wse.HttpListenerWrapper.SpringContext;

            //取得對應的SPRING物件
            vs.com.galretro.pam.basic.upload.itf.IUpload upload = ctx.GetObject("UploadApp") as vs.com.galretro.pam.basic.upload.itf.IUpload;

            //取得對應的SPRING物件
            vs.com.galretro.pam.basic.mbox.itf.IMailBox mailbox = ctx.GetObject("MailBoxApp") as vs.com.galretro.pam.basic.mbox.itf.IMailBox;

            //取得每次在服務器端，資料已暫存成功的追蹤碼
            List<int> invrecid = new List<int>();

            // A missing field means the first post. Any other value means confirmation, though
            // only "0" and "1" lead to an action on the ids.
            if (isConfirmed == null)
            {
                // Sums the byte counts returned by onDataArrived. It is shown as total / 1024
                // using integer division, so 3000 bytes displays as 2 KB.
                int total = 0;

                for (int i = 0; i < hc.Request.Files.Count; i++)
                {
                    HttpPostedFile uploadFile = hc.Request.Files[i];
                    // File inputs left empty arrive with an empty FileName and are skipped, so
                    // they get no record id.
                    if (string.IsNullOrEmpty(uploadFile.FileName)) continue;

                    //client filename, ＮＯ文件路徑
                    string filename = new FileInfo(uploadFile.FileName).Name;

                    //--------------------------------------
                    //將資料暫存于【文件通道DB】
                    //--------------------------------------

                    int itemRecID = -1;

                    int newInvRecID = upload.uploadEAR(
                        session.Account,
                        hc.Request.Params["selCategory"],
                        hc.Request.Params["tbName"],
                        hc.Request.Params["taDescription"],
                        string.Format("{0}.{1}.{2}.{3}", 
                        hc.Request.Params["tbVer1"], 
                        hc.Request.Params["tbVer2"], 
                        hc.Request.Params["tbVer3"], 
                        hc.Request.Params["tbVer4"]),
                        hc.Request.Params["selFeeType"], 
                        hc.Request.Params["tbFee"], 
                        filename, 
                        out itemRecID);

                    invrecid.Add(newInvRecID);

                    //--------------------------------------
                    //信息機制將資料暫存成功通知
                    //--------------------------------------
                    mailbox.putMessage(
                        null,
                        (int)(long)session["UserRecID"],
                        "模組上傳成功通知",
                        string.Format("type={0}, name={1}, description={2}", hc.Request.Params["selCategory"], hc.Request.Params["tbName"], hc.Request.Params["taDescription"]),
                        0);




                    //--------------------------------------
                    //將文件資料暫存于服務器端 ... upload文件通道，InputStream屬性
                    //--------------------------------------
                    if (upload != null)
                    {

                        // The storage key prefixes the item id, for example 42 and a.ear give
                        // "42_a.ear". This keeps files with the same client name apart.
                        total += upload.onDataArrived(string.Format("{0}_{1}", itemRecID, filename), uploadFile.InputStream);
                    }
                }

                hc.Response.ContentType = "text/html; charset=utf-8";
                // The form posts back here with hfIsConfirmed set to 1. The cancel button sets it
                // to 0 before submitting, which selects cancelEAR over commitEAR for every id in
                // hfInvRecID.
                hc.Response.Write(string.Format(@"
<form name=form1 action=UploadFile.ashx>
    <BR/> 
    上傳完畢:
    <BR/> 所有傳輸資料量 = {0}(KB)
    <BR/> cwd = {1}
    <BR/> context.Request.PhysicalPath = {2}
    <BR/> context.Request.PhysicalApplicationPath = {3}

    <BR/> <BR/> <BR/> <BR/> 
    <IFRAME id='frame1' scrolling='auto' Height='400px' Width='100%' src='{4}'></IFRAME>

    <input type=hidden id=hfDomain name=hfDomain value='{5}'/>
    <input type=hidden id=hfToken name=hfToken value='{6}'/>

    <input type=hidden id=hfInvRecID name=hfInvRecID value='{7}'/>

    <input type=hidden id=hfIsConfirmed name=hfIsConfirmed value='1'/>

    <BR/> <BR/> 
    <input type=button value=cancel onclick=""document.getElementById('hfIsConfirmed').value='0';form1.submit();""/>&nbsp&nbsp&nbsp<input type=button value=continue... onclick=""form1.submit();""/>
</form>
",
                    total / 1024,
                    System.IO.Directory.GetCurrentDirectory(),
                    hc.Request.PhysicalPath,
                    hc.Request.PhysicalApplicationPath,
                    upload.ImageBookURL,
                    domain,
                    token,
                    string.Join(",", invrecid.ToArray())));
            }
            else
            {
                // RemoveEmptyEntries turns an empty list, such as after a post with no files, into
                // no ids. "7,8" gives 7 and 8.
                string[] invrecids = hc.Request.Params["hfInvRecID"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string id in invrecids)
                {
                    // A non-numeric entry throws from int.Parse, and the ids after it are left
                    // untouched.
                    int invrecid1 = int.Parse(id);
                    if (isConfirmed == "0")
                    {
                        upload.cancelEAR(session.Account, invrecid1);
                    }
                    else if (isConfirmed == "1")
                    {
                        upload.commitEAR(session.Account, invrecid1);
                    }
                }
            }
        }

        //是否繼續還可以再處理其他請求
        public bool IsReusable
        {
            // Returning false tells ASP.NET not to reuse this handler instance for another
            // request.
            get { return false; }
        }
    }
}
