/*
 * Builds throw-away web roots for the tests and runs SQL against their SQLite database at
 * App_Data/upload.db. Source is found by walking up from the test binaries' folder to the first
 * one holding web/schema.sql. create applies that schema to a new database under a unique temp
 * folder and seeds company 1 (domain CORP) with alice and company 2 (no domain) with bob.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;

namespace vs.com.galretro.pam.basic.upload.tests
{
    /// <summary>A fresh web root in a temporary folder: the database made from web/schema.sql with two users, and conf/UploadApp/Uploaded/.</summary>
    public static class WebRoot
    {
        public static readonly string Source = findSource(AppDomain.CurrentDomain.BaseDirectory);

        private static string findSource(string sDir)
        {
            // If no folder up to the filesystem root holds web/schema.sql, GetDirectoryName gives
            // null and Path.Combine throws.
            return File.Exists(Path.Combine(sDir, "web", "schema.sql")) ? Path.Combine(sDir, "web") : findSource(Path.GetDirectoryName(sDir));
        }

        public static string create()
        {
            string sRoot = Path.Combine(Path.GetTempPath(), "upload-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(sRoot, "App_Data"));
            Directory.CreateDirectory(Path.Combine(sRoot, "conf", "UploadApp", "Uploaded"));
            // The seed rows are appended to the schema, so one call both creates and fills the
            // database.
            execute(sRoot, File.ReadAllText(Path.Combine(Source, "schema.sql")) + @"
INSERT INTO c_company (rec_id,name,auth_domain) VALUES (1,'Corp','CORP'),(2,'Home',NULL);
INSERT INTO c_user (rec_id,company_id,account,name) VALUES (1,1,'alice','Alice'),(2,2,'bob','Bob');");
            return sRoot;
        }

        public static object execute(string sRoot, string sSql)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(sRoot, "App_Data", "upload.db")))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = sSql;
                // Returns the first column of the first row; counts come back as long, which is
                // why tests compare with 0L.
                return cmd.ExecuteScalar();
            }
        }
    }
}
