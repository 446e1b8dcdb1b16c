/*
 * The contract MailBox fulfils: an optional shared connection and one call that stores a message.
 */
using vs.com.dalbero.easbg.easbu.dci.wse.SessionManage;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;

namespace vs.com.galretro.pam.basic.mbox.itf
{
    public interface IMailBox
    {
        IDCIDBAccess DBConn { get; set; }

        void putMessage(SessionEntity se, int userRecID, string sSubject, string sContent, int nType);
    }
}
