/*
 * Builds, once per process, a registry of concrete classes that implement IFactoryProduct, then
 * creates new instances of them by key. The registry comes from scanning each assembly loaded in
 * the current AppDomain at the moment Instance is first read. Each candidate is instantiated once
 * through its parameterless constructor, only to ask it for its factory key. The type and its
 * assembly are then stored under that key in the instrument table, the connector table, or both,
 * depending on which of ILabInstrument and IConnectorProduct the class implements.
 * CreateInstrumentProduct and CreateConnectorProduct look a key up in the matching table and build
 * a fresh object on every call.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Xml.Serialization;

namespace BelraBex
{
    public class ClassFactory
    {
        /// <summary>
        /// Lazily created singleton. It is volatile so a thread taking the unlocked fast path in
        /// Instance sees a fully published reference.
        /// </summary>
        private static volatile ClassFactory _instance = null;
        private static object m_syncObj = new object();
        private ListDictionary m_InstrumentProducts;
        private ListDictionary m_ConnectorProducts;

        private Assembly m_asm;

        public static ClassFactory Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the factory exists,
                // and the inner test stops two threads that both saw null from running the
                // assembly scan twice.
                if (_instance == null)
                {
                    lock (m_syncObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new ClassFactory();
                        }
                    }
                }

                return _instance;
            }
        }

        private ClassFactory()
        {
            m_InstrumentProducts = new ListDictionary();
            m_ConnectorProducts = new ListDictionary();
            Initialize();
        }

        private void Initialize()
        {
            // Only assemblies already loaded when Instance is first read are scanned; an assembly
            // loaded later is never registered.
            foreach (Assembly current in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Explore all types in this assembly, looking for IFactoryProduct derived classes
                foreach (Type t in current.GetTypes())
                {
                    if (t.IsClass && !t.IsAbstract)
                    {
                        // Interfaces are matched by simple name, so an interface called
                        // IFactoryProduct in any namespace qualifies.
                        if (t.GetInterface("IFactoryProduct") != null)
                        {
                            object o = current.CreateInstance(t.FullName, true, BindingFlags.CreateInstance, null, null, null, null);

                            if (o != null)
                            {
                                object key = ((IFactoryProduct)o).GetFactoryKey();
                                o = null;

                                if (t.GetInterface("ILabInstrument") != null)
                                {
                                    // ListDictionary.Add throws on a key already present, so two
                                    // products reporting equal keys for the same table make the
                                    // scan, and with it the first Instance access, fail.
                                    m_InstrumentProducts.Add(key, new Tuple<Type, Assembly>(t, current));
                                }

                                if (t.GetInterface("IConnectorProduct") != null)
                                {
                                    m_ConnectorProducts.Add(key, new Tuple<Type, Assembly>(t, current));
                                }
                            }
                        }
                    }
                }
            }
        }

        public ILabInstrument CreateInstrumentProduct(object key)
        {
            if (key == null)
            {
                throw new NullReferenceException("Invalid key supplied, must be non-null.");
            }

            // The ListDictionary indexer yields null for an absent key, so an unknown key falls
            // through to the null return below instead of throwing.
            Tuple<Type, Assembly> foundType = (Tuple<Type, Assembly>)m_InstrumentProducts[key];

            if (foundType != null)
            {
                object o = foundType.Item2.CreateInstance(foundType.Item1.FullName, true, BindingFlags.CreateInstance, null, null, null, null);

                if (o == null)
                {
                    throw new NullReferenceException("Null product instance.  Unable to create necessary product class.");
                }

                return (ILabInstrument)o;
            }

            return null;
        }

        public IConnectorProduct CreateConnectorProduct(object key)
        {
            if (key == null)
            {
                throw new NullReferenceException("Invalid key supplied, must be non-null.");
            }

            Tuple<Type, Assembly> foundType = (Tuple<Type, Assembly>)m_ConnectorProducts[key];

            if (foundType != null)
            {
                object o = foundType.Item2.CreateInstance(foundType.Item1.FullName, true, BindingFlags.CreateInstance, null, null, null, null);

                if (o == null)
                {
                    throw new NullReferenceException("Null product instance.  Unable to create necessary product class.");
                }

                return (IConnectorProduct)o;
            }

            return null;
        }
    }
}
