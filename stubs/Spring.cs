// Stand-in for Spring.NET's application context: object definitions (id, type, singleton, constructor-arg value/ref) read from the config file's <spring> section.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml;

namespace Spring.Objects.Factory
{
    public class ObjectCreationException : Exception
    {
        public ObjectCreationException(string sMessage, Exception inner) : base(sMessage, inner) { }
    }
}

namespace Spring.Context
{
    public interface IApplicationContext
    {
        object this[string sName] { get; }
        bool ContainsObject(string sName);
        object GetObject(string sName);
        object GetObject(string sName, object[] aoArgs);
        IDictionary GetObjectsOfType(Type type);
    }
}

namespace Spring.Context.Support
{
    using Spring.Context;
    using Spring.Objects.Factory;

    /// <summary>Hands the &lt;spring&gt; section over as it is written.</summary>
    public class ContextHandler : IConfigurationSectionHandler
    {
        /// <summary>
        /// Returns the raw section node, whereas Spring.NET's handler builds and returns an
        /// application context from it.
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section) { return section; }
    }

    public static class ContextRegistry
    {
        private static IApplicationContext s_ctx;

        public static IApplicationContext GetContext()
        {
            lock (typeof(ContextRegistry))
                return s_ctx ?? (s_ctx = new XmlApplicationContext((XmlNode)ConfigurationManager.GetSection("spring")));
        }
    }

    /// <summary>Singletons are made on first use, so that an object's constructor may ask for the context.</summary>
    public class XmlApplicationContext : IApplicationContext
    {
        private Dictionary<string, XmlElement> m_defs = new Dictionary<string, XmlElement>();
        private Dictionary<string, object> m_singletons = new Dictionary<string, object>();

        /// <summary>
        /// Nothing is created here, unlike Spring.NET, which creates non-lazy singletons while the
        /// context is built.
        /// </summary>
        public XmlApplicationContext(XmlNode section)
        {
            foreach (XmlElement def in section.SelectNodes("object"))
                m_defs[def.GetAttribute("id")] = def;
        }

        public object this[string sName] { get { return GetObject(sName); } }

        public bool ContainsObject(string sName) { return m_defs.ContainsKey(sName); }

        public object GetObject(string sName)
        {
            XmlElement def = definition(sName);
            if (def.GetAttribute("singleton") == "false")
                return create(def, null);
            lock (m_singletons)
            {
                object o;
                if (!m_singletons.TryGetValue(sName, out o))
                    m_singletons[sName] = o = create(def, null);
                return o;
            }
        }

        public object GetObject(string sName, object[] aoArgs) { return create(definition(sName), aoArgs); }

        public IDictionary GetObjectsOfType(Type type)
        {
            Hashtable ht = new Hashtable();
            foreach (XmlElement def in m_defs.Values)
                if (def.GetAttribute("singleton") != "false" && type.IsAssignableFrom(Type.GetType(def.GetAttribute("type"), true)))
                    ht[def.GetAttribute("id")] = GetObject(def.GetAttribute("id"));
            return ht;
        }

        private XmlElement definition(string sName)
        {
            XmlElement def;
            if (!m_defs.TryGetValue(sName, out def))
                throw new ObjectCreationException("No object named '" + sName + "' is defined", null);
            return def;
        }

        private object create(XmlElement def, object[] aoArgs)
        {
            try
            {
                if (aoArgs == null)
                    aoArgs = def.SelectNodes("constructor-arg").Cast<XmlElement>()
                        .Select(a => a.HasAttribute("ref") ? GetObject(a.GetAttribute("ref")) : a.GetAttribute("value")).ToArray();
                return Activator.CreateInstance(Type.GetType(def.GetAttribute("type"), true), aoArgs);
            }
            catch (Exception ex)
            {
                throw new ObjectCreationException("Error creating object '" + def.GetAttribute("id") + "'", ex);
            }
        }
    }
}
