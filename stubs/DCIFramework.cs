// Stand-in for the DCI framework of the DDS application server (application life cycle, configuration, log, database access, helpers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;

namespace vs.com.dalbero.easbg.easbu.dci.ped.itf
{
    public enum DDSAppStatus { Started }

    public delegate void PAMAppEventHandler(object idcitChild, DDSAppStatus ddsasChild);

    public interface IDCILog
    {
        void log(int nLevel, string sMessage);
    }

    public interface IDCIConfiguration
    {
        string ApplicationName { get; }
        Hashtable GlobalParamMap { get; }
        Hashtable DBConnInfoMap { get; }
        int compareGlobalParam<T>(string sKey, T value, T defaultValue);
    }
}

namespace vs.com.dalbero.easbg.easbu.dci.ped.impl
{
    /// <summary>appSettings give GlobalParamMap, connectionStrings give DBConnInfoMap.</summary>
    public class DCIConfiguration : IDCIConfiguration
    {
        public string ApplicationName { get; private set; }
        public Hashtable GlobalParamMap { get; } = new Hashtable();
        public Hashtable DBConnInfoMap { get; } = new Hashtable();

        public DCIConfiguration(string sApplicationName)
        {
            ApplicationName = sApplicationName;
            foreach (string sKey in ConfigurationManager.AppSettings)
                GlobalParamMap[sKey] = ConfigurationManager.AppSettings[sKey];
            foreach (ConnectionStringSettings css in ConfigurationManager.ConnectionStrings)
                DBConnInfoMap[css.Name] = css.ConnectionString;
        }

        public int compareGlobalParam<T>(string sKey, T value, T defaultValue)
        {
            T setting = GlobalParamMap[sKey] == null ? defaultValue : (T)Convert.ChangeType(GlobalParamMap[sKey], typeof(T));
            return Comparer<T>.Default.Compare(setting, value);
        }
    }

    public class DCILog : IDCILog
    {
        public void log(int nLevel, string sMessage)
        {
            Console.Error.WriteLine("[{0}] {1}", nLevel, sMessage);
        }
    }

    public class DCIProcessLife
    {
        public DateTime LastHeartBeat { get; private set; }

        public void onHeartBeating() { LastHeartBeat = DateTime.Now; }
    }

    public abstract class DCIApplicationBase
    {
        protected IDCIConfiguration m_idcic;
        private IDCILog m_idcil;

        public event PAMAppEventHandler OnStatusCompleted;
        public IDCIConfiguration ConfigInfo { get { return m_idcic; } }
        public DCIProcessLife DCIProcessLife { get; } = new DCIProcessLife();
        public bool IsStopped { get; private set; }
        public bool IsTaskDisposing { get; protected set; }

        protected DCIApplicationBase(IDCIConfiguration idcic, IDCILog idcil)
        {
            m_idcic = idcic;
            m_idcil = idcil;
        }

        public virtual bool init() { return true; }

        public virtual bool start()
        {
            OnStatusCompleted?.Invoke(this, DDSAppStatus.Started);
            return true;
        }

        public virtual void stop() { IsStopped = true; }

        public void log(int nLevel, string sMessage)
        {
            m_idcil.log(nLevel, sMessage);
        }
    }
}

namespace vs.com.dalbero.gdsbg.easbu.dci.ped.itf
{
    public interface IDCIDBAccess
    {
        void clearParameters();
        void addParameter(string sName, DbType dbType, object value);
        DataSet executeQuery(string sSql);
        object executeScalar(string sSql);
        int executeUpdate(string sSql);
        void release();
    }
}

namespace vs.com.dalbero.gdsbg.easbu.dci.ped.impl
{
    /// <summary>One open SQLite connection per object, parameters kept until clearParameters();
    /// release() closes it and hands the tables of its DataSets free, so that a caller may keep one.</summary>
    public class DCIDBAccess : IDCIDBAccess
    {
        private SqliteConnection m_conn;
        private SqliteCommand m_cmd;
        private List<DataSet> m_dataSets = new List<DataSet>();

        public DCIDBAccess(string sConnStr)
        {
            m_conn = new SqliteConnection(sConnStr);
            m_conn.Open();
            m_cmd = m_conn.CreateCommand();
        }

        public void clearParameters() { m_cmd.Parameters.Clear(); }

        public void addParameter(string sName, DbType dbType, object value)
        {
            m_cmd.Parameters.Add(new SqliteParameter(sName, dbType) { Value = value });
        }

        private SqliteCommand command(string sSql)
        {
            m_cmd.CommandText = sSql;
            return m_cmd;
        }

        public DataSet executeQuery(string sSql)
        {
            DataSet ds = new DataSet();
            new SqliteDataAdapter(command(sSql)).Fill(ds);
            m_dataSets.Add(ds);
            return ds;
        }

        public object executeScalar(string sSql) { return command(sSql).ExecuteScalar(); }

        public int executeUpdate(string sSql) { return command(sSql).ExecuteNonQuery(); }

        public void release()
        {
            m_conn.Close();
            foreach (DataSet ds in m_dataSets)
                ds.Tables.Clear();
        }
    }
}

namespace vs.com.dalbero.gdsbg.easbu.dci.ped.helper
{
    public class JsonHelper
    {
        private static readonly JsonHelper s_instance = new JsonHelper();

        public static JsonHelper getInstance() { return s_instance; }

        public string Serialize(object o) { return JsonConvert.SerializeObject(o); }
    }
}

namespace vs.com.dalbero.gdsbg.easbu.dci.ped.reflection.wrapper
{
    public static class SpringApplicationContextProxy
    {
        /// <summary>Hands on the object as the interface it is asked for (null when it does not implement it).</summary>
        public static object NewInstance(object target, Type itf)
        {
            return itf.IsInstanceOfType(target) ? target : null;
        }
    }
}
