/*
 * Declares the inventory operations the web service delegates to, each taking the caller's
 * authenticated session before any record identifiers.
 */
using System.Data;
using vs.com.dalbero.easbg.easbu.dci.wse.SessionManage;

namespace vs.com.galretro.pam.basic.upload.itf
{
    public interface IInventory
    {
        string startPackage(SessionEntity se, string sStartCommand, int InvRecID);

        DataTable getInventoryList(SessionEntity se, int RecID, int CreatorID, int ItemID, int OrderID);

        int deleteInventory(SessionEntity se, int RecID);
    }
}
