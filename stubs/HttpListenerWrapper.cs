// Stand-in for the DDS host: serves the web root (the current folder) through ASP.NET on http://127.0.0.1:<port>/ and runs the applications of the Spring context.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Mono.Unix;
using Mono.Unix.Native;
using Spring.Context;
using Spring.Context.Support;
using vs.com.dalbero.easbg.easbu.dci.ped.impl;
using vs.com.dalbero.easbg.easbu.dci.wse.SessionManage;

namespace vs.com.dalbero.easbg.easbu.dci.wse
{
    public class HttpListenerWrapper : MarshalByRefObject
    {
        public static IApplicationContext SpringContext;
        private List<DCIApplicationBase> m_apps = new List<DCIApplicationBase>();

        /// <summary>mono bin/DDSHost.exe [port], from the web root; Ctrl-C or SIGTERM stops it.</summary>
        public static void Main(string[] args)
        {
            HttpListenerWrapper host = (HttpListenerWrapper)ApplicationHost.CreateApplicationHost(
                typeof(HttpListenerWrapper), "/", Directory.GetCurrentDirectory());
            host.start(args.Length > 0 ? int.Parse(args[0]) : 9002);
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            host.stop();
            Console.Out.WriteLine("DDSHost: stopped.");
        }

        public override object InitializeLifetimeService() { return null; }

        /// <summary>Runs inside the ASP.NET domain.</summary>
        public void start(int nPort)
        {
            SpringContext = ContextRegistry.GetContext();
            foreach (DCIApplicationBase app in SpringContext.GetObjectsOfType(typeof(DCIApplicationBase)).Values)
            {
                app.init();
                new Thread(() => app.start()) { IsBackground = true }.Start();
                m_apps.Add(app);
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", nPort));
            listener.Start();
            Console.Out.WriteLine("DDSHost: listening on http://127.0.0.1:{0}/", nPort);
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext hlc = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => HttpRuntime.ProcessRequest(new ListenerWorkerRequest(hlc)));
                }
            }) { IsBackground = true }.Start();
        }

        public void stop()
        {
            foreach (DCIApplicationBase app in m_apps)
                app.stop();
        }
    }

    /// <summary>Hands one HttpListener request to ASP.NET.</summary>
    class ListenerWorkerRequest : SimpleWorkerRequest
    {
        private HttpListenerContext m_hlc;

        public ListenerWorkerRequest(HttpListenerContext hlc)
            : base(hlc.Request.Url.AbsolutePath.TrimStart('/'), hlc.Request.Url.Query.TrimStart('?'), null)
        {
            m_hlc = hlc;
        }

        public override string GetHttpVerbName() { return m_hlc.Request.HttpMethod; }
        public override string GetUriPath() { return m_hlc.Request.Url.AbsolutePath; }
        public override string GetFilePath() { return m_hlc.Request.Url.AbsolutePath; }
        public override string GetPathInfo() { return ""; }
        public override string GetRemoteAddress() { return m_hlc.Request.RemoteEndPoint.Address.ToString(); }
        public override string GetKnownRequestHeader(int index) { return m_hlc.Request.Headers[GetKnownRequestHeaderName(index)]; }
        public override string GetUnknownRequestHeader(string name) { return m_hlc.Request.Headers[name]; }

        public override string[][] GetUnknownRequestHeaders()
        {
            List<string[]> headers = new List<string[]>();
            foreach (string name in m_hlc.Request.Headers)
                if (GetKnownRequestHeaderIndex(name) < 0)
                    headers.Add(new[] { name, m_hlc.Request.Headers[name] });
            return headers.ToArray();
        }

        public override int ReadEntityBody(byte[] buffer, int size) { return m_hlc.Request.InputStream.Read(buffer, 0, size); }
        public override void SendStatus(int statusCode, string statusDescription) { m_hlc.Response.StatusCode = statusCode; }

        public override void SendKnownResponseHeader(int index, string value)
        {
            if (index == HeaderContentLength) m_hlc.Response.ContentLength64 = long.Parse(value);
            else if (index == HeaderContentType) m_hlc.Response.ContentType = value;
            else if (index != HeaderTransferEncoding) m_hlc.Response.AddHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value) { m_hlc.Response.AddHeader(name, value); }
        public override void SendResponseFromMemory(byte[] data, int length) { m_hlc.Response.OutputStream.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream fs = File.OpenRead(filename))
            {
                byte[] data = new byte[length < 0 ? fs.Length - offset : length];
                fs.Seek(offset, SeekOrigin.Begin);
                SendResponseFromMemory(data, fs.Read(data, 0, data.Length));
            }
        }

        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { m_hlc.Response.Close(); }
    }

    /// <summary>Login.ashx?Domain=..&amp;UserName=..&amp;Token=..: signs in through the application that the LoginAppID setting names.</summary>
    public class LoginHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext hc)
        {
            object app = HttpListenerWrapper.SpringContext[ConfigurationManager.AppSettings["LoginAppID"]];
            SessionEntity se = (SessionEntity)app.GetType().GetMethod("login").Invoke(app, new object[] {
                hc.Request.UserHostAddress, hc.Request.Params["Domain"], hc.Request.Params["UserName"], hc.Request.Params["Token"], new SessionFactory() });
            hc.Response.Write(se.Account);
        }
    }
}
