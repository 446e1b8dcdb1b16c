/*
 * Stores a message as one row of c_message. putMessage uses the connection set in DBConn, or else
 * asks the Spring context for an IDCIDBAccess built from the "BuiltIn" entry of the
 * configuration's DBConnInfoMap. It then binds five named parameters and runs one INSERT.
 */
using System.Data;
using Spring.Context.Support;
using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.dalbero.easbg.easbu.dci.wse.SessionManage;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;
using vs.com.galretro.pam.basic.mbox.itf;

namespace vs.com.galretro.pam.basic.mbox
{
    // 信箱: 每則訊息存於資料庫c_message.
    public class MailBox : IMailBox
    {
        private IDCIConfiguration m_idcic;

        /// <summary>
        /// 由使用者(如UploadApp)給定的連線; 沒有給定時, 每次自行建立並釋放.
        /// </summary>
        public IDCIDBAccess DBConn { get; set; }

        public MailBox(IDCIConfiguration idcic)
        {
            m_idcic = idcic;
        }

        /// <param name="se">寄件者的Session, 可為null.</param>
        /// <param name="userRecID">收件者c_user.rec_id</param>
        public void putMessage(SessionEntity se, int userRecID, string sSubject, string sContent, int nType)
        {
            IDCIDBAccess idda = DBConn ?? ContextRegistry.GetContext().GetObject("IDCIDBAccess", new object[] { m_idcic.DBConnInfoMap["BuiltIn"] }) as IDCIDBAccess;

            try
            {
                // Parameters are held on the connection object from clearParameters until
                // executeUpdate, so callers that share one DBConn take turns here.
                lock (idda)
                {
                    idda.clearParameters();
                    idda.addParameter("user_id", DbType.Int32, userRecID);
                    // With no sender session, sender_id is stored as null.
                    idda.addParameter("sender_id", DbType.Int32, se == null ? null : se["UserRecID"]);
                    idda.addParameter("subject", DbType.String, sSubject);
                    idda.addParameter("content", DbType.String, sContent);
                    idda.addParameter("type", DbType.Int32, nType);
                    idda.executeUpdate(@"
INSERT INTO c_message (user_id,sender_id,subject,content,type) 
values (:user_id,:sender_id,:subject,:content,:type)
");
                }
            }
            finally
            {
                // Only a connection made by this call is released here; a DBConn stays open for
                // whoever set it.
                if (idda != DBConn) idda.release();
            }
        }
    }
}
