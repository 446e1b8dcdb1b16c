// Stand-in for the DDS sign-in service: sessions kept in memory by (Domain, Token).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Services.Protocols;

namespace vs.com.dalbero.easbg.easbu.dci.wse.SessionManage
{
    public class SessionTimeoutException : Exception
    {
        public SessionTimeoutException(string sMessage) : base(sMessage) { }
    }

    public class DCISoapHeader : SoapHeader
    {
        public string Domain;
        public string Token;
    }

    public class SessionEntity
    {
        private Hashtable m_values = new Hashtable();

        /// <summary>domain\user, or user where the domain is empty.</summary>
        public string Account { get; set; }

        public object this[string sKey]
        {
            get { return m_values[sKey]; }
            set { m_values[sKey] = value; }
        }
    }

    public class SessionFactory
    {
        public SessionEntity createSessionEntityByToken(string sClientIP, string sDomain, string sUserName, string sToken)
        {
            SessionEntity se = new SessionEntity();
            se.Account = string.IsNullOrEmpty(sDomain) ? sUserName : sDomain + "\\" + sUserName;
            SessionAuthentication.getInstance().register(sDomain, sToken, se);
            return se;
        }
    }

    public class SessionAuthentication
    {
        private static readonly SessionAuthentication s_instance = new SessionAuthentication();
        private Dictionary<string, SessionEntity> m_sessions = new Dictionary<string, SessionEntity>();

        public static SessionAuthentication getInstance() { return s_instance; }

        private static string key(string sDomain, string sToken) { return (sDomain ?? "") + "\n" + sToken; }

        internal void register(string sDomain, string sToken, SessionEntity se)
        {
            lock (m_sessions) m_sessions[key(sDomain, sToken)] = se;
        }

        public SessionEntity checkAuthentication(string sDomain, string sToken)
        {
            return checkAuthentication(sDomain, sToken, null);
        }

        public SessionEntity checkAuthentication(DCISoapHeader header, string sClientIP)
        {
            if (header == null)
                throw new SessionTimeoutException("No DCISoapHeader is given");
            return checkAuthentication(header.Domain, header.Token, sClientIP);
        }

        public SessionEntity checkAuthentication(string sDomain, string sToken, string sClientIP)
        {
            SessionEntity se;
            lock (m_sessions)
                if (sToken != null && m_sessions.TryGetValue(key(sDomain, sToken), out se))
                    return se;
            throw new SessionTimeoutException("No session for this Domain and Token");
        }
    }
}
