/*
 * Declares an application configuration section that carries a list of document entries and three
 * on/off flags for views. The static constructor builds one ConfigurationProperty per setting and
 * registers all four in a shared collection. The Properties override hands that collection to the
 * configuration runtime, so only these names are read from and written to the section. The typed
 * properties below read and write values through the base indexer, keyed by those same property
 * objects.
 */
using System.Configuration;

namespace ECHostApp
{
    ///////////////////////////////////////////////////////////////////////////
    // GeneralSettings
    ///////////////////////////////////////////////////////////////////////////

    public class GeneralSettingsSection : ConfigurationSection
    {
        /********************************
         * STATIC
         ********************************/
        static ConfigurationPropertyCollection   s_properties;
        /// <summary>
        /// These are shared by every instance and are created once by the static constructor before
        /// any member runs.
        /// </summary>
        static ConfigurationProperty             s_propDocs;
        static ConfigurationProperty             s_propProjectBuilderView;
        static ConfigurationProperty             s_propPropertyWindowView;
        static ConfigurationProperty             s_propInstrumentPanelView;

        /********************************
         * CONSTRUCTORS
         ********************************/
        static GeneralSettingsSection() 
        {
            s_properties = new ConfigurationPropertyCollection();

            // The element named "ZENTERIODocList" holds a nested ZENTERIODocElementCollection
            // rather than a simple attribute.
            s_propDocs = new ConfigurationProperty("ZENTERIODocList",           
                                                    typeof(ZENTERIODocElementCollection),   
                                                    null, 
                                                    ConfigurationPropertyOptions.None);

            // The three view flags are stored as bool values, and the names given here are the
            // exact names used in the config file.
            s_propProjectBuilderView = new ConfigurationProperty("ProjectBuilderView",           
                                                                typeof(bool),   
                                                                null, 
                                                                ConfigurationPropertyOptions.None);

            s_propPropertyWindowView = new ConfigurationProperty("PropertyWindowView",           
                                                                typeof(bool),   
                                                                null, 
                                                                ConfigurationPropertyOptions.None);

            s_propInstrumentPanelView = new ConfigurationProperty("InstrumentPanelView",           
                                                                typeof(bool),   
                                                                null, 
                                                                ConfigurationPropertyOptions.None);

            // The collection is created again here, so only the instance filled below is kept in
            // s_properties.
            s_properties = new ConfigurationPropertyCollection();
            s_properties.Add(s_propDocs);
            s_properties.Add(s_propProjectBuilderView);
            s_properties.Add(s_propPropertyWindowView);
            s_properties.Add(s_propInstrumentPanelView);
        }

        /********************************
         * PROPERTIES
         ********************************/
        public ZENTERIODocElementCollection DocList 
        {
            get
            {
                // There is no setter, so callers work with the collection the section holds rather
                // than replacing it.
                return (ZENTERIODocElementCollection)this[s_propDocs];
            }
        }

        public bool ProjectBuilderView 
        {
            get
            {
                // The cast assumes the stored value is a bool, and the other two flags follow the
                // same pattern.
                return (bool)this[s_propProjectBuilderView];
            }
            set
            {
                this[s_propProjectBuilderView] = value;
            }
        }
        public bool PropertyWindowView 
        {
            get
            {
                return (bool)this[s_propPropertyWindowView];
            }
            set
            {
                this[s_propPropertyWindowView] = value;
            }
        }
        public bool InstrumentPanelView 
        {
            get
            {
                return (bool)this[s_propInstrumentPanelView];
            }
            set
            {
                this[s_propInstrumentPanelView] = value;
            }
        }


        /// <summary>
        /// Returning the static collection ties every instance to the same four property
        /// definitions.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get {return s_properties;}
        }

    }
}
