/*
 * Declares an upload contract covering login into a session, registering an uploaded file with
 * item metadata, committing or cancelling by inventory record, and receiving named data streams.
 */
using System.IO;
using vs.com.dalbero.easbg.easbu.dci.wse.SessionManage;

namespace vs.com.galretro.pam.basic.upload.itf
{
    public interface IUpload
    {
        SessionEntity login(string sClientIP, string sDomain, string sUserName, string sToken, SessionFactory sf);

        void cancelEAR(string sAccount, int InvRecID);

        void commitEAR(string sAccount, int InvRecID);

        /// <summary>
        /// Also passes back an item record ID through ItemRecID.
        /// </summary>
        int uploadEAR(string sAccount,
                        string sItemCategory, string sItemName, string sItemDescription,
                        string sItemVer, string sItemFeeType, string sItemFee,
                        string sOrgFilename, out int ItemRecID);

        int onDataArrived(string sSrcName, Stream stmSrc);

        string ImageBookURL { get; }
    }
}
