/*
 * Hosts the upload and inventory service inside the DCI application framework: the constructor
 * reads settings, init() builds the mailbox, and start() opens the MAE client and then blocks in a
 * heartbeat loop until the task is stopped. An upload runs in steps: uploadEAR inserts item, order
 * and inventory rows with owner 0, onDataArrived writes the file bytes to disk, and then either
 * commitEAR sets the owner and order status 4 or cancelEAR deletes the three rows. Every public
 * database method takes a fresh IDCIDBAccess for the BuiltIn connection from the Spring context
 * and releases it in a finally block. startPackage and stopPackage turn an inventory row into a
 * file URL and pass a command to the MAE server through commandMAE, which serialises calls and
 * waits on areCommandDone until maecs_onCommand stores the reply.
 */
using System;
using System.Web;
using System.Web.Services.Protocols;
using System.Security.Principal;
using System.Reflection;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Threading;

using vs.com.dalbero.easbg.easbu.dci.ped.impl;
using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.dalbero.easbg.easbu.dci.wse.SessionManage;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;
using vs.com.galretro.pam.basic.mbox.itf;
using vs.com.galretro.pam.basic.upload.itf;
using vs.com.dalbero.gdsbg.easbu.dci.post.net;

using Spring.Context;
using Spring.Context.Support;
using Spring.Objects.Factory;
using vs.com.dalbero.gdsbg.easbu.dci.ped.reflection.wrapper;

namespace vs.com.galretro.pam.basic.upload
{
    // Application Entry Point
    public class EntryPoint : DCIApplicationBase, IUpload, IInventory
    {
        #region The mechanism of the initilization for derived DCIApplicationBase.
        private string m_sMAEAddress;
        public string ImageBookURL
        {
            // Read from the global parameter map on every access; the as-cast gives null when the
            // stored value is not a string.
            get { return this.ConfigInfo.GlobalParamMap["ImageBookURL"] as string; }
        }

        /// <summary>
        /// Set once in init(); stays null when no MailAppID object exists or its creation fails,
        /// and login then skips posting the sign-in message.
        /// </summary>
        private IMailBox m_imb = null;
        /// <summary>
        /// Folder under conf/&lt;ApplicationName&gt;/ where onDataArrived writes files and which
        /// the start/stop URLs point into; it is concatenated straight onto the file name, so it
        /// must carry its own trailing separator, and null or empty turns file writing off.
        /// </summary>
        private string m_sUploadedSubFolder;

        /// <summary>
        /// Spring context from which the mailbox and each IDCIDBAccess instance are resolved by
        /// name.
        /// </summary>
        private IApplicationContext m_ctx;

        private Boolean m_IsMyConsoleMessageShown = false;
        /// <summary>
        /// Created in start() and set back to null in stop(); commandMAE calls through it, so
        /// commands only work while start() is running.
        /// </summary>
        private MAEClientStub m_maecs = null;

        /// <summary>
        /// MAEServer端的回應資訊。
        /// </summary>
        private AutoResetEvent areCommandDone = new AutoResetEvent(false);
        /// <summary>
        /// Written on the client's callback by maecs_onCommand and read by commandMAE once
        /// areCommandDone has been signalled.
        /// </summary>
        private string m_sMAEResponse;

        /// <summary>
        /// Reads configuration into fields and attaches a status handler that detaches itself the
        /// first time the status reaches Started.
        /// </summary>
        public EntryPoint(IDCIConfiguration idcic, IDCILog idcil) : base(idcic, idcil)
        {
            m_ctx = ContextRegistry.GetContext();
            m_sMAEAddress = m_idcic.GlobalParamMap["MAEServer.Address"] as string;
            m_sUploadedSubFolder = m_idcic.GlobalParamMap["UploadedSubFolder"] as string;
            this.m_IsMyConsoleMessageShown = false;
            if (m_idcic.compareGlobalParam<Int32>("IsMyConsoleMessageShown", 1, -1) == 0)
                this.m_IsMyConsoleMessageShown = true; //Console模式與Services模式在此控制,

            // Declared as null first so the lambda can refer to its own variable when removing
            // itself from OnStatusCompleted.
            PAMAppEventHandler dciaehAllStarted = null;
            dciaehAllStarted = (idcitChild, ddsasChild) =>
            {
                if (ddsasChild == DDSAppStatus.Started)
                    this.OnStatusCompleted -= dciaehAllStarted;
            };
            this.OnStatusCompleted += dciaehAllStarted;
        }


        /// <summary>
        /// The application initialization work should be done within this method.
        /// </summary>
        /// <returns>the flag that indicates success or failure.</returns>
        public override bool init()
        {
            // The base class runs first; reading the IMailBox property then builds the mailbox
            // once and keeps it for login.
            base.init();
            m_imb = this.IMailBox;
            Console.Out.WriteLine("{0}: init() is called.", System.Reflection.Assembly.GetExecutingAssembly().FullName);

            return true;
        }


        /// <summary>
        /// The application startup work is done within this method.
        /// </summary>
        /// <returns>the flag that indicates success or failure.</returns>
        public override bool start()
        {
            base.start();
            Console.Out.WriteLine("{0}: start() is called.", System.Reflection.Assembly.GetExecutingAssembly().FullName);

            // The reply handler is attached before start() so replies are routed to
            // maecs_onCommand from the start; a failed start aborts startup with an HTTP 500
            // exception.
            m_maecs = new MAEClientStub("MAE", "admin", "admin");
            m_maecs.onCommand += new CommandHandler(maecs_onCommand);
            if (!m_maecs.start(@"<credential-is-not-requires>"))
                throw new HttpException(500, "MAEClientStub.start() is failed !");

            // start() does not return until IsStopped is set: it sends a heartbeat every 3
            // seconds, and a heartbeat failure is only logged at level 5, so the loop keeps going.
            while (!this.IsStopped)
            {
                try { this.DCIProcessLife.onHeartBeating(); } catch (Exception ex) { log(5, "upload\\EntryPoint.start(): failed.\n" + ex); }
                System.Threading.Thread.Sleep(3000);
            }
            Console.Out.WriteLine(@"upload\EntryPoint.start(): down.");

            return true;
        }


        /// <summary>
        /// The application stop work is done within this method.
        /// </summary>
        public override void stop()
        {
            // Makes stop() run once; later calls return at once. The MAE client is stopped before
            // base.stop().
            if (this.IsTaskDisposing) return;
            this.IsTaskDisposing = true;
            
            if (m_maecs != null)
            {
                m_maecs.stop();
                m_maecs = null;
            }

            base.stop();
        }
        #endregion

        #region PAM之通用接口的實作 (utility)
        /// <summary>
        /// Builds a new mailbox on each read: returns null when the context has no object named by
        /// the MailAppID setting or its creation throws ObjectCreationException; otherwise it gives
        /// the mailbox a BuiltIn database access wrapped by SpringApplicationContextProxy.
        /// </summary>
        private IMailBox IMailBox
        {
            get
            {
                string sMailApp = m_idcic.GlobalParamMap["MailAppID"] as string;

                if (!m_ctx.ContainsObject(sMailApp))
                    return null;
                else
                    try
                    {
                        IMailBox imb = m_ctx[sMailApp] as IMailBox;
                        IDCIDBAccess idda = m_ctx.GetObject("IDCIDBAccess", new object[] { m_idcic.DBConnInfoMap["BuiltIn"] }) as IDCIDBAccess;
                        imb.DBConn = SpringApplicationContextProxy.NewInstance(idda, typeof(IDCIDBAccess)) as IDCIDBAccess;
                        return imb;
                    }
                    catch (ObjectCreationException)
                    {
                        return null;
                    }
            }
        }
        #endregion


        #region PAM之特定接口的實作. (IUpload之所有操作)
        /// <summary>
        /// 登入系統後，取得的資料維護在SessionEntity.
        /// </summary>
        /// <param name="sDomain">域優先, 如果為空則用account登入.</param>
        /// <param name="sUserName">使用者名稱</param>
        /// <param name="sToken">密碼</param>
        /// <returns></returns>
        public SessionEntity login(string sClientIP, string sDomain, string sUserName, string sToken, SessionFactory sf)
        {
            ///--------------------------------------------
            /// 下面這部分是建立SessionEntity, 包括Sid.
            SessionEntity se = sf.createSessionEntityByToken(sClientIP, sDomain, sUserName, sToken);

            ///--------------------------------------------
            /// 開始它...
            IDCIDBAccess idda = m_ctx.GetObject("IDCIDBAccess", new object[] { m_idcic.DBConnInfoMap["BuiltIn"] }) as IDCIDBAccess;

            // The session entity already exists at this point; the query only adds user and
            // company ids to it. With no domain it matches users of companies whose auth_domain is
            // NULL; with a domain it matches that domain, e.g. domain "corp" and user "alice" bind
            // both :Domain and :Account.
            try
            {
                string s = string.Format(@"
SELECT us.rec_id user_id, cm.[rec_id] company_id 
FROM c_company cm, c_user us
WHERE 1=1
AND cm.[rec_id] = us.[company_id]
AND {0}
",
 (string.IsNullOrEmpty(sDomain) ? @"(cm.[auth_domain] is NULL AND us.[account] = :Account)" : @"(cm.[auth_domain] = :Domain AND us.[account] = :Account)")
);
                idda.clearParameters();
                if (!string.IsNullOrEmpty(sDomain))
                    idda.addParameter("Domain", DbType.String, sDomain);
                idda.addParameter("Account", DbType.String, sUserName);
                DataSet ds = idda.executeQuery(s);
                // The ids are stored only when exactly one row matches; zero or several matches
                // leave them unset, and the sign-in message is posted only when UserRecID is
                // non-null and a mailbox exists.
                if (ds.Tables.Count != 0 && ds.Tables[0].Rows.Count == 1)
                {
                    se["UserRecID"] = ds.Tables[0].Rows[0]["user_id"];
                    se["CompanyRecID"] = ds.Tables[0].Rows[0]["company_id"];
                }

                //登入系統
                if (m_imb != null && se["UserRecID"] != null)
                    m_imb.putMessage(se, (int)(Int64)se["UserRecID"], @"登入系統", @"用戶登入系統", -1);
            }
            finally
            {
                // Runs even when the query throws, so the database access is always released.
                if (idda != null) { idda.release(); idda = null; }
            }

            return se;
        }


        /// <summary>
        /// 上傳檔案時取消, 取消或失敗都需要清除資料庫記錄.
        /// </summary>
        public void cancelEAR(string sAccount, int InvRecID)
        {
            string sDomain = null;
            int idx = sAccount.IndexOf('\\');
            if (idx != -1)
            {
                sDomain = sAccount.Substring(0, idx);
                sAccount = sAccount.Substring(idx + 1);
            }

            IDCIDBAccess idda = m_ctx.GetObject("IDCIDBAccess", new object[] { m_idcic.DBConnInfoMap["BuiltIn"] }) as IDCIDBAccess;

            try
            {
                string s = string.Format(@"
SELECT us.rec_id
FROM c_company cm, c_user us
WHERE 1=1
AND cm.[rec_id] = us.[company_id]
AND {0}
",
 (string.IsNullOrEmpty(sDomain) ? @"(cm.[auth_domain] is NULL AND us.[account] = :Account)" : @"(cm.[auth_domain] = :Domain AND us.[account] = :Account)")
);
                idda.clearParameters();
                if (!string.IsNullOrEmpty(sDomain))
                    idda.addParameter("Domain", DbType.String, sDomain);
                idda.addParameter("Account", DbType.String, sAccount);
                // The cast needs the scalar to be a boxed Int64; any other value throws.
                int UserRecID = (int)(Int64)idda.executeScalar(s);

                //尋找ItemRecID & OrderRecID...
                s = string.Format(@"
SELECT inv.item_id, inv.order_id
FROM c_inventory inv
WHERE 1=1
AND inv.[rec_id] = :rec_id
");
                idda.clearParameters();
                idda.addParameter("rec_id", DbType.Int16, InvRecID);
                // Rows[0] throws when no inventory row has this id, so nothing is deleted in that
                // case.
                DataTable dt = idda.executeQuery(s).Tables[0];
                int ItemRecID = (int)(Int64)dt.Rows[0]["item_id"];
                int OrderRecID = (int)(Int64)dt.Rows[0]["order_id"];

                // Deletes the item, then the order, then the inventory row: the three rows that
                // uploadEAR created for this upload.
                s = string.Format(@"
DELETE FROM c_item WHERE rec_id=:rec_id
");
                idda.clearParameters();
                idda.addParameter("rec_id", DbType.Int16, ItemRecID);
                idda.executeUpdate(s);

                s = string.Format(@"
DELETE FROM c_order WHERE rec_id=:rec_id
");
                idda.clearParameters();
                idda.addParameter("rec_id", DbType.Int16, OrderRecID);
                idda.executeUpdate(s);

                s = string.Format(@"
DELETE FROM c_inventory WHERE rec_id=:rec_id
");
                idda.clearParameters();
                idda.addParameter("rec_id", DbType.Int16, InvRecID);
                idda.executeUpdate(s);
            }
            finally
            {
                if (idda != null) { idda.release(); idda = null; }
            }
        }
        /// <summary>
        /// 上傳檔案時成功, 此後item資訊才能被他人看見.
        /// </summary>
        public void commitEAR(string sAccount, int InvRecID)
        {
            // Same account split as cancelEAR: text before the first backslash is the domain.
            string sDomain = null;
            int idx = sAccount.IndexOf('\\');
            if (idx != -1)
            {
                sDomain = sAccount.Substring(0, idx);
                sAccount = sAccount.Substring(idx + 1);
            }

            IDCIDBAccess idda = m_ctx.GetObject("IDCIDBAccess", new object[] { m_idcic.DBConnInfoMap["BuiltIn"] }) as IDCIDBAccess;

            try
            {
                string s = string.Format(@"
SELECT us.rec_id
FROM c_company cm, c_user us
WHERE 1=1
AND cm.[rec_id] = us.[company_id]
AND {0}
",
 (string.IsNullOrEmpty(sDomain) ? @"(cm.[auth_domain] is NULL AND us.[account] = :Account)" : @"(cm.[auth_domain] = :Domain AND us.[account] = :Account)")
);
                idda.clearParameters();
                if (!string.IsNullOrEmpty(sDomain))
                    idda.addParameter("Domain", DbType.String, sDomain);
                idda.addParameter("Account", DbType.String, sAccount);
                int UserRecID = (int)(Int64)idda.executeScalar(s);

                //尋找ItemRecID & OrderRecID...
                s = string.Format(@"
SELECT inv.item_id, inv.order_id
FROM c_inventory inv
WHERE 1=1
AND inv.[rec_id] = :rec_id
");
                idda.clearParameters();
                idda.addParameter("rec_id", DbType.Int16, InvRecID);
                // Throws when the inventory id has no row, before any update runs.
                DataTable dt = idda.executeQuery(s).Tables[0];
                int ItemRecID = (int)(Int64)dt.Rows[0]["item_id"];
                int OrderRecID = (int)(Int64)dt.Rows[0]["order_id"];

                //Item Commit
                s = string.Format(@"
UPDATE c_item 
SET creator_id=:creator_id
WHERE rec_id=:rec_id
");
                // Gives the item its real owner in place of the 0 set by uploadEAR;
                // getInventoryList joins the item's creator_id to c_user, so an item lists only
                // when that id matches a user row.
                idda.clearParameters();
                idda.addParameter("creator_id", DbType.Int16, UserRecID);
                idda.addParameter("rec_id", DbType.Int16, ItemRecID);
                idda.executeUpdate(s);

                //訂單完成
                s = string.Format(@"
UPDATE c_order 
SET status=:status
WHERE rec_id=:rec_id
");
                idda.clearParameters();
                // Status 4 is the value getInventoryList shows as 完成.
                idda.addParameter("status", DbType.Int16, 4);
                idda.addParameter("rec_id", DbType.Int16, OrderRecID);
                idda.executeUpdate(s);

                //庫存空間取得
                s = string.Format(@"
UPDATE c_inventory 
SET creator_id=:creator_id
WHERE rec_id=:rec_id
");
                idda.clearParameters();
                // Sets the inventory owner, which getInventoryList filters on through
                // inv.creator_id.
                idda.addParameter("creator_id", DbType.Int16, UserRecID);
                idda.addParameter("rec_id", DbType.Int16, InvRecID);
                idda.executeUpdate(s);
            }
            finally
            {
                if (idda != null) { idda.release(); idda = null; }
            }
        }
        /// <summary>
        /// 上傳檔案前執行的動作, 比如需要登記資料庫.
        /// </summary>
        public int uploadEAR(string sAccount, string sItemCategory, string sItemName, string sItemDescription, string sItemVer, string sItemFeeType, string sItemFee, string sOrgFilename, out int ItemRecID)
        {
            // Same account split as cancelEAR and commitEAR.
            string sDomain = null;
            int idx = sAccount.IndexOf('\\');
            if (idx != -1)
            {
                sDomain = sAccount.Substring(0, idx);
                sAccount = sAccount.Substring(idx + 1);
            }

            IDCIDBAccess idda = m_ctx.GetObject("IDCIDBAccess", new object[] { m_idcic.DBConnInfoMap["BuiltIn"] }) as IDCIDBAccess;

            try
            {
                string s = string.Format(@"
SELECT us.rec_id
FROM c_company cm, c_user us
WHERE 1=1
AND cm.[rec_id] = us.[company_id]
AND {0}
",
 (string.IsNullOrEmpty(sDomain) ? @"(cm.[auth_domain] is NULL AND us.[account] = :Account)" : @"(cm.[auth_domain] = :Domain AND us.[account] = :Account)")
);
                idda.clearParameters();
                if (!string.IsNullOrEmpty(sDomain))
                    idda.addParameter("Domain", DbType.String, sDomain);
                idda.addParameter("Account", DbType.String, sAccount);
                // The user id is stored on the order at once, while the item and inventory rows
                // get owner 0 until commitEAR.
                int UserRecID = (int)(Int64)idda.executeScalar(s);

                s = string.Format(@"
INSERT INTO c_item (category_id,name,description,version,is_published,fee_type,fee,org_filename,creator_id) 
values (:category_id,:name,:description,:version,0,:fee_type,:fee,:org_filename,:creator_id)
");
                idda.clearParameters();
                // Int32.Parse throws FormatException on non-numeric category, fee type or fee; all
                // three are parsed before the first insert, so no row is written then.
                idda.addParameter("category_id", DbType.Int16, Int32.Parse(sItemCategory));
                idda.addParameter("name", DbType.String, sItemName);
                idda.addParameter("description", DbType.String, sItemDescription);
                idda.addParameter("version", DbType.String, sItemVer);
                idda.addParameter("fee_type", DbType.Int16, Int32.Parse(sItemFeeType));
                idda.addParameter("fee", DbType.Int16, Int32.Parse(sItemFee));
                idda.addParameter("org_filename", DbType.String, sOrgFilename);
                idda.addParameter("creator_id", DbType.Int16, 0); //登記取得擁有者時, 還不確定是否commit成功...
                idda.executeUpdate(s);
                // Each new row id is read with SQLite's last_insert_rowid(), which reports the
                // last insert on the same connection, so the read must use this same idda right
                // after its insert.
                idda.clearParameters();

                //std. sqlite
                ItemRecID = (Int32)(Int64)idda.executeScalar("SELECT last_insert_rowid()");

                s = string.Format(@"
INSERT INTO c_order (item_id,quantity,valid_time,status,creator_id) 
values (:item_id,:quantity,:valid_time,:status,:creator_id)
");
                idda.clearParameters();
                idda.addParameter("item_id", DbType.Int16, ItemRecID);
                idda.addParameter("quantity", DbType.Int16, 0);
                // valid_time is the current local time converted to UTC.
                idda.addParameter("valid_time", DbType.DateTime, TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, TimeZoneInfo.Utc.Id));
                // Status 1 is the value getInventoryList shows as 生效.
                idda.addParameter("status", DbType.Int16, 1);
                idda.addParameter("creator_id", DbType.Int16, UserRecID);
                idda.executeUpdate(s);
                idda.clearParameters();

                //std. sqlite
                int OrderRecID = (Int32)(Int64)idda.executeScalar("SELECT last_insert_rowid()");

                //登記產生新訂單取得的可用庫存空間...
                s = string.Format(@"
INSERT INTO c_inventory (item_id,order_id,quantity,valid_time,creator_id) 
values (:item_id,:order_id,:quantity,:valid_time,:creator_id)
");
                idda.clearParameters();
                idda.addParameter("item_id", DbType.Int16, ItemRecID);
                idda.addParameter("order_id", DbType.Int16, OrderRecID);
                idda.addParameter("quantity", DbType.Int16, 0);
                idda.addParameter("valid_time", DbType.DateTime, TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.Now, TimeZoneInfo.Utc.Id));
                idda.addParameter("creator_id", DbType.Int16, 0); //登記取得擁有者時, 還不確定是否commit成功...
                idda.executeUpdate(s);
                idda.clearParameters();

                //std. sqlite
                int InvRecID = (Int32)(Int64)idda.executeScalar("SELECT last_insert_rowid()");

                // Returns the inventory id that the caller later passes to commitEAR or cancelEAR;
                // the item id goes out through ItemRecID.
                return InvRecID;
            }
            finally
            {
                if (idda != null) { idda.release(); idda = null; }
            }
        }


        /// <summary>
        /// 上傳檔案時, 由WebService同步呼叫,
        /// </summary>
        /// <param name="sSrcName">伺服器端使用的檔名</param>
        /// <param name="stmSrc">檔案資料物件</param>
        public int onDataArrived(string sSrcName, Stream stmSrc)
        {
            // Returns the number of bytes copied; with no subfolder configured it reads nothing
            // and returns 0.
            int nTotal = 0;

            if (!string.IsNullOrEmpty(m_sUploadedSubFolder))
            {
                // Relative to the working directory, e.g. ApplicationName "upload", subfolder
                // "files/" and name "12_a.zip" give "conf/upload/files/12_a.zip".
                string DestFile = string.Format(@"conf/{0}/{1}{2}", this.ConfigInfo.ApplicationName, m_sUploadedSubFolder, sSrcName);
                // FileMode.Create replaces any existing file with the same name.
                FileStream fsDst = new System.IO.FileStream(DestFile, System.IO.FileMode.Create);
                try
                {
                    Int32 len;
                    byte[] buff = new byte[8192];
                    // Copies in 8 KB blocks until Read returns 0 at the end of the stream.
                    while ((len = stmSrc.Read(buff, 0, buff.Length)) != 0)
                    {
                        fsDst.Write(buff, 0, len);
                        nTotal += len;
                    }
                }
                finally
                {
                    // Closes the file even when reading the source throws.
                    fsDst.Close();
                }
            }

            return nTotal;
        }


        /// <summary>
        /// 執行啟動程式.
        /// </summary>
        public string stopPackage(SessionEntity se, string sStartCommand, int InvRecID)
        {
            // Finds the item id and original file name behind the inventory row, then sends the
            // caller's command with a URL to "<itemId>_<org_filename>" in the upload folder, e.g.
            // item 12 and "a.zip" give ".../12_a.zip".
            int nRecID = -1;
            string orgfilename = null;

            IDCIDBAccess idda = m_ctx.GetObject("IDCIDBAccess", new object[] { m_idcic.DBConnInfoMap["BuiltIn"] }) as IDCIDBAccess;
            try
            {
                string s = string.Format(@"
SELECT itm.rec_id, itm.org_filename
FROM c_inventory inv, c_item itm
WHERE 1=1
    AND inv.[item_id] = itm.rec_id
    AND inv.[rec_id] = :rec_id
");
                idda.clearParameters();
                idda.addParameter("rec_id", DbType.Int16, InvRecID);
                // Rows[0] throws when the inventory id has no matching item, so no command is
                // sent.
                DataRow dr = idda.executeQuery(s).Tables[0].Rows[0];
                nRecID = (Int32)(Int64)dr["rec_id"];
                orgfilename = dr["org_filename"] as string;
            }
            finally
            {
                if (idda != null) { idda.release(); idda = null; }
            }

            // Returns the MAE server's reply text, or throws TimeoutException from commandMAE.
            return commandMAE(sStartCommand, string.Format("http://127.0.0.1:9002/conf/{0}/{1}{2}_{3}", this.ConfigInfo.ApplicationName, m_sUploadedSubFolder, nRecID, orgfilename));
        }
        /// <summary>
        /// 執行啟動程式.
        /// </summary>
        /// <param name="sStartCommand">start_command(in db)</param>
        public string startPackage(SessionEntity se, string sStartCommand, int InvRecID)
        {
            // Same lookup and URL as stopPackage; only the command string supplied by the caller
            // differs.
            int nRecID = -1;
            string orgfilename = null;

            IDCIDBAccess idda = m_ctx.GetObject("IDCIDBAccess", new object[] { m_idcic.DBConnInfoMap["BuiltIn"] }) as IDCIDBAccess;
            try
            {
                string s = string.Format(@"
SELECT itm.rec_id, itm.org_filename
FROM c_inventory inv, c_item itm
WHERE 1=1
    AND inv.[item_id] = itm.rec_id
    AND inv.[rec_id] = :rec_id
");
                idda.clearParameters();
                idda.addParameter("rec_id", DbType.Int16, InvRecID);
                DataRow dr = idda.executeQuery(s).Tables[0].Rows[0];
                nRecID = (Int32)(Int64)dr["rec_id"];
                orgfilename = dr["org_filename"] as string;
            }
            finally
            {
                if (idda != null) { idda.release(); idda = null; }
            }
            
            
            // The URL matches the path onDataArrived wrote only when the upload was stored as
            // "<itemId>_<org_filename>".
            return commandMAE(sStartCommand, string.Format("http://127.0.0.1:9002/conf/{0}/{1}{2}_{3}", this.ConfigInfo.ApplicationName, m_sUploadedSubFolder, nRecID, orgfilename));
        }

        /// <summary>
        /// 送出命令給MAEServer, 一次一個, 等待它的回應.
        /// </summary>
        private string commandMAE(string sCommand, string sURL)
        {
            // The lock allows one command at a time, since areCommandDone and m_sMAEResponse hold
            // only one pending reply.
            lock (areCommandDone)
            {
                areCommandDone.Reset(); //逾時後才到的回應, 不得當作這次的回應
                m_maecs.command(1, sCommand, sURL);
                // Waits up to 30 seconds; on timeout it throws and the lock is released as the
                // exception leaves the block.
                if (!areCommandDone.WaitOne(30000))
                    throw new TimeoutException("MAEServer did not answer.");
                return m_sMAEResponse;
            }
        }

        /// <summary>
        /// Called by the MAE client when a reply arrives: keeps the first argument as the reply
        /// (null if it is not a string) and wakes the waiting commandMAE.
        /// </summary>
        private object maecs_onCommand(int CmdCode, params object[] aoArg)
        {
            Console.Out.WriteLine("CmdCode={0}, aoArg={1}", CmdCode, aoArg);

            m_sMAEResponse = aoArg[0] as string;

            areCommandDone.Set();
            return null;
        }
        #endregion


        #region PAM之特定接口的實作. (IInventory之所有操作)
        /// <summary>
        /// 取得符合條件的item_list.
        /// </summary>
        /// <param name="se">Session</param>
        /// <param name="RecID">-1表示不拿</param>
        /// <param name="CreatorID">-1表示不拿</param>
        /// <param name="ItemID">-1表示不拿</param>
        /// <param name="OrderID">-1表示不拿</param>
        public DataTable getInventoryList(SessionEntity se, int RecID, int CreatorID, int ItemID, int OrderID)
        {
            // A value of -1 leaves that filter out; rows with quantity -1 are always hidden.
            IDCIDBAccess idda = m_ctx.GetObject("IDCIDBAccess", new object[] { m_idcic.DBConnInfoMap["BuiltIn"] }) as IDCIDBAccess;

            try
            {
                string s = string.Format(@"
SELECT inv.rec_id inv_id, DATETIME(inv.[valid_time], 'localtime') inv_valid_time, inv.[quantity] inv_quantity,
       itm.[name] item_name, usr_itm.name creator_name, CASE WHEN itm.[creator_id]=:creator_id THEN 1 ELSE 0 END is_creator, itm.[is_published] is_published,
       cat.[name] item_category, 
       CASE WHEN odr.[status]=0 THEN '未生效' WHEN odr.[status]=1 THEN '生效' WHEN odr.[status]=2 THEN '暫停' WHEN odr.[status]=3 THEN '廢棄' WHEN odr.[status]=4 THEN '完成' ELSE '(n/a)' END order_status 
FROM c_inventory inv, c_item itm, c_order odr, c_item_category cat, c_user usr_itm
WHERE 1=1
AND inv.item_id=itm.rec_id
AND inv.order_id=odr.rec_id
AND itm.[category_id] = cat.[rec_id]
AND itm.[creator_id] = usr_itm.[rec_id]
AND inv.quantity <> -1
");

                if (RecID != -1)
                {
                    s += "AND inv.rec_id = :rec_id ";
                    idda.addParameter("rec_id", DbType.Int16, RecID);
                }
                // :creator_id is always bound because the SELECT uses it for is_creator; an
                // explicit CreatorID wins over the session user, e.g. CreatorID -1 with session
                // user 7 filters on 7 and marks items created by 7.
                if (CreatorID != -1 || se["UserRecID"] != null) //如果參數加入過, 會導致DataRow error
                {
                    s += "AND inv.creator_id = :creator_id ";
                    idda.addParameter("creator_id", DbType.Int16, CreatorID == -1 ? (Int32)(Int64)se["UserRecID"] : CreatorID);
                }
                else
                    idda.addParameter("creator_id", DbType.Int16, -1); //如果沒有登入系統, 則傳送-1, 表示該canDowload是沒有登入物件.
                if (ItemID != -1)
                {
                    s += "AND inv.item_id = :item_id ";
                    idda.addParameter("item_id", DbType.Int16, ItemID);
                }
                if (OrderID != -1)
                {
                    s += "AND inv.order_id = :order_id ";
                    idda.addParameter("order_id", DbType.Int16, OrderID);
                }
                // Newest inventory rows first.
                s += "ORDER BY inv.created_time DESC ";
                DataTable dt = idda.executeQuery(s).Tables[0];
                dt.TableName = "InventoryList";
                return dt;
            }
            finally
            {
                if (idda != null) { idda.release(); idda = null; }
            }
        }

        /// <summary>
        /// 刪除庫存空間.
        /// </summary>
        public int deleteInventory(SessionEntity se, int RecID)
        {
            // Nothing is deleted: the item and inventory rows keep existing with owner -1.
            IDCIDBAccess idda = m_ctx.GetObject("IDCIDBAccess", new object[] { m_idcic.DBConnInfoMap["BuiltIn"] }) as IDCIDBAccess;

            try
            {
                //尋找ItemRecID
                string s = string.Format(@"
SELECT inv.item_id
FROM c_inventory inv
WHERE inv.[rec_id] = :rec_id
");
                idda.clearParameters();
                idda.addParameter("rec_id", DbType.Int16, RecID);
                int ItemRecID = (int)(Int64)idda.executeScalar(s);

                //取消item的擁有權...
                s = string.Format(@"
UPDATE c_item 
SET creator_id=:creator_id
WHERE rec_id=:rec_id
");
                idda.clearParameters();
                idda.addParameter("creator_id", DbType.Int16, -1);
                idda.addParameter("rec_id", DbType.Int16, ItemRecID);
                idda.executeUpdate(s);

                //取消inventory的擁有權...
                s = string.Format(@"
UPDATE c_inventory 
SET creator_id=:creator_id
WHERE rec_id=:rec_id
");
                idda.clearParameters();
                idda.addParameter("creator_id", DbType.Int16, -1);
                idda.addParameter("rec_id", DbType.Int16, RecID);
                idda.executeUpdate(s);

                return idda.executeUpdate(s);
            }
            finally
            {
                if (idda != null) { idda.release(); idda = null; }
            }
        }
        #endregion
    }
}
