/*
 * Runs the host as an external mono process from a fresh web root and drives it over HTTP. It
 * exercises the sign-in handler, the upload page, multipart uploads to UploadFile.ashx each
 * followed by a confirm or cancel post, and SOAP calls to UploadService.asmx. copy fills the root
 * with everything under web/ except App_Data and conf, so the database and upload folder made by
 * WebRoot.create stay in place. The port is picked free just before start, and the host process is
 * killed at the end whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace vs.com.galretro.pam.basic.upload.tests
{
    /// <summary>The host started as the README starts it, from a copy of web/ over a fresh database, driven over HTTP.</summary>
    public class HostTests
    {
        private HttpClient m_http = new HttpClient();
        private string m_sBase;

        private static void copy(string sSrc, string sDst)
        {
            Directory.CreateDirectory(sDst);
            foreach (string f in Directory.GetFiles(sSrc))
                File.Copy(f, Path.Combine(sDst, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(sSrc))
                if (Path.GetFileName(d) != "App_Data" && Path.GetFileName(d) != "conf")
                    copy(d, Path.Combine(sDst, Path.GetFileName(d)));
        }

        /// <summary>
        /// Blocking on the task means a refused connection or an error status surfaces as
        /// AggregateException, which the start-up loop catches while it waits.
        /// </summary>
        private string get(string sPath) { return m_http.GetStringAsync(m_sBase + sPath).Result; }

        /// <summary>
        /// Any status outside 2xx throws, so a failed post fails the test at once.
        /// </summary>
        private string post(HttpContent content) { return m_http.PostAsync(m_sBase + "UploadFile.ashx", content).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result; }

        /// <summary>
        /// Posts the upload page's fields for CORP with token tok, plus one file part per argument,
        /// and returns the hfInvRecID value of the page that comes back, for example "1,2" for two
        /// stored files.
        /// </summary>
        private string upload(params string[] asFiles)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            // Each "name=value" entry is split at '=' into the part's content and its field name.
            foreach (string s in new[] { "hfDomain=CORP", "hfToken=tok", "selCategory=1", "tbName=pkg", "taDescription=desc",
                                         "tbVer1=1", "tbVer2=0", "tbVer3=0", "tbVer4=1", "selFeeType=0", "tbFee=0" })
                form.Add(new StringContent(s.Split('=')[1]), s.Split('=')[0]);
            for (int i = 0; i < asFiles.Length; i++)
            {
                // the file's content is its name; an empty name is a file input left empty
                ByteArrayContent file = new ByteArrayContent(Encoding.UTF8.GetBytes(asFiles[i]));
                // The quotes are written into Name and FileName by hand, so the header reads
                // name="file0"; filename="a.txt".
                file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"file" + i + "\"", FileName = "\"" + asFiles[i] + "\"" };
                form.Add(file);
            }
            // Gives an empty string when the reply has no single-quoted hfInvRecID value.
            return Regex.Match(post(form), "hfInvRecID value='([^']*)'").Groups[1].Value;
        }

        /// <summary>
        /// Posts the confirmation form: the checks after each call show "1" keeping the listed
        /// inventories and "0" removing them.
        /// </summary>
        private void answer(string sInvRecIDs, string sIsConfirmed)
        {
            post(new StringContent(string.Format("hfDomain=CORP&hfToken=tok&hfInvRecID={0}&hfIsConfirmed={1}", sInvRecIDs, sIsConfirmed),
                Encoding.UTF8, "application/x-www-form-urlencoded"));
        }

        /// <summary>
        /// Wraps a call in a SOAP 1.1 envelope whose DCISoapHeader carries Domain CORP and the
        /// given token; SOAPAction names the same method in the same namespace.
        /// </summary>
        private HttpResponseMessage soap(string sMethod, string sArgs, string sToken = "tok")
        {
            StringContent content = new StringContent(string.Format(
                "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Header><DCISoapHeader xmlns='http://dds3.galretro.net/'>" +
                "<Domain>CORP</Domain><Token>{2}</Token></DCISoapHeader></soap:Header><soap:Body><{0} xmlns='http://dds3.galretro.net/'>{1}</{0}></soap:Body></soap:Envelope>",
                sMethod, sArgs, sToken), Encoding.UTF8, "text/xml");
            // SOAP 1.1 sends the SOAPAction value as a quoted URI.
            content.Headers.Add("SOAPAction", "\"http://dds3.galretro.net/" + sMethod + "\"");
            return m_http.PostAsync(m_sBase + "UploadService.asmx", content).Result;
        }

        /// <summary>
        /// Returns the raw SOAP reply; the tests look inside it for the JSON fragment "inv_id":N,
        /// followed by a comma.
        /// </summary>
        private string list()
        {
            return soap("getInventoryList", "<RecID>-1</RecID><CreatorID>-1</CreatorID><ItemID>-1</ItemID><OrderID>-1</OrderID>").Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void signIn_page_upload_confirm_cancel_soap()
        {
            string sRoot = WebRoot.create();
            copy(WebRoot.Source, sRoot);
            // Binding port 0 lets the system pick a free port, which is read back and released so
            // the host can bind it.
            TcpListener tl = new TcpListener(IPAddress.Loopback, 0);
            tl.Start();
            int nPort = ((IPEndPoint)tl.LocalEndpoint).Port;
            tl.Stop();
            m_sBase = string.Format("http://127.0.0.1:{0}/", nPort);

            // Started from the root copy, so the host serves these files and this database.
            Process host = Process.Start(new ProcessStartInfo("mono", "bin/DDSHost.exe " + nPort) { WorkingDirectory = sRoot, UseShellExecute = false });
            try
            {
                string sAccount = null;
                // Polls up to 60 times, 500 ms apart (about 30 s), while the host starts; the
                // first success also signs in CORP with token tok for all later calls.
                for (int i = 0; sAccount == null && i < 60; i++)
                    try { sAccount = get("Login.ashx?Domain=CORP&UserName=alice&Token=tok"); } catch (AggregateException) { Thread.Sleep(500); }
                Assert.Equal(@"CORP\alice", sAccount);

                string sPage = get("UploadFilePage.aspx?Domain=CORP&Token=tok");
                Assert.Contains("name=\"hfDomain\" value=\"CORP\"", sPage);
                Assert.Contains("name=\"hfToken\" value=\"tok\"", sPage);

                // Three file inputs, the last left empty: only the two named files become
                // inventories, 1 and 2.
                Assert.Equal("1,2", upload("a.txt", "b.bin", ""));
                answer("1,2", "1");
                Assert.Contains("\"inv_id\":1,", list());
                Assert.Contains("\"inv_id\":2,", list());
                // The stored file, item ID 1 plus the original name, is served back with the
                // content the upload gave it.
                Assert.Equal("a.txt", get("conf/UploadApp/Uploaded/1_a.txt"));

                // c.txt becomes inventory 3 and is cancelled; an upload with only an empty file
                // input is then confirmed, and the count shows inventory 3 left no row.
                answer(upload("c.txt"), "0");
                answer(upload(""), "1");
                Assert.Equal(0L, WebRoot.execute(sRoot, "SELECT count(*) FROM c_inventory WHERE rec_id=3"));

                // The SOAP result 1 is the one inventory removed.
                Assert.Contains(">1<", soap("deleteInventory", "<RecID>1</RecID>").Content.ReadAsStringAsync().Result);
                Assert.DoesNotContain("\"inv_id\":1,", list());

                // The expected URL names port 9002, whatever port this host listens on.
                Assert.Contains("install http://127.0.0.1:9002/conf/UploadApp/Uploaded/2_b.bin",
                    soap("startPackage", "<sStartCommand>install</sStartCommand><InvRecID>2</InvRecID>").Content.ReadAsStringAsync().Result);
                // HelloWorld must answer with 8 digits, an underscore and 6 digits.
                Assert.Matches(@"<HelloWorldResult>\d{8}_\d{6}<", soap("HelloWorld", "").Content.ReadAsStringAsync().Result);
                // A token with no session must give 401 Unauthorized.
                Assert.Equal(HttpStatusCode.Unauthorized, soap("getInventoryList", "<RecID>-1</RecID><CreatorID>-1</CreatorID><ItemID>-1</ItemID><OrderID>-1</OrderID>", "unknown").StatusCode);
            }
            finally
            {
                // The host only stops on a signal, so it is killed here even when an assertion
                // failed.
                host.Kill();
            }
        }
    }
}
