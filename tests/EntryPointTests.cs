/*
 * Tests UploadApp's EntryPoint in the same process, against a fresh SQLite web root made by
 * WebRoot.create. The static fields build the root first, then move the current folder into it
 * before the Spring context hands out "UploadApp". Every test therefore shares one initialised
 * application and one database, so tests compare counts before and after, or look up their own
 * record IDs, rather than assume empty tables. The login, upload and list helpers fix the
 * arguments the tests don't vary.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Spring.Context.Support;
using vs.com.dalbero.easbg.easbu.dci.wse.SessionManage;
using Xunit;

namespace vs.com.galretro.pam.basic.upload.tests
{
    /// <summary>UploadApp as the program gets it from the context, over a fresh database (the current folder is the web root).</summary>
    public class EntryPointTests
    {
        /// <summary>
        /// Declared before s_app so the root exists when init() moves into it; static initialisers
        /// run in textual order.
        /// </summary>
        private static readonly string s_root = WebRoot.create();
        private static readonly EntryPoint s_app = init();

        private static EntryPoint init()
        {
            // Set before the context is read, so relative paths the application uses, such as
            // conf/UploadApp/Uploaded, resolve inside the fresh root.
            Environment.CurrentDirectory = s_root;
            EntryPoint app = (EntryPoint)ContextRegistry.GetContext()["UploadApp"];
            app.init();
            return app;
        }

        private static SessionEntity login(string sDomain, string sUserName)
        {
            // A new Guid per call gives each login its own token, so each call gets a session of
            // its own.
            return s_app.login("127.0.0.1", sDomain, sUserName, Guid.NewGuid().ToString(), new SessionFactory());
        }

        private static int upload(string sFilename, out int ItemRecID)
        {
            // Returns the new inventory record ID and hands back the item record ID, which later
            // appears in the stored file's name.
            return s_app.uploadEAR(@"CORP\alice", "1", "pkg", "desc", "1.0.0.1", "0", "0", sFilename, out ItemRecID);
        }

        private static DataRow[] list(SessionEntity se)
        {
            return s_app.getInventoryList(se, -1, -1, -1, -1).Rows.Cast<DataRow>().ToArray();
        }

        [Fact]
        public void login_fillsUserAndCompany_withAndWithoutDomain()
        {
            // Seeded data: alice is in company 1, whose auth_domain is CORP; bob is in company 2
            // with no domain, so his Account has no backslash.
            SessionEntity se = login("CORP", "alice");
            Assert.Equal(@"CORP\alice", se.Account);
            // SQLite integers come back as long, hence 1L rather than 1.
            Assert.Equal(1L, se["UserRecID"]);
            Assert.Equal(1L, se["CompanyRecID"]);

            se = login(null, "bob");
            Assert.Equal("bob", se.Account);
            Assert.Equal(2L, se["UserRecID"]);
            Assert.Equal(2L, se["CompanyRecID"]);

            // An account missing from c_user still gets a session, but with no UserRecID.
            Assert.Null(login("CORP", "nobody")["UserRecID"]);
        }

        [Fact]
        public void login_storesMessageForUser()
        {
            // Counting before and after keeps the check true whatever earlier tests have stored in
            // the shared database.
            const string sCount = "SELECT count(*) FROM c_message WHERE user_id=2 AND sender_id=2 AND subject='登入系統'";
            long nBefore = (long)WebRoot.execute(s_root, sCount);
            login(null, "bob");
            // Bob's own login adds exactly one row, with bob's c_user.rec_id 2 as both sender and
            // recipient.
            Assert.Equal(nBefore + 1, WebRoot.execute(s_root, sCount));
        }

        [Fact]
        public void upload_commit_list_delete()
        {
            SessionEntity se = login("CORP", "alice");
            int ItemRecID;
            int InvRecID = upload("a.txt", out ItemRecID);
            // An upload that is not yet committed must not show in the list.
            Assert.DoesNotContain(list(se), r => (long)r["inv_id"] == InvRecID);

            // After the commit the row carries status 完成 and the creator's c_user.name.
            s_app.commitEAR(@"CORP\alice", InvRecID);
            DataRow row = list(se).Single(r => (long)r["inv_id"] == InvRecID);
            Assert.Equal("完成", row["order_status"]);
            Assert.Equal("Alice", row["creator_name"]);

            // 1 here is the one inventory removed.
            Assert.Equal(1, s_app.deleteInventory(se, InvRecID));
            Assert.DoesNotContain(list(se), r => (long)r["inv_id"] == InvRecID);
        }

        [Fact]
        public void cancelEAR_deletesRows()
        {
            int ItemRecID;
            int InvRecID = upload("b.txt", out ItemRecID);
            s_app.cancelEAR(@"CORP\alice", InvRecID);
            // Summing three counts into one scalar checks that the item, its orders and the
            // inventory row are all gone.
            Assert.Equal(0L, WebRoot.execute(s_root, string.Format(
                "SELECT (SELECT count(*) FROM c_item WHERE rec_id={0}) + (SELECT count(*) FROM c_order WHERE item_id={0}) + (SELECT count(*) FROM c_inventory WHERE rec_id={1})", ItemRecID, InvRecID)));
        }

        [Fact]
        public void onDataArrived_storesBytes()
        {
            byte[] data = Encoding.UTF8.GetBytes("hello");
            // The name "7_c.txt" is used as given under conf/UploadApp/Uploaded, and the return
            // value is the byte count, 5 for "hello".
            Assert.Equal(5, s_app.onDataArrived("7_c.txt", new MemoryStream(data)));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(s_root, "conf", "UploadApp", "Uploaded", "7_c.txt")));
        }

        [Fact]
        public void startPackage_answersWithPackageURL()
        {
            // start() runs on its own background thread; the loop waits for its first heartbeat
            // before any package is started.
            new Thread(() => s_app.start()) { IsBackground = true }.Start();
            while (s_app.DCIProcessLife.LastHeartBeat == default(DateTime)) Thread.Sleep(50);

            int ItemRecID;
            int InvRecID = upload("d.zip", out ItemRecID);
            string sAnswer = s_app.startPackage(login("CORP", "alice"), "install", InvRecID);
            Assert.Contains("install", sAnswer);
            // The stored file is named ItemRecID_name, so the URL carries the item ID, not the
            // inventory ID.
            Assert.Contains(string.Format("/conf/UploadApp/Uploaded/{0}_d.zip", ItemRecID), sAnswer);

            // calls at the same time each get the answer to their own command
            Task<string>[] aCalls = Enumerable.Range(0, 6).Select(i => Task.Factory.StartNew(
                () => s_app.startPackage(null, "cmd" + i, InvRecID), TaskCreationOptions.LongRunning)).ToArray();
            // LongRunning gives each task its own thread, so the six commands overlap; the
            // 60-second limit fails the test instead of hanging if an answer never comes.
            Assert.True(Task.WaitAll(aCalls, 60000));
            // The trailing space makes the match require the whole command word, so one call's
            // answer cannot pass for another's.
            for (int i = 0; i < aCalls.Length; i++)
                Assert.Contains("cmd" + i + " ", aCalls[i].Result);
        }
    }
}
